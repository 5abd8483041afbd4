/*
 * Issues and checks signed session tickets. Mint and TryVerify handle the four-part dev ticket,
 * whose signature is an HMAC-SHA256 over the first three dot-joined parts. TryVerifyJwt checks a
 * three-part HS256 token and reads id, exp and username from its claims. Both verifiers reject an
 * empty secret, compare signatures in constant time and require exp, in Unix seconds, to be still
 * in the future. The Json helpers parse the whole text with System.Text.Json and look up a
 * top-level key, giving a fallback, null or false when the text is not an object or the key is
 * absent.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorraVel.Net
{
    /// <summary>
    /// 会话票据：开发票据（uid.过期秒.名字.签名，HMAC-SHA256）与账号站的 HS256 JWT；
    /// 另带读平铺 JSON 的几个小函数（账号站回答与 JWT 载荷都用）。不依赖引擎。
    /// </summary>
    public static class TicketVerifier
    {
        public static string Mint(int uid, string name, int ttlSeconds, string secret)
        {
            long exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttlSeconds;
            string body = uid.ToString(CultureInfo.InvariantCulture) + "." + exp.ToString(CultureInfo.InvariantCulture)
                + "." + B64Url(Encoding.UTF8.GetBytes(name ?? ""));
            return body + "." + B64Url(Sign(body, secret));
        }

        public static bool TryVerify(string ticket, string secret, out int uid, out string name, out string error)
        {
            uid = 0; name = null; error = "";
            if (string.IsNullOrEmpty(secret)) { error = "服务端密钥为空"; return false; }
            string[] parts = (ticket ?? "").Split('.');
            long exp;
            byte[] nameBytes, sig;
            // Order matters here: the first TryParse writes uid, so uid is reset to 0 on every
            // failure below.
            if (parts.Length != 4 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out uid)
                || !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out exp)
                || !TryB64Url(parts[2], out nameBytes) || !TryB64Url(parts[3], out sig))
            {
                uid = 0; error = "票据格式错误"; return false;
            }
            // The HMAC is recomputed over the text parts exactly as received, so any change to the
            // uid, the expiry or the name bytes changes the expected signature.
            if (!CryptographicOperations.FixedTimeEquals(sig, Sign(parts[0] + "." + parts[1] + "." + parts[2], secret)))
            {
                uid = 0; error = "票据签名不符"; return false;
            }
            // An expiry equal to the current second already counts as expired.
            if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { uid = 0; error = "票据已过期"; return false; }
            name = Encoding.UTF8.GetString(nameBytes);
            return true;
        }

        public static bool TryVerifyJwt(string ticket, string secret, out int uid, out string name, out string error)
        {
            uid = 0; name = null; error = "";
            if (string.IsNullOrEmpty(secret)) { error = "服务端密钥为空"; return false; }
            string[] parts = (ticket ?? "").Split('.');
            byte[] head, body, sig;
            if (parts.Length != 3 || !TryB64Url(parts[0], out head) || !TryB64Url(parts[1], out body) || !TryB64Url(parts[2], out sig))
            {
                error = "JWT 格式错误"; return false;
            }
            string alg = JsonString(Encoding.UTF8.GetString(head), "alg");
            // Only HS256 is accepted, so a header naming any other algorithm is refused before the
            // signature is checked.
            if (alg != "HS256") { error = "JWT 算法不支持：" + (alg ?? "无"); return false; }
            if (!CryptographicOperations.FixedTimeEquals(sig, Sign(parts[0] + "." + parts[1], secret)))
            {
                error = "JWT 签名不符"; return false;
            }
            string claims = Encoding.UTF8.GetString(body);
            long id, exp;
            if (!JsonLong(claims, "id", out id) || !JsonLong(claims, "exp", out exp)) { error = "JWT 缺少 id 或 exp"; return false; }
            if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { error = "JWT 已过期"; return false; }
            uid = (int)id;
            name = JsonString(claims, "username") ?? "";
            return true;
        }

        // ============================== 平铺 JSON ==============================

        public static bool JsonBool(string json, string key, bool fallback)
        {
            JsonElement v;
            if (!TryValue(json, key, out v)) return fallback;
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            return fallback;
        }

        /// <summary>键不存在（或值不是字符串）返回 null。</summary>
        public static string JsonString(string json, string key)
        {
            JsonElement v;
            return TryValue(json, key, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>整数值（也认带引号的整数）。</summary>
        public static bool JsonLong(string json, string key, out long value)
        {
            value = 0;
            JsonElement v;
            if (!TryValue(json, key, out v)) return false;
            if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt64(out value);
            // For example, "42" and 42 both give 42, while a string with a decimal point or an
            // exponent fails.
            return v.ValueKind == JsonValueKind.String
                && long.TryParse(v.GetString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>顶层对象里 key 的值；不是 JSON 对象或没有这个键返回 false。</summary>
        private static bool TryValue(string json, string key, out JsonElement value)
        {
            value = default(JsonElement);
            try
            {
                // Malformed text makes Deserialize throw JsonException, which is caught below and
                // treated as a missing key.
                JsonElement root = JsonSerializer.Deserialize<JsonElement>(json ?? "");
                return root.ValueKind == JsonValueKind.Object && root.TryGetProperty(key, out value);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        // ============================== 编码 ==============================

        private static byte[] Sign(string data, string secret)
        {
            return HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(data));
        }

        private static string B64Url(byte[] data)
        {
            // Standard base64 with the padding removed and '+' and '/' replaced by '-' and '_',
            // the URL-safe form that JWTs use.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static bool TryB64Url(string text, out byte[] data)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding: a 6-character input gets 2 '=' to reach 8, while a multiple of
            // four gets none.
            s += new string('=', (4 - s.Length % 4) % 4);
            data = null;
            try { data = Convert.FromBase64String(s); return true; }
            catch (FormatException) { return false; }
        }
    }
}
