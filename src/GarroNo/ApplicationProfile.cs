/*
 * Reads an API key from an embedded JSON resource and hands it out only for the built-in service
 * address. A missing resource yields an empty key, while a resource with a blank key or a key
 * containing line breaks is a configuration read error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace GarroNo
{
    internal static class ApplicationProfile
    {
        internal static string GetDefaultKey(string serviceUrl)
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ApplicationProfile.json"))
            {
                if (stream == null)
                {
                    return "";
                }
                Profile profile;
                using (var reader = new StreamReader(stream))
                {
                    profile = new JavaScriptSerializer().Deserialize<Profile>(reader.ReadToEnd());
                }
                if (profile == null || string.IsNullOrWhiteSpace(profile.ApiKey) ||
                    profile.ApiKey.Contains("\r") || profile.ApiKey.Contains("\n"))
                {
                    throw LauncherException.Localized("error.configRead");
                }
                // All three addresses are first normalized by Endpoint.Verify, so trailing slashes
                // or an /api suffix do not matter. The key is returned only when all three resolve
                // to the same verify endpoint.
                if (Endpoint.Verify(serviceUrl) != Endpoint.Verify(profile.ServiceUrl) ||
                    Endpoint.Verify(profile.ServiceUrl) != Endpoint.Verify(ServerTrust.ServiceUrl))
                {
                    return "";
                }
                return profile.ApiKey;
            }
        }

        private sealed class Profile
        {
            public string ServiceUrl { get; set; }
            public string ApiKey { get; set; }
        }
    }
}
