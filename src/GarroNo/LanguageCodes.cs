using System;

namespace GarroNo
{
    public static class LanguageCodes
    {
        /// <summary>
        /// The order is also the order of each text in LanguageCatalog.
        /// </summary>
        public static readonly string[] Supported = { "zh-CN", "en-US", "ja-JP", "ko-KR" };
        private static readonly string[] NativeNames = { "简体中文", "English", "日本語", "한국어" };

        public static string NativeName(string code)
        {
            int index = Array.IndexOf(Supported, code);
            return index < 0 ? code : NativeNames[index];
        }

        /// <summary>
        /// Maps a culture name to the supported code of its language, e.g. zh-Hans-CN to zh-CN and
        /// en-GB to en-US; any other language, or null, gives null.
        /// </summary>
        public static string Normalize(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return null;
            }
            string language = code.Trim().Split('-', '_')[0];
            foreach (string supported in Supported)
            {
                if (supported.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase))
                {
                    return supported;
                }
            }
            return null;
        }
    }
}
