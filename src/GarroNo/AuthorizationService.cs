/*
 * Holds the shared pieces behind authorization: a localizable exception, JSON settings persistence
 * with per-user encryption of secrets, a hashed device identifier, address normalization, and
 * certificate checking for one direct-origin address. Load migrates a saved direct-origin address
 * to ServiceUrl and saves it straight back. Endpoint.Verify is the gate every address passes
 * through, and the migration, the profile key lookup and the settings import all compare the
 * addresses it produces.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace GarroNo
{
    /// <summary>
    /// Carries a resource key and its arguments so Translate can render the message in any
    /// language. The base Message is always rendered in zh-CN.
    /// </summary>
    public sealed class LauncherException : Exception
    {
        public string ResourceKey { get; private set; }
        public object[] Arguments { get; private set; }
        public int? HttpStatus { get; private set; }
        public int? ServerCode { get; private set; }

        /// <summary>
        /// Sets the HTTP status and optional server code and returns the same instance, so it can
        /// be chained onto Localized or FromServer inside a throw.
        /// </summary>
        public LauncherException WithResponse(int status, int? code = null)
        {
            HttpStatus = status;
            ServerCode = code;
            return this;
        }

        private LauncherException(string key, object[] arguments)
            : base(LanguageCatalog.Format("zh-CN", key, arguments))
        {
            ResourceKey = key;
            Arguments = arguments;
        }

        public static LauncherException Localized(string key, params object[] arguments)
        {
            return new LauncherException(key, arguments);
        }

        public string Translate(string language)
        {
            return LanguageCatalog.Format(language, ResourceKey, Arguments);
        }

        /// <summary>
        /// Maps server text back to a resource key by comparing it with the zh-CN catalog text of
        /// each known server key. An empty message becomes error.http with the status, and
        /// unmatched text is wrapped in error.server.
        /// </summary>
        public static LauncherException FromServer(string message, int status)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return Localized("error.http", status);
            }
            if (message.Length > 240)
            {
                message = message.Substring(0, 240);
            }
            // Surrounding whitespace and trailing full-width full stops are removed only for
            // matching. error.server still receives the untrimmed message, cut to 240 characters.
            string text = message.Trim().TrimEnd('。');
            // One fixed expiry text maps to error.expired, which is not among the catalog keys
            // checked below.
            if (text == "此卡密已过期")
            {
                return Localized("error.expired");
            }
            string[] keys = {
                "server.invalid", "server.disabled", "server.repeat", "server.apiOff",
                "server.apiKey", "server.bound", "server.count", "server.system"
            };
            foreach (string key in keys)
            {
                if (text == LanguageCatalog.Get("zh-CN", key))
                {
                    return Localized(key);
                }
            }
            return Localized("error.server", message);
        }
    }

    /// <summary>
    /// The two Protected properties hold Base64 output of SettingsStore.Protect, not plain text.
    /// </summary>
    public sealed class Settings
    {
        public string ServiceUrl { get; set; }
        public string ApiKeyProtected { get; set; }
        public string CardProtected { get; set; }
        public bool RememberCard { get; set; }
    }

    public sealed class SettingsStore
    {
        private readonly string directory;
        private readonly string path;

        public SettingsStore(string directory)
        {
            this.directory = directory;
            path = System.IO.Path.Combine(directory, "settings.json");
        }

        /// <summary>
        /// A missing file gives default settings. Any failure, whether unparseable JSON, a null
        /// document or a failed save after migration, is reported as error.configRead.
        /// </summary>
        public Settings Load()
        {
            if (!System.IO.File.Exists(path))
            {
                return new Settings();
            }
            try
            {
                var serializer = new JavaScriptSerializer();
                Settings settings = serializer.Deserialize<Settings>(
                    System.IO.File.ReadAllText(path, Encoding.UTF8));
                if (settings == null)
                {
                    throw new FormatException();
                }
                if (ServerTrust.MigrateSavedAddress(settings))
                {
                    Save(settings);
                }
                return settings;
            }
            catch
            {
                throw LauncherException.Localized("error.configRead");
            }
        }

        public void Save(Settings value)
        {
            System.IO.Directory.CreateDirectory(directory);
            Write(path, new JavaScriptSerializer().Serialize(value));
        }

        /// <summary>
        /// Writes through a temporary file, so a reader never sees a half-written file.
        /// </summary>
        internal static void Write(string path, string contents)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                System.IO.File.WriteAllText(temp,
                    contents,
                    new UTF8Encoding(false));
                if (System.IO.File.Exists(path))
                {
                    // A null backup path means File.Replace keeps no backup copy of the old file.
                    System.IO.File.Replace(temp, path, null);
                }
                else
                {
                    System.IO.File.Move(temp, path);
                }
            }
            finally
            {
                // A temporary file is still present only when writing, replacing or moving it
                // failed, so it is removed here.
                if (System.IO.File.Exists(temp))
                {
                    System.IO.File.Delete(temp);
                }
            }
        }

        /// <summary>
        /// Protect and Unprotect must use the same entropy. Changing it makes every stored secret
        /// fail with error.decrypt.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarroNo.v1");

        /// <summary>
        /// Encrypts with DPAPI for the current Windows user, so only that user can decrypt the
        /// result. Empty input stays empty without being encrypted.
        /// </summary>
        public static string Protect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            return Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(value),
                    Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Bad Base64, a different user or different entropy all surface as error.decrypt, which
        /// ImportSettings relies on to drop secrets it cannot read.
        /// </summary>
        public static string Unprotect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(value), Entropy,
                    DataProtectionScope.CurrentUser));
            }
            catch
            {
                throw LauncherException.Localized("error.decrypt");
            }
        }
    }

    public static class DeviceIdentity
    {
        /// <summary>
        /// Uses the machine GUID from the 64-bit registry view, or else a random GUID kept in
        /// device-id.txt. The value is hashed with SHA-256 behind a fixed prefix and returned as
        /// LH- plus 64 uppercase hex digits, so the raw identifier does not appear in the result.
        /// </summary>
        public static string Get(string dataDirectory)
        {
            string machine = null;
            try
            {
                using (var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        machine = Convert.ToString(key.GetValue("MachineGuid"),
                            System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(machine))
            {
                System.IO.Directory.CreateDirectory(dataDirectory);
                string path = System.IO.Path.Combine(dataDirectory, "device-id.txt");
                if (!System.IO.File.Exists(path))
                {
                    System.IO.File.WriteAllText(path, Guid.NewGuid().ToString("N"),
                        Encoding.UTF8);
                }
                machine = System.IO.File.ReadAllText(path, Encoding.UTF8).Trim();
                // A generated ID has 32 hex digits, so a file edited down to fewer than 16
                // characters is refused.
                if (machine.Length < 16)
                {
                    throw LauncherException.Localized("error.deviceFile");
                }
            }

            using (SHA256 sha = SHA256.Create())
            {
                return "LH-" + BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes("GarroNo/v1/" + machine))).Replace("-", "");
            }
        }
    }

    public static class Endpoint
    {
        public static Uri Verify(string input)
        {
            Uri uri;
            if (!Uri.TryCreate((input ?? "").Trim(), UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                throw LauncherException.Localized("error.url");
            }
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) ||
                !string.IsNullOrEmpty(uri.Fragment))
            {
                throw LauncherException.Localized("error.urlParts");
            }
            if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            {
                throw LauncherException.Localized("error.https");
            }
            string absolute = uri.AbsolutePath.TrimEnd('/');
            if (!absolute.EndsWith("/api/verify", StringComparison.OrdinalIgnoreCase))
            {
                absolute += absolute.EndsWith("/api", StringComparison.OrdinalIgnoreCase)
                    ? "/verify" : "/api/verify";
            }
            return new UriBuilder(uri) { Path = absolute }.Uri;
        }

        /// <summary>
        /// Cuts the trailing verify from the normalized path and appends health. The cut always
        /// removes exactly that word, because Verify's path always ends with it, matched
        /// case-insensitively.
        /// </summary>
        public static Uri Health(string input)
        {
            var builder = new UriBuilder(Verify(input));
            builder.Path = builder.Path.Substring(0, builder.Path.Length - "verify".Length) + "health";
            return builder.Uri;
        }
    }

    public sealed class AuthorizationInfo
    {
        public DateTimeOffset? ExpiresUtc { get; set; }
        public string DeviceId { get; set; }
        public string Message { get; set; }
        public bool CanRepeat { get; set; }
        /// <summary>
        /// A missing expiry means the authorization is permanent.
        /// </summary>
        public bool IsPermanent { get { return !ExpiresUtc.HasValue; } }
    }

    public static class ServerTrust
    {
        public const string ServiceUrl = "https://service.example";
        public const string DirectOriginUrl = "https://203.0.113.10:8443";
        private const string PublicKeySha256 =
            "7A98C36405CEADF4F865E80DE089E8F824F05AFE266BAF2CB19499F96A5894A5";

        /// <summary>
        /// Returns true and replaces the saved address with ServiceUrl only when it normalizes to
        /// the same verify endpoint as DirectOriginUrl. Empty or invalid addresses are left
        /// untouched and report false.
        /// </summary>
        internal static bool MigrateSavedAddress(Settings settings)
        {
            if (settings == null || string.IsNullOrWhiteSpace(settings.ServiceUrl))
            {
                return false;
            }
            try
            {
                if (Endpoint.Verify(settings.ServiceUrl) != Endpoint.Verify(DirectOriginUrl))
                {
                    return false;
                }
            }
            catch (LauncherException) { return false; }
            settings.ServiceUrl = ServiceUrl;
            return true;
        }

        /// <summary>
        /// For any endpoint other than the direct origin's host and port, only a certificate with
        /// no policy errors passes. For the direct origin, the certificate must be valid at utcNow,
        /// use the expected key algorithm and match the stored public-key hash. A chain error is
        /// then tolerated only when each chain status is UntrustedRoot.
        /// </summary>
        internal static bool Validate(Uri uri, X509Certificate2 certificate,
            X509Chain chain, System.Net.Security.SslPolicyErrors errors, DateTime utcNow)
        {
            bool protectedEndpoint = uri != null && uri.Scheme == Uri.UriSchemeHttps &&
                uri.Host == "203.0.113.10" && uri.Port == 8443;
            if (!protectedEndpoint)
            {
                return errors == System.Net.Security.SslPolicyErrors.None;
            }
            // Any error bit besides chain errors, such as a name mismatch or an unavailable
            // certificate, rejects the direct origin.
            if (certificate == null || (errors & ~(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)) != 0)
            {
                return false;
            }
            // The NotAfter instant itself already counts as expired. utcNow is passed in so the
            // window is checked against a given time.
            if (utcNow < certificate.NotBefore.ToUniversalTime() ||
                utcNow >= certificate.NotAfter.ToUniversalTime())
            {
                return false;
            }
            if (certificate.PublicKey.Oid.Value != "1.2.840.113549.1.1.1")
            {
                return false;
            }
            string publicKey;
            using (SHA256 sha = SHA256.Create())
            {
                // The hash covers the raw key bytes from GetPublicKey and is compared as uppercase
                // hex without separators, the form BitConverter produces once dashes are removed.
                publicKey = BitConverter.ToString(sha.ComputeHash(
                    certificate.GetPublicKey())).Replace("-", "");
            }
            if (!string.Equals(publicKey, PublicKeySha256, StringComparison.Ordinal))
            {
                return false;
            }
            if ((errors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain == null)
                {
                    return false;
                }
                // Any other chain flag, for example revocation or an expired link, still fails
                // even though the key hash matched.
                foreach (var status in chain.ChainStatus)
                {
                    if ((status.Status &
                        ~X509ChainStatusFlags.UntrustedRoot) != 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
