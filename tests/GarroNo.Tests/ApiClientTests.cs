/*
 * Exercises ApiClient against a throwaway local HTTP server and against parsed payloads, pinning
 * the resource key that each server answer or authorization field becomes. Network tests start a
 * Listener with a fixed status and body, call the client, and assert either the parsed result or
 * the ResourceKey of the LauncherException it throws. Parsing tests call ParseAuthorization
 * directly with a fixed clock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace GarroNo.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// Answers every request on 127.0.0.1 with one status and body, and keeps the last request.
        /// </summary>
        private sealed class Listener : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly string Address;
            public string Key, Body;

            public Listener(int status, string body)
            {
                // Port 0 lets the operating system pick a free port, which is read back and
                // released so HttpListener can claim it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add(Address + "/");
                listener.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        // GetContext throws once Dispose closes the listener, and that ends this
                        // loop.
                        try { context = listener.GetContext(); } catch { return; }
                        // Each request overwrites Key and Body, so they hold only the last
                        // request.
                        Key = context.Request.Headers["X-API-Key"];
                        Body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        // The redirect points back at this server, so the error.redirect case
                        // passes only if the client refuses to follow it.
                        if (status == 302) context.Response.RedirectLocation = Address + "/elsewhere";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose() { listener.Close(); }
        }

        /// <summary>
        /// Uses a fresh client, asserts that the call throws LauncherException and returns its
        /// ResourceKey for comparison.
        /// </summary>
        private static async Task<string> ErrorKey(Func<ApiClient, Task> call)
        {
            using (var client = new ApiClient())
            {
                return (await Assert.ThrowsAsync<LauncherException>(() => call(client))).ResourceKey;
            }
        }

        [Fact]
        public async Task HealthCheck()
        {
            using (var healthy = new Listener(200, "{\"code\":0,\"data\":{\"status\":\"ok\"}}"))
            using (var unhealthy = new Listener(200, "{\"code\":0,\"data\":{\"status\":\"down\"}}"))
            using (var client = new ApiClient())
            {
                await client.CheckHealthAsync(healthy.Address, CancellationToken.None);
                Assert.Equal("error.health", await ErrorKey(c => c.CheckHealthAsync(unhealthy.Address, CancellationToken.None)));
            }
        }

        [Fact]
        public async Task VerificationIsParsed()
        {
            using (var server = new Listener(200, "{\"code\":0,\"message\":\"ok\",\"data\":{\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"expire_time\":\"2099-01-01 00:00:00\",\"allow_reverify\":true}}"))
            using (var client = new ApiClient())
            {
                // The key and card carry surrounding spaces; the asserts show they are trimmed
                // before sending, and an expiry without an offset is read as UTC.
                AuthorizationInfo info = await client.VerifyAsync(server.Address, " key-1 ", " CARD-1 ", "LH-1", CancellationToken.None);
                Assert.Equal(new DateTimeOffset(2099, 1, 1, 0, 0, 0, TimeSpan.Zero), info.ExpiresUtc);
                Assert.True(info.CanRepeat);
                Assert.Equal("key-1", server.Key);
                var sent = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(server.Body);
                Assert.Equal("CARD-1", sent["card_number"]);
                Assert.Equal("LH-1", sent["device_id"]);
            }
        }

        /// <summary>
        /// Code 1 with a known message maps to its key, even with a leading space and a trailing
        /// full stop as in the second row. An unknown code becomes error.server, and a non-200
        /// status wins even with code 0. A 302 is refused, non-JSON gives error.responseBody, and a
        /// code sent as the string "0" gives error.responseCode.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"code\":1,\"message\":\"此卡密已绑定其他设备\"}", "server.bound")]
        [InlineData(200, "{\"code\":1,\"message\":\" 此卡密已过期。\"}", "error.expired")]
        [InlineData(200, "{\"code\":7,\"message\":\"维护中\"}", "error.server")]
        [InlineData(500, "{\"code\":0}", "error.http")]
        [InlineData(302, "", "error.redirect")]
        [InlineData(200, "<html>", "error.responseBody")]
        [InlineData(200, "{\"code\":\"0\"}", "error.responseCode")]
        public async Task ServerAnswersBecomeLocalizedErrors(int status, string body, string expected)
        {
            using (var server = new Listener(status, body))
            {
                Assert.Equal(expected, await ErrorKey(c => c.VerifyAsync(server.Address, "key-1", "CARD-1", "LH-1", CancellationToken.None)));
            }
        }

        /// <summary>
        /// A fixed clock at 12:00 UTC on the last day of 2029, so expiry checks do not depend on
        /// the real time.
        /// </summary>
        private static readonly DateTimeOffset Now = new DateTimeOffset(2029, 12, 31, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// status must be 1, device_id must equal the expected id (a missing one counts as a
        /// mismatch), and card_type must be "time". An expire_time without an offset is UTC, and
        /// one with +08:00 is converted, so 08:00 there is 00:00 UTC. Fractional seconds are kept,
        /// an expiry equal to Now is already expired, and other date formats are rejected. A
        /// numeric duration of 0 means permanent, while a string "0" or a non-zero duration without
        /// expire_time counts as a missing expiry.
        /// </summary>
        [Theory]
        [InlineData("\"status\":2,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"duration\":0", "error.authStatus")]
        [InlineData("\"status\":1,\"device_id\":\"LH-2\",\"card_type\":\"time\",\"duration\":0", "error.deviceMismatch")]
        [InlineData("\"status\":1,\"card_type\":\"time\",\"duration\":0", "error.deviceMismatch")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"count\",\"duration\":0", "error.cardType")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"expire_time\":\"2030-01-01 00:00:00\"", "2030-01-01T00:00:00.0000000+00:00")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"expire_time\":\"2030-01-01T08:00:00+08:00\"", "2030-01-01T00:00:00.0000000+00:00")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"expire_time\":\"2030-01-01T00:00:00.5Z\"", "2030-01-01T00:00:00.5000000+00:00")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"expire_time\":\"2029-12-31 12:00:00\"", "error.expired")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"expire_time\":\"01/01/2030\"", "error.expiryFormat")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"duration\":0.0", "permanent")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"duration\":\"0\"", "error.expiryMissing")]
        [InlineData("\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"duration\":30", "error.expiryMissing")]
        public void AuthorizationRules(string data, string expected)
        {
            var payload = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{\"code\":0,\"data\":{" + data + "}}");
            try
            {
                AuthorizationInfo info = ApiClient.ParseAuthorization(payload, "LH-1", Now);
                // Successful rows compare as "permanent" or as the expiry in round-trip format, so
                // the expected column mixes results and error keys.
                Assert.Equal(expected, info.IsPermanent ? "permanent" : info.ExpiresUtc.Value.ToString("O"));
            }
            catch (LauncherException error)
            {
                Assert.Equal(expected, error.ResourceKey);
            }
        }

        /// <summary>
        /// Only the JSON literal true or the number 1 allows re-verification; the string "true" or
        /// any other number does not.
        /// </summary>
        [Theory]
        [InlineData("true", true)]
        [InlineData("1", true)]
        [InlineData("\"true\"", false)]
        [InlineData("2", false)]
        public void ReverificationOnlyAsTrueOrOne(string value, bool expected)
        {
            var payload = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject("{\"code\":0,\"data\":{\"status\":1,\"device_id\":\"LH-1\",\"card_type\":\"time\",\"duration\":0,\"allow_reverify\":" + value + "}}");
            Assert.Equal(expected, ApiClient.ParseAuthorization(payload, "LH-1", Now).CanRepeat);
        }
    }
}
