/*
 * Runs the client against an in-process server on a local port, with the same app id and key given
 * to both sides and debug mode echoing each request and reply to the console. Under the local
 * MonoBehaviour each StartCoroutine finishes its request before returning, so orderId set in a
 * pay-order callback is already filled when the next request is built.
 */
using ApiCommon;
using ApiProtocol.Client;
using UnityEngine;

const string url = "http://127.0.0.1:5080/";
const string key = "0123456789abcdef0123456789abcdef";
using var server = new ApiServer(url, "example", key);
server.Coupons["WELCOME"] = "100 gems";
var handler = new ApiMessageHandler();
handler.SetAppKey("example", key);
handler.SetServerUrl(url);
handler.SetDebugMode(true);
var engine = new MonoBehaviour();
string orderId = null;

handler.LogMessageWrite("Error", "example error", "at Update");
engine.StartCoroutine(handler.LogMessageFlush("example start", null));
engine.StartCoroutine(handler.ApiPayOrder(new ApiPayOrderRequest { product_id = "gems" }, (r, n) => orderId = n.order_id));
// Paid stays false on the server, so this completion gets the "unpaid" error instead of a product.
engine.StartCoroutine(handler.ApiPayComplete(new ApiPayCompleteRequest { order_id = orderId, receipt = "receipt" }, null));
engine.StartCoroutine(handler.ApiPayOrder(new ApiPayOrderRequest { product_id = "gems" }, (r, n) => orderId = n.order_id));
engine.StartCoroutine(handler.ApiPayCancel(new ApiPayCancelRequest { order_id = orderId }, null));
engine.StartCoroutine(handler.ApiDataPush(new ApiDataPushRequest { data = "level 3" }, null));
engine.StartCoroutine(handler.ApiDataPull(new ApiDataPullRequest(), null));
engine.StartCoroutine(handler.ApiCouponReward(new ApiCouponRewardRequest { coupon = "WELCOME" }, null));
