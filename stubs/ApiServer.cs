// Stand-in for the game's API server: plain and in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ApiCommon;
using UnityEngine;

public class ApiServer : IDisposable
{
    public List<string> Logs = new();
    public Dictionary<string, string> Coupons = new();
    public bool Paid;
    Dictionary<string, string> orders = new();
    Dictionary<string, string> saved = new();
    HttpListener listener = new();
    string key, iv;

    public ApiServer(string prefix, string appId, string appKey)
    {
        key = appKey;
        iv = Encryptor.GetMD5HashString(appId).Substring(0, 16);
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
                Answer(listener.GetContext());
        }
        catch
        {
        }
    }

    void Answer(HttpListenerContext context)
    {
        ApiResult result;
        try
        {
            byte[] body = Convert.FromBase64String(new StreamReader(context.Request.InputStream).ReadToEnd());
            ApiRequest request = JsonUtility.FromJson<ApiRequest>(Encoding.UTF8.GetString(Encryptor.AesDecryptDefault(Compressor.DeflateDecompress(body))));
            result = Answer(request, JsonUtility.FromJson<Dictionary<string, string>>(Encryptor.AesDecryptBase64(request.data, key, iv)));
        }
        catch (Exception exception)
        {
            result = new ApiResult(9, exception.Message);
        }
        byte[] reply = Encryptor.AesEncryptDefault(Encoding.UTF8.GetBytes(JsonUtility.ToJson(result)));
        using (StreamWriter writer = new StreamWriter(context.Response.OutputStream))
            writer.Write(Convert.ToBase64String(Compressor.DeflateCompress(reply)));
    }

    ApiResult Answer(ApiRequest request, Dictionary<string, string> field)
    {
        string value;
        switch (request.command)
        {
            case "log_message":
                Logs.Add(field["message"]);
                return Reply(null);
            case "pay_order":
                value = Guid.NewGuid().ToString("N");
                orders[value] = field["product_id"];
                return Reply(new ApiPayOrderNotify { order_id = value });
            case "pay_cancel":
                value = field["order_id"];
                return orders.Remove(value) ? Reply(new ApiPayCancelNotify { order_id = value }) : new ApiResult(2, "unknown order");
            case "pay_complete":
                if (!orders.TryGetValue(field["order_id"], out value))
                    return new ApiResult(2, "unknown order");
                return Paid ? Reply(new ApiPayCompleteNotify { product_id = value }) : new ApiResult(3, "unpaid");
            case "data_push":
                saved[request.session_id] = field["data"];
                return Reply(null);
            case "data_pull":
                return Reply(new ApiDataPullNotify { data = saved.GetValueOrDefault(request.session_id) });
            case "coupon_reward":
                if (!Coupons.TryGetValue(field["coupon"], out value))
                    return new ApiResult(4, "unknown coupon");
                return Reply(new ApiCouponRewardNotify { reward = value });
        }
        return new ApiResult(5, "unknown command");
    }

    ApiResult Reply(BaseNotify notify)
    {
        ApiResult result = new ApiResult(0, null);
        if (notify != null)
            result.data = Encryptor.AesEncryptBase64(JsonUtility.ToJson(notify), key, iv);
        return result;
    }

    public void Dispose()
    {
        listener.Close();
    }
}
