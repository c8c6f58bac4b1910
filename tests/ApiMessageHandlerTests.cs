using System.IO;
using ApiCommon;
using ApiProtocol.Client;
using UnityEngine;
using Xunit;

public class ApiMessageHandlerTests
{
    const string AppId = "test_app";
    const string AppKey = "0123456789abcdef0123456789abcdef";
    readonly MonoBehaviour engine = new MonoBehaviour();

    public ApiMessageHandlerTests()
    {
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
    }

    ApiMessageHandler NewHandler(string url)
    {
        ApiMessageHandler handler = new ApiMessageHandler();
        handler.SetAppKey(AppId, AppKey);
        handler.SetServerUrl(url);
        return handler;
    }

    [Fact]
    public void RandomIdKeepsItsLengthInRangeWithLettersAndDigits()
    {
        ApiMessageHandler handler = new ApiMessageHandler();
        Assert.Single(handler.GetRandomID(0));
        Assert.Equal(256, handler.GetRandomID(1000).Length);
        Assert.Matches("^[A-Za-z0-9]{40}$", handler.GetRandomID(40));
    }

    [Fact]
    public void LogFlushWithNoServerFailsAndKeepsTheLog()
    {
        ApiMessageHandler handler = NewHandler("http://127.0.0.1:1/");
        handler.LogMessageWrite("Error", "broken", "at Game.Update");
        ApiResult result = null;
        engine.StartCoroutine(handler.LogMessageFlush("info", r => result = r));
        Assert.False(result.IsSuccess());
        Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "error.log")));
    }
}
