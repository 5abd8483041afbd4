/*
 * Tests TicketVerifier's two sign-in paths and its JSON readers with xUnit facts. Dev tickets come
 * from Mint and go through TryVerify. JWTs are built here by Jwt, signed with HMAC-SHA256 over the
 * base64url header and body, and checked by TryVerifyJwt. Each failing case asserts the exact
 * error text the verifier returns, so those strings and these tests must change together.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DorraVel.Net;
using Xunit;

namespace DorraVel.Tests
{
    public class TicketVerifierTests
    {
        /// <summary>
        /// One secret both signs and verifies; tests pass another value or an empty one to force
        /// signature and empty-secret failures.
        /// </summary>
        const string Secret = "dev-secret";

        static string B64(string s) { return B64(Encoding.UTF8.GetBytes(s)); }
        /// <summary>
        /// Base64url without padding: trailing '=' is dropped and '+' and '/' become '-' and '_',
        /// so "ab" gives "YWI" rather than "YWI=".
        /// </summary>
        static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        /// <summary>An HS256-style JWT as the account site signs it; alg and exp are the test's choice.</summary>
        internal static string Jwt(string alg, long exp, string secret, int id = 1003, string nameJson = "\"\\u5c0f\\u9f20\"")
        {
            string head = B64("{\"alg\":\"" + alg + "\",\"typ\":\"JWT\"}");
            string body = B64("{\"id\":" + id + ",\"username\":" + nameJson + ",\"exp\":" + exp + "}");
            // The MAC covers the exact encoded "head.body" text, so signing with a different
            // secret here yields the bad-signature case.
            byte[] sig = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(head + "." + body));
            return head + "." + body + "." + B64(sig);
        }

        /// <summary>
        /// Unix seconds let exp be set relative to now, so Now - 5 is already past and Now + 600 is
        /// still valid.
        /// </summary>
        static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        [Fact]
        public void DevTicket_RoundTripsUidAndUnicodeName()
        {
            string ticket = TicketVerifier.Mint(42, "奶酪猫 Tom", 3600, Secret);
            Assert.True(TicketVerifier.TryVerify(ticket, Secret, out int uid, out string name, out string error), error);
            Assert.Equal(42, uid);
            Assert.Equal("奶酪猫 Tom", name);
        }

        [Fact]
        public void DevTicket_FailsWithItsReason()
        {
            string good = TicketVerifier.Mint(7, "rat", 3600, Secret);
            string error;
            // A lifetime of -1 mints a ticket that has already expired when it is checked.
            Assert.False(TicketVerifier.TryVerify(TicketVerifier.Mint(7, "rat", -1, Secret), Secret, out _, out _, out error));
            Assert.Equal("票据已过期", error);
            Assert.False(TicketVerifier.TryVerify(good, "other-secret", out _, out _, out error));
            Assert.Equal("票据签名不符", error);
            // Changing the uid inside the signed part breaks the signature too.
            Assert.False(TicketVerifier.TryVerify("8" + good.Substring(1), Secret, out _, out _, out error));
            Assert.Equal("票据签名不符", error);
            // Input with no ticket structure reports a format error, not a signature mismatch.
            Assert.False(TicketVerifier.TryVerify("not-a-ticket", Secret, out _, out _, out error));
            Assert.Equal("票据格式错误", error);
            // An empty server secret is refused with its own message even when the ticket is
            // valid.
            Assert.False(TicketVerifier.TryVerify(good, "", out _, out _, out error));
            Assert.Equal("服务端密钥为空", error);
        }

        [Fact]
        public void Jwt_AcceptsHs256AndReadsIdAndUsername()
        {
            Assert.True(TicketVerifier.TryVerifyJwt(Jwt("HS256", Now + 600, Secret), Secret, out int uid, out string name, out string error), error);
            Assert.Equal(1003, uid);
            Assert.Equal("小鼠", name);
        }

        [Fact]
        public void Jwt_FailsOnOtherAlgBadSignaturePastExpAndEmptySecret()
        {
            string error;
            Assert.False(TicketVerifier.TryVerifyJwt(Jwt("none", Now + 600, Secret), Secret, out _, out _, out error));
            // Only the start of this message is fixed.
            Assert.StartsWith("JWT 算法不支持", error);
            Assert.False(TicketVerifier.TryVerifyJwt(Jwt("HS256", Now + 600, "other-secret"), Secret, out _, out _, out error));
            Assert.Equal("JWT 签名不符", error);
            Assert.False(TicketVerifier.TryVerifyJwt(Jwt("HS256", Now - 5, Secret), Secret, out _, out _, out error));
            Assert.Equal("JWT 已过期", error);
            Assert.False(TicketVerifier.TryVerifyJwt(Jwt("HS256", Now + 600, Secret), "", out _, out _, out error));
            Assert.Equal("服务端密钥为空", error);
            // A dev ticket is not a JWT.
            Assert.False(TicketVerifier.TryVerifyJwt(TicketVerifier.Mint(1, "a", 600, Secret), Secret, out _, out _, out error));
        }

        [Fact]
        public void Json_ReadsTopLevelKeysOfTheAccountReply()
        {
            // The note string holds "id": 9 and a brace, and meta nests another id and token; the
            // later asserts of id 17 and the outer token show that strings and nested objects are
            // skipped.
            string json = "{ \"success\" : true, \"note\": \"\\\"id\\\": 9, {\", \"meta\": {\"id\": 5, \"token\": \"inner\"},"
                + " \"token\": \"a\\\"b\\\\c\\/d\\u732b\", \"id\": 17, \"expires_in\": \"7200\", \"ratio\": 1.5 }";
            Assert.True(TicketVerifier.JsonBool(json, "success", false));
            // A missing key returns the supplied default.
            Assert.True(TicketVerifier.JsonBool(json, "missing", true));
            Assert.Equal("a\"b\\c/d猫", TicketVerifier.JsonString(json, "token"));
            Assert.Null(TicketVerifier.JsonString(json, "error"));
            Assert.True(TicketVerifier.JsonLong(json, "id", out long id));
            Assert.Equal(17, id);
            // A quoted number still reads as a long.
            Assert.True(TicketVerifier.JsonLong(json, "expires_in", out long exp));
            Assert.Equal(7200, exp);
            // 1.5 is not read as a whole number.
            Assert.False(TicketVerifier.JsonLong(json, "ratio", out _));
            Assert.False(TicketVerifier.JsonLong(json, "missing", out _));
        }
    }
}
