// Stand-in for the Unity engine: only the members that the client, the example and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        public static string persistentDataPath = Path.GetTempPath();
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj)
        {
            return JsonSerializer.Serialize(obj, obj.GetType(), Options);
        }

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
    }

    public class AsyncOperation
    {
    }

    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Stack<IEnumerator> running = new Stack<IEnumerator>();
            running.Push(routine);
            while (running.Count > 0)
            {
                IEnumerator top = running.Peek();
                if (!top.MoveNext())
                    running.Pop();
                else if (top.Current is IEnumerator nested)
                    running.Push(nested);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        public byte[] data;

        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public string text;
    }

    public class UnityWebRequest : IDisposable
    {
        public string url;
        public string method;
        public int timeout;
        public long responseCode;
        public string error;
        public bool isError;
        public UploadHandlerRaw uploadHandler;
        public DownloadHandler downloadHandler = new DownloadHandler();

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest { url = url, method = "GET" };
        }

        public static UnityWebRequest Put(string url, byte[] data)
        {
            return new UnityWebRequest { url = url, method = "PUT", uploadHandler = new UploadHandlerRaw(data) };
        }

        public AsyncOperation Send()
        {
            using (HttpClient client = new HttpClient())
            using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url))
            {
                if (uploadHandler != null)
                    message.Content = new ByteArrayContent(uploadHandler.data);
                try
                {
                    client.Timeout = TimeSpan.FromSeconds(timeout);
                    using (HttpResponseMessage response = client.Send(message))
                    {
                        responseCode = (long)response.StatusCode;
                        downloadHandler.text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                        isError = !response.IsSuccessStatusCode;
                        error = isError ? responseCode + " " + response.ReasonPhrase : null;
                    }
                }
                catch (Exception exception)
                {
                    isError = true;
                    error = exception.Message;
                }
            }
            return new AsyncOperation();
        }

        public void Dispose()
        {
        }
    }
}
