/*
 * Talks to a card-authorization server over HTTPS and runs diagnostic collection in the
 * background. VerifyAsync checks its inputs and posts a JSON request. SendAsync turns each
 * response into a parsed envelope, or into a LauncherException when the status, the body or the
 * envelope "code" is unacceptable. ParseAuthorization then checks the "data" object of a verify
 * reply. DiagnosticsCoordinator keeps at most one collection task at a time behind a lock, and
 * Capture maps every outcome, success or failure, to a DiagnosticResult code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GarroNo
{
    /// <summary>
    /// Owns one HttpClient for its whole lifetime. Dispose releases it, together with the handler
    /// built in the constructor.
    /// </summary>
    public sealed class ApiClient : IDisposable
    {
        private readonly HttpClient client;
        public ApiClient() : this(TimeSpan.FromSeconds(15)) { }
        public ApiClient(TimeSpan timeout)
        {
            // Redirects are not followed, so a 3xx response reaches SendAsync, where it is
            // rejected. With cookies off, no cookie state carries over between requests.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            handler.SslProtocols = SslProtocols.Tls12;
            // Each certificate decision goes to ServerTrust.Validate with the request URI and the
            // current UTC time, and its result replaces the default validation outcome.
            handler.ServerCertificateCustomValidationCallback = delegate(HttpRequestMessage request, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
            {
                return ServerTrust.Validate(request.RequestUri, certificate, chain, errors, DateTime.UtcNow);
            };
            // SendAsync buffers the whole body (ResponseContentRead), so a body larger than 65536
            // bytes makes the send fail. This limit matches the serializer's MaxJsonLength.
            client = new HttpClient(handler) { Timeout = timeout, MaxResponseContentBufferSize = 65536 };
        }

        /// <summary>
        /// The address is resolved before any key or card check, so address errors surface first.
        /// The device value is sent unchanged and must come back exactly equal in
        /// ParseAuthorization.
        /// </summary>
        public async Task<AuthorizationInfo> VerifyAsync(string address, string apiKey, string card, string device, CancellationToken token)
        {
            Uri uri = Endpoint.Verify(address);
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw LauncherException.Localized("error.apiMissing");
            }
            // This check runs on the untrimmed key, so a key with a trailing newline is rejected
            // here even though Trim below would have removed it.
            if (apiKey.IndexOf('\r') >= 0 || apiKey.IndexOf('\n') >= 0)
            {
                throw LauncherException.Localized("error.apiNewline");
            }
            if (string.IsNullOrWhiteSpace(card))
            {
                throw LauncherException.Localized("error.cardMissing");
            }
            // The length is checked after trimming, matching the value that is sent.
            if (card.Trim().Length > 512)
            {
                throw LauncherException.Localized("error.cardLength");
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri))
            {
                request.Headers.Add("X-API-Key", apiKey.Trim());
                // For card " ABC " and device "dev1", the body is
                // {"card_number":"ABC","device_id":"dev1"}.
                request.Content = new StringContent(new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "card_number", card.Trim() }, { "device_id", device } }), Encoding.UTF8, "application/json");
                Dictionary<string, object> payload = await SendAsync(request, token);
                // The time is taken after the response arrives, so expiry is judged against the
                // moment of receipt.
                return ParseAuthorization(payload, device, DateTimeOffset.UtcNow);
            }
        }

        /// <summary>
        /// Succeeds only if the envelope code is 0 (checked in SendAsync) and data.status is
        /// exactly the string "ok".
        /// </summary>
        public async Task CheckHealthAsync(string address, CancellationToken token)
        {
            Uri uri = Endpoint.Health(address);
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                Dictionary<string, object> payload = await SendAsync(request, token);
                object data;
                Dictionary<string, object> map = payload.TryGetValue("data", out data) ? data as Dictionary<string, object> : null;
                if (map == null || Text(map, "status") != "ok")
                {
                    throw LauncherException.Localized("error.health");
                }
            }
        }

        private async Task<Dictionary<string, object>> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            try
            {
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token))
                {
                    int status = (int)response.StatusCode;
                    // Because auto-redirect is off, a 3xx shows up here and is refused before its
                    // body is read.
                    if (status >= 300 && status < 400)
                    {
                        throw LauncherException.Localized("error.redirect");
                    }
                    // The body is read even for non-success statuses, so the server's message can
                    // be shown to the user.
                    string body = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> payload;
                    try
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        serializer.MaxJsonLength = 65536;
                        // A JSON array or scalar casts to null and is then reported as a missing
                        // code below.
                        payload = serializer.DeserializeObject(body) as Dictionary<string, object>;
                    }
                    catch
                    {
                        // Any parse failure, including a body over MaxJsonLength, becomes a
                        // response-body error that carries the HTTP status.
                        throw LauncherException.Localized("error.responseBody", status).WithResponse(status);
                    }
                    object code;
                    // JavaScriptSerializer yields int only for integral numbers that fit, so a
                    // code of "0" or 0.0 fails here.
                    if (payload == null || !payload.TryGetValue("code", out code) || !(code is int))
                    {
                        throw LauncherException.Localized("error.responseCode").WithResponse(status);
                    }
                    // Both conditions must hold. HTTP 200 with code 1001 fails with the server's
                    // message, and so does HTTP 500 with code 0.
                    if (!response.IsSuccessStatusCode || (int)code != 0)
                    {
                        string message = Text(payload, "message");
                        throw LauncherException.FromServer(message, status).WithResponse(status, (int)code);
                    }
                    return payload;
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation requested by the caller propagates unchanged. Any other
                // TaskCanceledException from HttpClient is reported as a timeout.
                if (token.IsCancellationRequested) throw;
                throw LauncherException.Localized("error.timeout");
            }
            catch (HttpRequestException)
            {
                // LauncherExceptions thrown inside the try pass through, since only these two
                // exception types are caught here.
                throw LauncherException.Localized("error.network");
            }
        }

        /// <summary>
        /// The current time is a parameter, so the expiry decision depends only on the arguments.
        /// </summary>
        public static AuthorizationInfo ParseAuthorization(Dictionary<string, object> payload, string device, DateTimeOffset now)
        {
            object data;
            Dictionary<string, object> map = payload.TryGetValue("data", out data) ? data as Dictionary<string, object> : null;
            object status;
            // Status must be the integer 1. The string "1" or the value true is rejected.
            if (map == null || !map.TryGetValue("status", out status) || !(status is int) || (int)status != 1)
            {
                throw LauncherException.Localized("error.authStatus");
            }
            // Ordinal string comparison. A null device never matches, because Text returns "" for
            // a missing or null field.
            if (Text(map, "device_id") != device)
            {
                throw LauncherException.Localized("error.deviceMismatch");
            }
            if (Text(map, "card_type") != "time")
            {
                throw LauncherException.Localized("error.cardType");
            }
            DateTimeOffset? expires = null;
            string expire = Text(map, "expire_time");
            if (!string.IsNullOrWhiteSpace(expire))
            {
                // "2030-01-31 12:00:00", which has no zone, is taken as UTC.
                // "2030-01-31T12:00:00+08:00" is adjusted to 04:00 UTC.
                string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" };
                DateTimeOffset expiryValue;
                if (!DateTimeOffset.TryParseExact(expire, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiryValue)) throw LauncherException.Localized("error.expiryFormat");
                // An expiry equal to now already counts as expired.
                if (expiryValue <= now)
                {
                    throw LauncherException.Localized("error.expired");
                }
                expires = expiryValue;
            }
            else
            {
                object duration;
                // Without expire_time, the reply is accepted only if duration is numerically 0, as
                // int, decimal or double. Then ExpiresUtc stays null. A missing duration or a
                // duration of 30 fails.
                if (!map.TryGetValue("duration", out duration) || (!(duration is int) && !(duration is decimal) && !(duration is double)) || Convert.ToDouble(duration, CultureInfo.InvariantCulture) != 0)
                {
                    throw LauncherException.Localized("error.expiryMissing");
                }
            }
            object repeat;
            // True only for boolean true or the integer 1. The string "1" or the number 2 gives
            // false.
            bool canRepeat = map.TryGetValue("allow_reverify", out repeat) && (Equals(repeat, true) || Equals(repeat, 1));
            // The message comes from the top-level payload, not from data.
            return new AuthorizationInfo { ExpiresUtc = expires, DeviceId = device, CanRepeat = canRepeat, Message = Text(payload, "message") };
        }

        /// <summary>
        /// Returns "" for a missing or null entry. Other values are converted with the invariant
        /// culture, so 1.5 becomes "1.5" and true becomes "True".
        /// </summary>
        public static string Text(Dictionary<string, object> map, string name)
        {
            object value;
            if (!map.TryGetValue(name, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public void Dispose() { client.Dispose(); }
    }

    /// <summary>
    /// Immutable. A null path or error code is stored as "", so readers never see null.
    /// </summary>
    internal sealed class DiagnosticResult
    {
        public bool Success { get; private set; }
        public string ArchivePath { get; private set; }
        public string ErrorCode { get; private set; }
        internal DiagnosticResult(bool success, string archivePath, string errorCode)
        {
            Success = success;
            ArchivePath = archivePath ?? "";
            ErrorCode = errorCode ?? "";
        }
    }

    internal sealed class DiagnosticsCoordinator : IDiagnosticsService
    {
        /// <summary>
        /// The shared instance writes to the default output folder, uses the real collector and
        /// reads UTC time.
        /// </summary>
        internal static readonly DiagnosticsCoordinator Shared = new DiagnosticsCoordinator(DefaultOutput(), CollectSnapshot, delegate() { return DateTime.UtcNow; });
        private readonly Func<string, string> collect;
        private readonly Func<DateTime> now;
        private readonly object gate = new object();
        private Task<DiagnosticResult> current;
        private string lastArchive = "";
        public string OutputDirectory { get; private set; }
        /// <summary>
        /// Both IsCollecting and CurrentTask report only an unfinished task. A completed task reads
        /// as false or null.
        /// </summary>
        public bool IsCollecting { get { lock (gate) return current != null && !current.IsCompleted; } }
        public Task<DiagnosticResult> CurrentTask { get { lock (gate) return current != null && !current.IsCompleted ? current : null; } }
        public string LastArchive { get { lock (gate) return lastArchive; } }

        /// <summary>
        /// The capture function and the clock are supplied by the caller. A null output becomes "",
        /// which makes Capture return storage_unavailable.
        /// </summary>
        internal DiagnosticsCoordinator(string output, Func<string, string> capture, Func<DateTime> clock)
        {
            OutputDirectory = output ?? "";
            collect = capture;
            now = clock;
        }

        private static string DefaultOutput()
        {
            // Any failure resolving AppStorage.Root yields "", which later gives
            // storage_unavailable.
            try { return System.IO.Path.Combine(AppStorage.Root, "Diagnostics"); } catch { return ""; }
        }

        private static string CollectSnapshot(string output)
        {
            // The collector is disposed once Run has returned the archive path.
            using (MODiagnostics.Collector collector = new MODiagnostics.Collector(output, null))
            {
                return collector.Run();
            }
        }

        /// <summary>
        /// Callers that arrive while a run is unfinished all get the same task. A new run starts
        /// only after the previous one completes, and the lock keeps two callers from both starting
        /// one.
        /// </summary>
        public Task<DiagnosticResult> CollectAsync()
        {
            lock (gate)
            {
                if (current == null || current.IsCompleted) current = Task.Run(delegate() { return Capture(); });
                return current;
            }
        }

        /// <summary>
        /// Prepare runs first with the current time, then collection, then ValidateArchive, then
        /// Finalize with a fresh time. The outer catch returns a result for every exception, so the
        /// task always ends with a DiagnosticResult.
        /// </summary>
        private DiagnosticResult Capture()
        {
            try
            {
                if (collect == null || now == null || string.IsNullOrEmpty(OutputDirectory)) return new DiagnosticResult(false, null, "storage_unavailable");
                DiagnosticRetention.Prepare(OutputDirectory, now());
                string archive = collect(OutputDirectory);
                if (!DiagnosticRetention.ValidateArchive(OutputDirectory, archive)) return new DiagnosticResult(false, null, "report_invalid");
                if (!DiagnosticRetention.Finalize(OutputDirectory, archive, now())) return new DiagnosticResult(false, null, "storage_limit");
                // lastArchive changes only on success, under the same lock, so during a run
                // readers still see the previous successful archive.
                lock (gate) lastArchive = archive;
                return new DiagnosticResult(true, archive, "");
            }
            catch (DiagnosticStorageLimitException)
            {
                return new DiagnosticResult(false, null, "storage_limit");
            }
            catch (UnauthorizedAccessException)
            {
                return new DiagnosticResult(false, null, "access_denied");
            }
            catch (System.IO.IOException)
            {
                return new DiagnosticResult(false, null, "storage_error");
            }
            catch
            {
                return new DiagnosticResult(false, null, "collection_failed");
            }
        }
    }

    /// <summary>
    /// Derives from IOException, so general I/O handlers also catch it. Capture tells it apart and
    /// reports it as storage_limit.
    /// </summary>
    internal sealed class DiagnosticStorageLimitException : System.IO.IOException
    {
        public DiagnosticStorageLimitException() { }
    }
}
