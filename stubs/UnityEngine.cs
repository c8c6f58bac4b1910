// Stand-in for the Unity engine: only the members that this project calls.
using System;
using System.Collections;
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
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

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
        /// <summary>
        /// Runs the whole routine, and any IEnumerator it yields, synchronously before returning
        /// void; Unity returns a Coroutine and spreads the steps over frames.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator nested)
                    StartCoroutine(nested);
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
        public DownloadHandler downloadHandler = new();

        /// <summary>
        /// Get and Put leave method null here, unlike Unity, which sets GET or PUT, so callers must
        /// set it.
        /// </summary>
        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest { url = url };
        }

        public static UnityWebRequest Put(string url, byte[] data)
        {
            return new UnityWebRequest { url = url, uploadHandler = new UploadHandlerRaw(data) };
        }

        public AsyncOperation Send()
        {
            try
            {
                HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                    message.Content = new ByteArrayContent(uploadHandler.data);
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeout) })
                using (HttpResponseMessage response = client.Send(message))
                {
                    responseCode = (long)response.StatusCode;
                    downloadHandler.text = response.Content.ReadAsStringAsync().Result;
                    // Any non-success status sets isError here; in Unity isError marks only system
                    // errors.
                    isError = !response.IsSuccessStatusCode;
                    error = response.ReasonPhrase;
                }
            }
            catch (Exception exception)
            {
                isError = true;
                error = exception.Message;
            }
            return new AsyncOperation();
        }

        public void Dispose()
        {
        }
    }
}
