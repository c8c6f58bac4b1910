/*
 * Builds a request body: the request's JSON is encrypted with the app key into data, wrapped in an
 * ApiRequest, then default-encrypted, deflated and Base64-encoded.
 */
using UnityEngine;
using System;
using System.Text;
using ApiCommon;

namespace ApiProtocol.Client
{
    public partial class ApiMessageHandler
    {
        string GetRequestData(BaseRequest baseRequest)
        {
            ProtocolMember attr = Attribute.GetCustomAttribute(baseRequest.GetType(), typeof(ProtocolMember)) as ProtocolMember;
            // Seed rises by one per request before being stored.
            ApiRequest request = new ApiRequest { app_id = AppID, session_id = SessionID, seed = ++Seed, command = attr.Command };
            request.data = Encryptor.AesEncryptBase64(JsonUtility.ToJson(baseRequest), AppKey, AppIV);
            byte[] json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(request));
            return Convert.ToBase64String(Compressor.DeflateCompress(Encryptor.AesEncryptDefault(json)));
        }
    }
}
