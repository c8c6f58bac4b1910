/*
 * Implements the client side of an encrypted request/response protocol over Unity coroutines. It
 * keeps a 16-character session ID persisted under Application.persistentDataPath, plus the app ID,
 * key and IV used to decrypt replies. Each public Api* method posts a request built by
 * GetRequestData through HttpRequest. The reply is then unpacked by GetNotifyResult into an
 * ApiResult and a typed notify object. SetAppKey should run before any request so AppKey and AppIV
 * are set. A local error.log is appended by LogMessageWrite and uploaded, then deleted, by
 * LogMessageFlush.
 */
using UnityEngine;
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine.Networking;
using System.Reflection;
using ApiCommon;

namespace ApiProtocol.Client
{
    public partial class ApiMessageHandler
    {
        const string TagName = "[ApiMessage]";
        string AppID;
        string AppKey;
        string AppIV;
        int Seed;
        string SessionID;
        string ApiServerUrl = "http://api.service.example/Protocol.aspx";

        /// <summary>
        /// Timeout in seconds, copied onto each UnityWebRequest when it is created.
        /// </summary>
        public int HTTP_REQUEST_TIMEOUT = 30;

        bool is_debug;

        public void Init()
        {
            // Only the first call does any work; later calls keep the ID already in memory.
            if (!string.IsNullOrEmpty(SessionID))
                return;
            // The save file is named by the MD5 hash of a fixed string, so every run reads the
            // same file.
            string saveFile = Encryptor.GetMD5HashString("api_session");
            string save_path = Path.Combine(Application.persistentDataPath, saveFile);
            if (File.Exists(save_path))
                SessionID = File.ReadAllText(save_path);
            // A missing, empty or wrong-length saved value, such as one with 15 characters, is
            // replaced by a fresh ID and overwritten on disk.
            if (string.IsNullOrEmpty(SessionID) || SessionID.Length != 16)
            {
                SessionID = GetRandomID(16);
                File.WriteAllText(save_path, SessionID);
            }
        }

        public string GetRandomID(int length)
        {
            // Requested lengths are clamped to 1..256, so 0 yields one character and 300 yields
            // 256.
            if (length < 1) length = 1;
            if (length > 256) length = 256;

            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            // With 62 characters, limit is 256 - 8 = 248, which is 4 × 62. Rejecting bytes
            // 248..255 makes each character equally likely; for example, byte 200 maps to index
            // 14, 'O'.
            int limit = 256 - (256 % chars.Length);
            StringBuilder sb = new StringBuilder();
            using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < length; i++)
                {
                    do
                    {
                        rnd.GetBytes(buffer);
                    } while (buffer[0] >= limit);
                    int index = buffer[0] % chars.Length;
                    sb.Append(chars[index]);
                }
            }
            return sb.ToString();
        }

        public void SetAppKey(string app_id, string key)
        {
            // Init runs first so the session ID exists before any request or log line uses it.
            Init();
            AppID = app_id;
            AppKey = key;
            // The IV is the first 16 hex characters of the MD5 hash of the app ID.
            AppIV = Encryptor.GetMD5HashString(app_id).Substring(0,16);
        }
                
        public void SetDebugMode(bool is_debug)
        {
            this.is_debug = is_debug;
        }

        public void SetServerUrl(string url)
        {
            this.ApiServerUrl = url;
        }
        
        ApiResult GetNotifyResult<Notify>(string result, out Notify notify) where Notify : BaseNotify
        {
            // notify stays at its default unless the reply succeeds and carries data.
            notify = default(Notify);
            ApiResult resultObj = null;

            try
            {
                var resultCompressed = Convert.FromBase64String(result);
                // Decoding order is base64, then deflate decompression, then AES with the default
                // key, yielding the outer ApiResult JSON.
                var resultDecompressedAndDecrypted = Encryptor.AesDecryptDefault(Compressor.DeflateDecompress(resultCompressed));

                resultObj = JsonUtility.FromJson<ApiResult>(Encoding.UTF8.GetString(resultDecompressedAndDecrypted));

                if (resultObj.success && !string.IsNullOrEmpty(resultObj.data))
                {
                    // The inner data is decrypted again with this app's key and IV. The plain JSON
                    // replaces data, so debug logging shows readable text.
                    string decryptedData = Encryptor.AesDecryptBase64(resultObj.data, AppKey, AppIV);
                    notify = JsonUtility.FromJson<Notify>(decryptedData);
                    resultObj.data = decryptedData;
                }
            }
            catch (Exception exception)
            {
                // Any decoding or parsing failure becomes a result with code -1 instead of an
                // exception, so callers always get an ApiResult back.
                resultObj = new ApiResult((ErrorType)(-1), "NotifyResult " + exception.Message);
            }
        
            return resultObj;
        }

        IEnumerator HttpRequest(string url, Byte[] postData, Action<ApiResult> callback)
        {
            ApiResult result = null;

            // A body selects Put, but the method and upload handler are then overwritten so the
            // request goes out as a POST with the raw bytes.
            using(var request = 
                  postData == null
                  ? UnityWebRequest.Get(url)
                  : UnityWebRequest.Put(url, postData))
            {
                if (postData == null)
                {
                    request.method = "GET";
                }
                else
                {
                    request.method = "POST";
                    request.uploadHandler = new UploadHandlerRaw(postData);
                }

                request.timeout = HTTP_REQUEST_TIMEOUT;
            
                yield return request.Send();

                if (request.isError)
                {
                    int code = (int)request.responseCode;
                    // A response code of 0 means no HTTP response arrived; mapping it to 1 keeps
                    // every transport failure nonzero, while success is reported with code 0.
                    if (code == 0) code = 1;
                    result = new ApiResult(code, request.error);
                }
                else
                {
                    result = new ApiResult(0, null);
                    result.data = request.downloadHandler.text;
                }
            }
            

            // The callback runs after the request is disposed, so it only receives the copied
            // text, never the request itself.
            if (callback != null)
                callback(result);
        }

        IEnumerator ApiMessageRequest<Notify>(BaseRequest baseRequest, Action<ApiResult, Notify> onComplete) where Notify : BaseNotify
        {            
            string requestData = GetRequestData(baseRequest);
            
            if (is_debug)
            {
                // In debug mode, the request type is expected to carry a ProtocolMember attribute,
                // whose Command labels the log line.
                ProtocolMember attr = Attribute.GetCustomAttribute(baseRequest.GetType(), typeof(ProtocolMember)) as ProtocolMember;
                string json = JsonUtility.ToJson(baseRequest);                
                Debug.Log($"{TagName} {attr.Command} : {json}");
            }

            yield return HttpRequest(ApiServerUrl, Encoding.UTF8.GetBytes(requestData),
                                     result => {
                                         Notify notify = default(Notify);
                                         ApiResult apiResult = result;
                                         // Transport failures are passed through unchanged; only a
                                         // transport success is decoded, and that decoding may
                                         // still turn it into a failure.
                                         if (result.success)
                                         {
                                             apiResult = GetNotifyResult(result.data, out notify);                                         
                                         }
                                         if (is_debug)
                                         {
                                             if (apiResult.success)
                                                 Debug.Log($"{TagName} Success : {apiResult.data}");
                                             else
                                                 Debug.LogError($"{TagName} Error : {apiResult.code} - {apiResult.message}");
                                         }
                                         if (onComplete != null)
                                             onComplete(apiResult, notify);
                                     });            
        }

        public IEnumerator LogMessageFlush(string str_info, Action<ApiResult> onComplete)
        {
            string file_path = Path.Combine(Application.persistentDataPath, "error.log");
            // When the log is missing or empty, nothing is sent and onComplete is never called.
            if (File.Exists(file_path) == true)
            {
                string text = File.ReadAllText(file_path);

                //message를 최대 길이로 제한을 하자.
                const int MAX_MESSAGE_SIZE = 1024000; //1M

                if (string.IsNullOrEmpty(text) == false)
                {
                    // Oversized text is cut at the first newline at or after 1,024,000 characters,
                    // keeping that newline; otherwise it is cut hard at the limit. For example, a
                    // newline at index 1,024,010 keeps 1,024,011 characters, followed by
                    // "===1024011".
                    if (text.Length > MAX_MESSAGE_SIZE)
                    {
                        //개행문자에서 자르자.
                        int _index = text.IndexOf("\n", MAX_MESSAGE_SIZE);
                        if (_index > 0)
                            text = text.Substring(0, _index + 1);
                        else
                            text = text.Substring(0, MAX_MESSAGE_SIZE);

                        text += "===" + text.Length;
                    }
                                
                    ApiLogMessageRequest request = new ApiLogMessageRequest();
                    request.message = string.Format("{0}\n{1}", str_info, text);

                    yield return ApiMessageRequest<BaseNotify>(request, (result, notify) =>
                    {
                        // The log is deleted only after a successful upload, so a failed flush
                        // leaves the file for a later attempt.
                        if (result.IsSuccess())
                            File.Delete(file_path);

                        if (onComplete != null)
                            onComplete(result);
                    });
                }
            }
        }

        public void LogMessageWrite(string log_type, string message, string stackTrace)
        {
            // Each entry is three lines: a UTC timestamp with milliseconds, the log type and
            // session ID, then the message, then the stack trace.
            using (StreamWriter w = File.AppendText(Path.Combine(Application.persistentDataPath, "error.log")))
            {
                DateTime now = DateTime.UtcNow;
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss,fff} {1} {2}", now, log_type, SessionID);
                w.WriteLine(line);
                w.WriteLine(message);
                w.WriteLine(stackTrace);
                w.Flush();
            }
        }
        
        public IEnumerator ApiPayOrder(ApiPayOrderRequest request, Action<ApiResult, ApiPayOrderNotify> onComplete)
        {
            // Each Api* wrapper returns the coroutine without starting it; nothing is sent until
            // the caller iterates it, for example with StartCoroutine.
            return ApiMessageRequest(request, onComplete);
        }

        public IEnumerator ApiPayCancel(ApiPayCancelRequest request, Action<ApiResult, ApiPayCancelNotify> onComplete)
        {
            return ApiMessageRequest(request, onComplete);
        }

        
        public IEnumerator ApiPayComplete(ApiPayCompleteRequest request, Action<ApiResult, ApiPayCompleteNotify> onComplete)
        {
            return ApiMessageRequest(request, onComplete);
        }

        public IEnumerator ApiDataPush(ApiDataPushRequest request, Action<ApiResult, BaseNotify> onComplete)
        {
            // A data push expects no typed payload in the reply, so the base notify type is used.
            return ApiMessageRequest(request, onComplete);
        }

        public IEnumerator ApiDataPull(ApiDataPullRequest request, Action<ApiResult, ApiDataPullNotify> onComplete)
        {
            return ApiMessageRequest(request, onComplete);
        }

        public IEnumerator ApiCouponReward(ApiCouponRewardRequest request, Action<ApiResult, ApiCouponRewardNotify> onComplete)
        {
            return ApiMessageRequest(request, onComplete);
        }
    }
}
