// AccountSite: a stand-in for the Lorvaro account site's sign-in, not the site itself.
// It answers POST /account/game_auth.php (form fields username, password) on 127.0.0.1 from
// accounts.txt beside it: a match gets {"success":true,"token":<HS256 JWT over the secret with
// claims id, username, exp>,"expires_in":7200,"id":..,"username":..}; anything else gets
// {"success":false,"error":".."}. Usage: AccountSite [--port 8580] --secret SECRET
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorraVel.AccountSite
{
    public static class Program
    {
        private const int ExpiresIn = 7200;

        public static int Main(string[] args)
        {
            int port = 8580;
            string secret = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--secret") secret = args[i + 1];
            }
            if (string.IsNullOrEmpty(secret))
            {
                Console.Error.WriteLine("usage: AccountSite [--port 8580] --secret SECRET");
                return 2;
            }
            var accounts = LoadAccounts(Path.Combine(AppContext.BaseDirectory, "accounts.txt"));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("[account site] http://127.0.0.1:" + port + "/account/game_auth.php · " + accounts.Count + " accounts");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string reply;
                if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/account/game_auth.php")
                {
                    ctx.Response.StatusCode = 404;
                    reply = Fail("not found");
                }
                else
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var form = ParseForm(body);
                    form.TryGetValue("username", out string user);
                    form.TryGetValue("password", out string pass);
                    if (user != null && accounts.TryGetValue(user, out var acc) && acc.Password == pass)
                    {
                        reply = JsonSerializer.Serialize(new
                        {
                            success = true, token = Jwt(acc.Uid, user, secret), expires_in = ExpiresIn, id = acc.Uid, username = user,
                        });
                        Console.WriteLine("[account site] sign-in " + user + " (" + acc.Uid + ")");
                    }
                    else
                    {
                        reply = Fail("账号或密码错误");
                        Console.WriteLine("[account site] refused " + user);
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private static string Fail(string error)
        {
            return JsonSerializer.Serialize(new { success = false, error });
        }

        private static string Jwt(int uid, string name, string secret)
        {
            long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ExpiresIn;
            string head = B64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { alg = "HS256", typ = "JWT" })));
            string claims = B64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { id = uid, username = name, exp })));
            byte[] sig = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(head + "." + claims));
            return head + "." + claims + "." + B64Url(sig);
        }

        private static string B64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                form[Unescape(pair.Substring(0, eq))] = Unescape(pair.Substring(eq + 1));
            }
            return form;
        }

        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static Dictionary<string, (string Password, int Uid)> LoadAccounts(string path)
        {
            var accounts = new Dictionary<string, (string Password, int Uid)>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length != 3 || f[0].StartsWith("#")) continue;
                accounts[f[0]] = (f[1], int.Parse(f[2]));
            }
            return accounts;
        }
    }
}
