/*
 * Sends a login form to the account server from a Unity coroutine and turns the JSON reply into a
 * Session holding a ticket, user id, username and lifetime. Login is an IEnumerator, so it has to
 * be driven as a coroutine for the yield on the web request to wait for the reply. Every path
 * calls exactly one of onOk or onError and then ends the coroutine. Fields are read straight from
 * the raw reply text through TicketVerifier helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace DorraVel.Net
{
    /// <summary>
    /// 账号域客户端 —— 登录专用。
    ///
    /// 它只向账号站换一枚**短期票据**，密码不在前台保存。
    ///
    /// 登录走表单 POST（非 JSON）；
    /// 成败看**业务字段** success。
    /// </summary>
    public sealed class LorvaroAccountClient : MonoBehaviour
    {
        [Tooltip("账号站根地址（www 会 301 到裸域，直接写裸域省一次跳转）")]
        public string BaseUrl = "https://lorvaro.com";

        /// <summary>登录成功的业务结果（票据 + 身份读数；密码绝不过前台）。</summary>
        public struct Session
        {
            public string Ticket;
            /// <summary>
            /// Holds 0 when the reply carries no parseable id.
            /// </summary>
            public int Uid;
            public string Username;
            /// <summary>
            /// Seconds until the ticket expires; 7200 (two hours) when the reply has no parseable
            /// expires_in.
            /// </summary>
            public int ExpiresIn;
        }

        /// <summary>
        /// 登录：账号/邮箱 + 密码 → 票据。每次恰好触发一种回调：
        /// 成功 / 业务拒绝 / 网络失败 / 解析失败。
        /// 绝不重试。
        /// </summary>
        public System.Collections.IEnumerator Login(string identifier, string password, Action<Session> onOk, Action<string> onError)
        {
            // Empty input is rejected before any request is built, so no network traffic happens
            // for it.
            if (string.IsNullOrEmpty(identifier) || string.IsNullOrEmpty(password))
            {
                onError("请输入账号和密码");
                yield break;
            }

            // 表单编码：URL 式手拼，值内特殊字符全部转义（括号/&/= 等一个都不能漏）。
            var form = "username=" + Uri.EscapeDataString(identifier) +
                       "&password=" + Uri.EscapeDataString(password);
            // EscapeDataString output is plain ASCII, so UTF-8 encoding copies it byte for byte
            // into the body.
            var body = Encoding.UTF8.GetBytes(form);

            // The using block disposes the request only after the callbacks below have run, so
            // they can still read its text and error.
            using (var req = new UnityWebRequest(BaseUrl + "/account/game_auth.php", UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
                req.SetRequestHeader("Accept", "application/json");
                // The timeout is in seconds; when it fires, the request result is not Success and
                // the body is normally empty.
                req.timeout = 20;

                yield return req.SendWebRequest();

                // Without a download handler the text stays null and control falls through to the
                // transport-error branch.
                var text = req.downloadHandler != null ? req.downloadHandler.text : null;

                // 业务层回答（登录失败也走这条）。
                if (!string.IsNullOrEmpty(text) && text.IndexOf('{') >= 0)
                {
                    if (TicketVerifier.JsonBool(text, "success", false))
                    {
                        var token = TicketVerifier.JsonString(text, "token");
                        if (string.IsNullOrEmpty(token))
                        {
                            onError("账号服务器没有返回票据");
                            yield break;
                        }
                        long parsedExpire;
                        // For example "expires_in": 3600 gives 3600; a missing or unparseable
                        // field gives 2 * 3600 = 7200.
                        var exp = TicketVerifier.JsonLong(text, "expires_in", out parsedExpire) ? (int)parsedExpire : 2 * 3600;
                        long parsedUid;
                        var uidValue = TicketVerifier.JsonLong(text, "id", out parsedUid) ? parsedUid : 0;
                        var session = new Session
                        {
                            Ticket = token,
                            Uid = (int)uidValue,
                            Username = TicketVerifier.JsonString(text, "username") ?? identifier,
                            ExpiresIn = exp
                        };
                        onOk(session);
                        yield break;
                    }
                    var err = TicketVerifier.JsonString(text, "error");
                    // A reply without a success flag, or with success false, lands here; an empty
                    // error field becomes the generic rejection text.
                    onError(string.IsNullOrEmpty(err) ? "登录被拒（账号服务器返回异常）" : err);
                    yield break;
                }

                // 没拿到可解析的业务回答 = 传输层/基础设施失败。
                onError(req.result == UnityWebRequest.Result.Success
                    ? "账号服务器返回内容无法解析：" + Clip(text, 120)
                    : "无法连接账号服务器：" + req.error);
            }
        }

        /// <summary>
        /// Shortens text for display: a 150-character string becomes its first 120 characters plus
        /// an ellipsis, and null or empty gives "".
        /// </summary>
        private static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }
    }
}
