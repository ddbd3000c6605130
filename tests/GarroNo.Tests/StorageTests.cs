/*
 * Tests AppStorage.PrepareConfiguration: it imports settings from a legacy folder once and drops a
 * protected value that cannot be read. Also checks that a startup log written under the fixture's
 * mockMO folder appears in the Collector's archive under launcher-logs.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace GarroNo.Tests
{
    public class StorageTests
    {
        [Fact]
        public void LegacySettingsAreImportedOnce()
        {
            using (var folder = new TestFolder())
            {
                string legacy = folder["legacy"], destination = folder["config"];
                Directory.CreateDirectory(legacy);
                // CardProtected holds text that Unprotect cannot read, which the import must drop.
                new SettingsStore(legacy).Save(new Settings { ServiceUrl = "https://licence.test", ApiKeyProtected = SettingsStore.Protect("key-1"), RememberCard = true, CardProtected = "unreadable" });

                // The call returns the destination folder.
                Assert.Equal(destination, AppStorage.PrepareConfiguration(destination, legacy));
                Settings imported = new SettingsStore(destination).Load();
                Assert.Equal("https://licence.test", imported.ServiceUrl);
                Assert.Equal("key-1", SettingsStore.Unprotect(imported.ApiKeyProtected));
                // A protected value that can't be read is dropped.
                Assert.False(imported.RememberCard);
                Assert.Equal("", imported.CardProtected);

                // After the imported file is deleted, preparing again brings nothing back, so the
                // import does not repeat.
                File.Delete(Path.Combine(destination, "settings.json"));
                AppStorage.PrepareConfiguration(destination, legacy);
                Assert.False(File.Exists(Path.Combine(destination, "settings.json")));
            }
        }

        [Fact]
        public void StartupLogAppearsInDiagnosticsReport()
        {
            // The Collector reads <LocalApplicationData>\MO\StartupDiagnostics; its fixture mode
            // reads <fixture>\mockMO in place of <LocalApplicationData>\MO.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Assert.Equal(Path.Combine(local, "MO", "StartupDiagnostics"), StartupLog.Folder);
            using (var fixture = new TestFolder())
            using (var output = new TestFolder())
            using (var collector = new MODiagnostics.Collector(output.Path, fixture.Path))
            {
                // Writes the log where the Collector's fixture mode reads startup logs.
                StartupLog log = StartupLog.Begin(Path.Combine(fixture.Path, "mockMO", "StartupDiagnostics"), () => DateTimeOffset.UtcNow);
                log.Record("ready");
                using (ZipArchive archive = ZipFile.OpenRead(collector.Run()))
                {
                    // Slashes are normalized because entry names may use backslashes.
                    Assert.Contains(archive.Entries, entry => entry.FullName.Replace('\\', '/') == "launcher-logs/startup-" + log.AttemptId + ".jsonl");
                }
            }
        }
    }
}
