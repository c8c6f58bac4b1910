/*
 * Holds the types and helpers that client and server share. A request class names its command
 * through ProtocolMember. Its JSON is AES-encrypted with the app key and IV into ApiRequest.data.
 * The whole ApiRequest is then serialized, encrypted with the built-in default key, deflated and
 * Base64-encoded. Replies travel as ApiResult through the same outer steps, and their data field
 * carries the notify encrypted under the app key.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ApiCommon
{
    /// <summary>
    /// ErrorType declares no named values, so any value used with it comes from a cast, and the
    /// ApiResult constructor turns it back into that int.
    /// </summary>
    public enum ErrorType
    {
    }

    [Serializable]
    public class ApiResult
    {
        public bool success;
        public int code;
        public string message;
        /// <summary>
        /// Base64 of the notify encrypted with the app key and IV, or null when the reply carries
        /// no notify.
        /// </summary>
        public string data;

        /// <summary>
        /// Leaves success false and code 0 until a deserializer fills the fields, which is how
        /// replies read from JSON are built.
        /// </summary>
        public ApiResult()
        {
        }

        /// <summary>
        /// Success is tied to code zero: (0, null) is a success, while (3, "unpaid") is a failure
        /// carrying that message.
        /// </summary>
        public ApiResult(int code, string message)
        {
            success = code == 0;
            this.code = code;
            this.message = message;
        }

        public ApiResult(ErrorType code, string message) : this((int)code, message)
        {
        }

        /// <summary>
        /// Returns the stored flag rather than testing code, so a deserialized result reports
        /// whatever success the JSON held.
        /// </summary>
        public bool IsSuccess()
        {
            return success;
        }
    }

    /// <summary>
    /// The client reads Command from this attribute by reflection, so every request type that is
    /// sent must carry it.
    /// </summary>
    public class ProtocolMember : Attribute
    {
        public string Command;

        public ProtocolMember(string command)
        {
            Command = command;
        }
    }

    [Serializable]
    public class ApiRequest
    {
        public string app_id;
        public string session_id;
        /// <summary>
        /// The handler raises this by one before each request it builds.
        /// </summary>
        public int seed;
        public string command;
        public string data;
    }

    [Serializable]
    public class BaseRequest
    {
    }

    [Serializable]
    public class BaseNotify
    {
    }

    [Serializable, ProtocolMember("log_message")]
    public class ApiLogMessageRequest : BaseRequest
    {
        public string message;
    }

    [Serializable, ProtocolMember("pay_order")]
    public class ApiPayOrderRequest : BaseRequest
    {
        public string product_id;
    }

    [Serializable]
    public class ApiPayOrderNotify : BaseNotify
    {
        public string order_id;
    }

    [Serializable, ProtocolMember("pay_cancel")]
    public class ApiPayCancelRequest : BaseRequest
    {
        public string order_id;
    }

    [Serializable]
    public class ApiPayCancelNotify : BaseNotify
    {
        public string order_id;
    }

    [Serializable, ProtocolMember("pay_complete")]
    public class ApiPayCompleteRequest : BaseRequest
    {
        public string order_id;
        public string receipt;
    }

    [Serializable]
    public class ApiPayCompleteNotify : BaseNotify
    {
        public string product_id;
    }

    [Serializable, ProtocolMember("data_push")]
    public class ApiDataPushRequest : BaseRequest
    {
        public string data;
    }

    [Serializable, ProtocolMember("data_pull")]
    public class ApiDataPullRequest : BaseRequest
    {
    }

    [Serializable]
    public class ApiDataPullNotify : BaseNotify
    {
        public string data;
    }

    [Serializable, ProtocolMember("coupon_reward")]
    public class ApiCouponRewardRequest : BaseRequest
    {
        public string coupon;
    }

    [Serializable]
    public class ApiCouponRewardNotify : BaseNotify
    {
        public string reward;
    }

    public static class Encryptor
    {
        /// <summary>
        /// Both strings are ASCII, so their UTF-8 bytes give a 32-byte AES-256 key and a 16-byte
        /// IV, the AES block size.
        /// </summary>
        const string DefaultKey = "ApiCommonDefaultKey0123456789abc";
        const string DefaultIV = "ApiCommonIV01234";

        /// <summary>
        /// Returns 32 lowercase hex digits, because the dashes that BitConverter puts between bytes
        /// are removed; the server uses the first 16 as the app IV.
        /// </summary>
        public static string GetMD5HashString(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            }
        }

        public static byte[] AesEncryptDefault(byte[] data)
        {
            return AesTransform(data, DefaultKey, DefaultIV, true);
        }

        public static byte[] AesDecryptDefault(byte[] data)
        {
            return AesTransform(data, DefaultKey, DefaultIV, false);
        }

        public static string AesEncryptBase64(string text, string key, string iv)
        {
            return Convert.ToBase64String(AesTransform(Encoding.UTF8.GetBytes(text), key, iv, true));
        }

        public static string AesDecryptBase64(string text, string key, string iv)
        {
            return Encoding.UTF8.GetString(AesTransform(Convert.FromBase64String(text), key, iv, false));
        }

        /// <summary>
        /// The key and IV strings are used as raw UTF-8 bytes, so the key must be 16, 24 or 32
        /// bytes and the IV 16, or setting them throws. Aes.Create defaults to CBC with PKCS7
        /// padding, so 20 bytes of input encrypt to 32.
        /// </summary>
        static byte[] AesTransform(byte[] data, string key, string iv, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }

    public static class Compressor
    {
        public static byte[] DeflateCompress(byte[] data)
        {
            // ToArray is called only after the DeflateStream is disposed, since disposal writes
            // the final compressed block; MemoryStream still allows ToArray after it is closed.
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
                deflate.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] DeflateDecompress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            using (DeflateStream deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                deflate.CopyTo(output);
            return output.ToArray();
        }
    }
}
