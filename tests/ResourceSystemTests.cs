using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Renvelio.Token.Core;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Part 003 in its host: requests to the example application, whose filters ask the ACS
    /// stand-in (tokens from stubs/acs/tokens.json).
    /// </summary>
    [Collection("example")]
    public class ResourceSystemTests
    {
        /// <summary>
        /// The header name "Bearer" puts the token into Authorization with that scheme. Any other
        /// name becomes a plain header carrying the token, and null sends no header.
        /// </summary>
        private static HttpResponseMessage Get(string action, string header = null, string token = null)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ExampleServer.Url + action);
                if (header == "Bearer")
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                else if (header != null)
                    request.Headers.Add(header, token);
                return client.SendAsync(request).Result;
            }
        }

        private static string Answer(HttpResponseMessage response)
        {
            // Any status other than 200 fails the test before the body is read.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static void WaitForLog(string name, Func<string, bool> done)
        {
            // Up to 60 polls, 500 ms apart, give about 30 s. The polling stops early once done is
            // true, and the final assert puts the log text into the failure message.
            for (int n = 0; n < 60 && !done(ExampleServer.ReadLog(name)); n++)
                Thread.Sleep(500);
            Assert.True(done(ExampleServer.ReadLog(name)), name + ":\n" + ExampleServer.ReadLog(name));
        }

        [Fact]
        public void KnownTokenIsAdmittedFromBearerOrTokenCode()
        {
            HttpResponseMessage none = Get("Me");
            Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
            // With no token, the filter answers 401 with a single Basic challenge.
            Assert.Equal("Basic", none.Headers.WwwAuthenticate.Single().Scheme);

            // Actions return strings as JSON, so the login name comes back in quotes.
            Assert.Equal("\"admin\"", Answer(Get("Me", "Bearer", "admin-token")));
            Assert.Equal("\"user\"", Answer(Get("Me", "TokenCode", "user-token")));
            Assert.Equal("\"user\"", Answer(Get("Me", "TokenCode", "user-token")));
            // The credential is cached until it expires: the ACS was asked once.
            Assert.Single(Regex.Matches(ExampleServer.ReadLog("acs.log"), "GetAuthenticatedByAddress user-token ").Cast<Match>());
            // Ping allows anonymous requests, so it answers 200 with no header at all.
            Assert.Equal("\"pong\"", Answer(Get("Ping")));
        }

        [Fact]
        public void UnknownExpiredAndOtherAddressTokensAreRefused()
        {
            // Each of these three tokens is expected to be refused with 401.
            foreach (string token in new[] { "unknown-token", "expired-token", "other-address-token" })
                Assert.Equal(HttpStatusCode.Unauthorized, Get("Me", "TokenCode", token).StatusCode);
        }

        [Fact]
        public void SignedJwtIsAdmittedWithoutTheAcs()
        {
            // The secret comes from the example's Web.config key JwtSecretKey, the same secret
            // ResourceTokenManager validates with. The test token is therefore signed as a
            // system's own token would be.
            string secret = XDocument.Load(Path.Combine(ExampleServer.Folder, "Web.config")).Descendants("add")
                .Single(o => (string)o.Attribute("key") == "Renvelio.Token.ResourceSystem.JwtSecretKey").Attribute("value").Value;
            // The claim carries TokenData as JSON. The answer "jwt-user" shows the filter takes
            // the user from that claim without asking the ACS.
            TokenData data = new TokenData { User = new UserData { LoginName = "jwt-user" }, ExpireTime = DateTime.Now.AddHours(1) };
            JwtSecurityToken token = new JwtSecurityToken(
                claims: new[] { new Claim(ClaimTypes.UserData, JsonConvert.SerializeObject(data)) },
                expires: DateTime.UtcNow.AddHours(1),
                signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), SecurityAlgorithms.HmacSha256));
            string jwt = new JwtSecurityTokenHandler().WriteToken(token);

            Assert.Equal("\"jwt-user\"", Answer(Get("Me", "Bearer", jwt)));

            // After the last '.' starts the signature. Changing its fifth character, an inner one,
            // alters the decoded signature bytes, and 'A' becomes 'B' while any other character
            // becomes 'A', so the character always changes.
            int at = jwt.LastIndexOf('.') + 5;
            string tampered = jwt.Substring(0, at) + (jwt[at] == 'A' ? 'B' : 'A') + jwt.Substring(at + 1);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("Me", "Bearer", tampered).StatusCode);
        }

        [Fact]
        public void RoleFilterNeedsAllowedRoleInTokenCodeHeader()
        {
            // admin-token passes the ADMIN check and user-token does not. The same admin token
            // sent as Bearer is refused, so the role filter is expected to read only the TokenCode
            // header.
            Assert.Equal("\"admin\"", Answer(Get("Admin", "TokenCode", "admin-token")));
            Assert.Equal(HttpStatusCode.Unauthorized, Get("Admin", "TokenCode", "user-token").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("Admin", "Bearer", "admin-token").StatusCode);
        }

        [Fact]
        public void AccessTimesAreSentToTheAcs()
        {
            // Each sync (every 2 s) carries the time of the request before it, also when the
            // credential was cached before that.
            Func<string, string[]> sent = log => Regex.Matches(log, "SetCredentialAccessTime user-token (.*)").Cast<Match>().Select(o => o.Groups[1].Value).ToArray();
            // Two rounds. Each sleeps just over 2 s so that a sync passes, makes a request, then
            // waits for a new SetCredentialAccessTime line for user-token.
            for (int n = 0; n < 2; n++)
            {
                Thread.Sleep(2100);
                int before = sent(ExampleServer.ReadLog("acs.log")).Length;
                Answer(Get("Me", "TokenCode", "user-token"));
                WaitForLog("acs.log", log => sent(log).Length > before);
            }
            string[] times = sent(ExampleServer.ReadLog("acs.log"));
            // The last two synced times must differ, so the second sync carried the newer
            // request's time, not the time the credential was cached with.
            Assert.NotEqual(times[times.Length - 2], times[times.Length - 1]);
        }

        [Fact]
        public void MemoryIsWrittenToTheSessionLog()
        {
            // Polls LogSession.log for a line of this shape, since it is written in the background
            // rather than during a request.
            WaitForLog("LogSession.log", log => Regex.IsMatch(log, @"EXAMPLE____1\.0\.0____[0-9.]+________[0-9.,]*____DEMO"));
        }
    }
}
