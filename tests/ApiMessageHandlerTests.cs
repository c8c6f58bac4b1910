/*
 * xUnit tests that drive the client against one shared in-process ApiServer. The local
 * MonoBehaviour runs each coroutine to completion, so the values Done stores can be asserted on
 * the next line. xUnit builds a new instance per test, and each instance gets its own temp data
 * folder and an unpaid server. Coupons, orders and saved data live on the static server and
 * persist across tests.
 */
using System;
using System.IO;
using ApiCommon;
using ApiProtocol.Client;
using UnityEngine;
using Xunit;

public class ApiMessageHandlerTests
{
    const string Url = "http://127.0.0.1:5081/";
    const string Key = "0123456789abcdef0123456789abcdef";
    /// <summary>
    /// Static so that all tests share one listener on port 5081 rather than each opening it again.
    /// </summary>
    static readonly ApiServer Server = new(Url, "test", Key);
    readonly MonoBehaviour engine = new();
    readonly ApiMessageHandler handler;
    ApiResult result;
    BaseNotify notify;

    public ApiMessageHandlerTests()
    {
        // Each test writes its files, such as error.log, into a fresh temp folder, so no log from
        // another test is flushed or asserted on.
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        // Reset here because the payment test sets Paid to true on the shared server.
        Server.Paid = false;
        handler = NewHandler();
    }

    static ApiMessageHandler NewHandler()
    {
        ApiMessageHandler handler = new();
        handler.SetAppKey("test", Key);
        handler.SetServerUrl(Url);
        return handler;
    }

    void Done(ApiResult r, BaseNotify n)
    {
        result = r;
        notify = n;
    }

    /// <summary>
    /// notify is whatever the last callback stored, so the cast holds only when the order
    /// succeeded.
    /// </summary>
    string Order()
    {
        engine.StartCoroutine(handler.ApiPayOrder(new ApiPayOrderRequest { product_id = "gems" }, Done));
        return ((ApiPayOrderNotify)notify).order_id;
    }

    [Fact]
    public void RandomIdIsClampedAndAlphanumeric()
    {
        // Lengths are clamped: 0 yields one character and 1000 yields 256.
        Assert.Single(handler.GetRandomID(0));
        Assert.Equal(256, handler.GetRandomID(1000).Length);
        Assert.Matches("^[A-Za-z0-9]{40}$", handler.GetRandomID(40));
    }

    [Fact]
    public void LogFlushDeletesTheLogOnlyWhenSent()
    {
        string logPath = Path.Combine(Application.persistentDataPath, "error.log");
        handler.LogMessageWrite("Error", "broken", "at Update");
        // Nothing listens on port 1, so the flush fails and the log file must stay on disk.
        handler.SetServerUrl("http://127.0.0.1:1/");
        engine.StartCoroutine(handler.LogMessageFlush("info", r => result = r));
        Assert.False(result.IsSuccess());
        Assert.True(File.Exists(logPath));

        handler.SetServerUrl(Url);
        engine.StartCoroutine(handler.LogMessageFlush("info", r => result = r));
        Assert.True(result.IsSuccess());
        // The sent message begins with the flush text and a newline, followed by the logged
        // message and stack joined by a newline.
        Assert.Contains(Server.Logs, m => m.StartsWith("info\n") && m.Contains("broken\nat Update"));
        Assert.False(File.Exists(logPath));
    }

    [Fact]
    public void PayCompletesOnlyWhenPaidAndCancelsOnce()
    {
        ApiPayCompleteRequest complete = new() { order_id = Order(), receipt = "r" };
        engine.StartCoroutine(handler.ApiPayComplete(complete, Done));
        Assert.Equal("unpaid", result.message);
        Server.Paid = true;
        engine.StartCoroutine(handler.ApiPayComplete(complete, Done));
        Assert.Equal("gems", ((ApiPayCompleteNotify)notify).product_id);

        ApiPayCancelRequest cancel = new() { order_id = Order() };
        engine.StartCoroutine(handler.ApiPayCancel(cancel, Done));
        Assert.True(result.IsSuccess());
        // The first cancel removed the order on the server, so the same id is now unknown.
        engine.StartCoroutine(handler.ApiPayCancel(cancel, Done));
        Assert.False(result.IsSuccess());
    }

    [Fact]
    public void DataPushedIsPulledOnTheKeptSession()
    {
        engine.StartCoroutine(handler.ApiDataPush(new ApiDataPushRequest { data = "level 3" }, Done));
        // The pull comes from a new handler, and the server stores data per session id, so this
        // passes only if the new handler sends the same session id as the first.
        engine.StartCoroutine(NewHandler().ApiDataPull(new ApiDataPullRequest(), Done));
        Assert.Equal("level 3", ((ApiDataPullNotify)notify).data);
    }

    [Fact]
    public void CouponRewardsOnlyKnownCoupons()
    {
        Server.Coupons["WELCOME"] = "100 gems";
        engine.StartCoroutine(handler.ApiCouponReward(new ApiCouponRewardRequest { coupon = "WELCOME" }, Done));
        Assert.Equal("100 gems", ((ApiCouponRewardNotify)notify).reward);
        engine.StartCoroutine(handler.ApiCouponReward(new ApiCouponRewardRequest { coupon = "NONE" }, Done));
        Assert.False(result.IsSuccess());
    }

    [Fact]
    public void DebugModeLogsEachRequestAndReply()
    {
        TextWriter original = Console.Out;
        StringWriter console = new();
        Console.SetOut(console);
        handler.SetDebugMode(true);
        Order();
        // Console.Out is restored before asserting, since the local Debug.Log writes to it.
        Console.SetOut(original);
        // Debug output has the forms "command : request JSON" and "Success : notify JSON".
        Assert.Contains("pay_order : {\"product_id\":\"gems\"}", console.ToString());
        Assert.Contains("Success : {\"order_id\":", console.ToString());
    }
}
