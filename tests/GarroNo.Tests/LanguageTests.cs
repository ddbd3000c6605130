/*
 * Tests LocalLanguageService, which keeps its preference in language.json in the given folder. The
 * default preference is "auto", a chosen language is read back by a new instance, a file marked
 * Managed blocks changes, and an unreadable file counts as automatic. Also tests LanguageCodes
 * normalization and scans the source tree so that every resource key in use has text in each
 * supported language.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GarroNo.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void ChoiceIsKeptForTheNextStart()
        {
            using (var folder = new TestFolder())
            {
                var first = new LocalLanguageService(folder.Path);
                Assert.Equal("auto", first.Preference);
                int changes = 0;
                // LanguageChanged fires once for each successful selection.
                first.LanguageChanged += delegate { changes++; };
                first.SelectLanguage("ja-JP");
                Assert.Equal(1, changes);

                var next = new LocalLanguageService(folder.Path);
                Assert.Equal("ja-JP", next.Preference);
                Assert.Equal("ja-JP", next.CurrentLanguage);
                Assert.True(next.CanSelectLanguage);
                // An unsupported code is rejected with ArgumentException.
                Assert.Throws<ArgumentException>(() => next.SelectLanguage("fr-FR"));
            }
        }

        [Fact]
        public void ManagedFileRefusesChoice()
        {
            using (var folder = new TestFolder())
            {
                // Managed set to true locks the preference to the stored value.
                File.WriteAllText(folder["language.json"], "{\"Preference\":\"ko-KR\",\"Managed\":true}");
                var service = new LocalLanguageService(folder.Path);
                Assert.Equal("ko-KR", service.CurrentLanguage);
                Assert.False(service.CanSelectLanguage);
                Assert.Throws<InvalidOperationException>(() => service.SelectLanguage("en-US"));
                // The refused change leaves the file's stored choice in place.
                Assert.Contains("ko-KR", File.ReadAllText(folder["language.json"]));
            }
        }

        [Fact]
        public void UnreadableFileMeansAutomatic()
        {
            using (var folder = new TestFolder())
            {
                File.WriteAllText(folder["language.json"], "{not json");
                var service = new LocalLanguageService(folder.Path);
                Assert.Equal("auto", service.Preference);
                Assert.True(service.CanSelectLanguage);
                // Even with the automatic preference, the current language is always one of the
                // supported codes.
                Assert.Contains(service.CurrentLanguage, LanguageCodes.Supported);
            }
        }

        /// <summary>
        /// Chinese script, region or bare forms map to zh-CN, and bare ja maps to ja-JP. Another
        /// English region maps to en-US. Unsupported, empty and null inputs give null.
        /// </summary>
        [Theory]
        [InlineData("zh-Hans-CN", "zh-CN")]
        [InlineData("zh", "zh-CN")]
        [InlineData("ja", "ja-JP")]
        [InlineData("ko-KR", "ko-KR")]
        [InlineData("en-GB", "en-US")]
        [InlineData("fr-FR", null)]
        [InlineData("", null)]
        [InlineData(null, null)]
        public void NormalizeMapsCultureToSupportedCode(string culture, string expected)
        {
            Assert.Equal(expected, LanguageCodes.Normalize(culture));
        }

        [Fact]
        public void EveryKeyInUseHasTextInEachLanguage()
        {
            // Walks up from the test output folder until a folder holding src/GarroNo is found.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "src", "GarroNo"))) root = Path.GetDirectoryName(root);
            string src = Path.Combine(root, "src");
            // A key is a quoted string in a C# source whose prefix is one of the listed groups, or
            // an L.group.name binding in MainWindow.xaml. Group 1 of each match is the key itself.
            var used = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"((?:status|error|server|runtime|ui|connection|diagnostics)\\.[A-Za-z]+)\"").Cast<Match>())
                .Concat(Regex.Matches(File.ReadAllText(Path.Combine(src, "GarroNo", "MainWindow.xaml")), "L\\.([a-z]+\\.[A-Za-z]+)").Cast<Match>())
                .Select(match => match.Groups[1].Value).Distinct().ToList();
            // The lower bound makes the test fail if the patterns silently stop matching.
            Assert.True(used.Count > 93);
            foreach (string key in used)
            {
                Assert.Contains(key, LanguageCatalog.Keys);
                var texts = LanguageCodes.Supported.Select(language => LanguageCatalog.Get(language, key)).ToList();
                Assert.All(texts, text => Assert.False(string.IsNullOrWhiteSpace(text), key));
                // An unsupported language gets the same text as the second entry of Supported.
                Assert.Equal(texts[1], LanguageCatalog.Get("fr-FR", key));
            }
            // An unknown key comes back as the key itself. status.hours shows three numbers as
            // two-digit fields.
            Assert.Equal("missing.key", LanguageCatalog.Get("en-US", "missing.key"));
            Assert.Equal("00:05:09", LanguageCatalog.Format("ja-JP", "status.hours", 0, 5, 9));
        }
    }
}
