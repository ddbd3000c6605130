/*
 * Creates the per-user storage folder and runs a one-time import of older configuration into it.
 * PrepareConfiguration returns at once if a marker file exists. Otherwise it takes a named mutex,
 * copies language and device-id text first from the legacy folder and then from a data folder
 * beside the executable, rebuilds settings.json from the legacy copy, and writes the marker last.
 * Every copy goes through ReadBounded and WriteNew, so existing targets are never overwritten, and
 * any failure that is not a LauncherException becomes the storage error.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace GarroNo
{
    public static class AppStorage
    {
        /// <summary>
        /// An empty or relative LocalApplicationData path is refused with the init error, so
        /// storage never ends up relative to the working directory.
        /// </summary>
        public static string Root
        {
            get
            {
                string profile = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(profile) || !Path.IsPathRooted(profile))
                {
                    throw LauncherException.Localized("status.initFailed");
                }
                return Path.Combine(profile, "BRAVINOR");
            }
        }

        public static string PrepareConfiguration()
        {
            return PrepareConfiguration(Path.Combine(Root, "ConfigMiao1"),
                Path.Combine(Root, "ConfigNewServer"));
        }

        public static string PrepareConfiguration(string destination, string legacyDirectory)
        {
            if (!Path.IsPathRooted(destination) || !Path.IsPathRooted(legacyDirectory))
            {
                throw new ArgumentException("Absolute paths are required.");
            }
            string marker = Path.Combine(destination, ".legacy-import-v1");
            try
            {
                Directory.CreateDirectory(destination);
                if (File.Exists(marker))
                {
                    return destination;
                }

                // The Local mutex serializes the import across processes in the same session. If
                // it is not obtained within ten seconds, the IOException below becomes the storage
                // error.
                using (var gate = new Mutex(false, "Local\\BRAVINOR.Miao1.ConfigurationMigration.v1"))
                {
                    bool owned = false;
                    try
                    {
                        try
                        {
                            owned = gate.WaitOne(10000);
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex still gives ownership to this thread. Work left
                            // half done by another process is tolerated because every copy skips
                            // targets that already exist.
                            owned = true;
                        }
                        if (!owned)
                        {
                            throw new IOException("Configuration is busy.");
                        }
                        // This is checked again under the lock because another process may have
                        // finished the import while this one waited.
                        if (File.Exists(marker))
                        {
                            return destination;
                        }

                        // Legacy files are copied before the portable data folder, so if both hold
                        // language.json the legacy one wins and the later call skips it. The
                        // limits are 16 KiB for the language file and 4096 bytes for the device
                        // ID.
                        ImportText(destination, legacyDirectory, "language.json", 16 * 1024);
                        ImportText(destination, legacyDirectory, "device-id.txt", 4096);
                        ImportSettings(destination, legacyDirectory);
                        string portableRoot = Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory, "data");
                        ImportText(destination, portableRoot, "language.json", 16 * 1024);
                        ImportText(destination, portableRoot, "device-id.txt", 4096);
                        // The marker is written last, so a failure in any earlier step makes the
                        // next start retry the whole import.
                        WriteNew(marker, "1\n");
                    }
                    finally
                    {
                        if (owned)
                        {
                            gate.ReleaseMutex();
                        }
                    }
                }
                return destination;
            }
            catch (LauncherException)
            {
                throw;
            }
            catch
            {
                throw LauncherException.Localized("status.storageFailed");
            }
        }

        /// <summary>
        /// The byte length is checked before decoding, so a 20 KiB language.json against a 16 KiB
        /// limit throws without being read. Text is decoded as UTF-8 unless a byte-order mark says
        /// otherwise.
        /// </summary>
        private static string ReadBounded(string path, long limit)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read))
            {
                if (stream.Length > limit)
                {
                    throw new IOException("Configuration exceeds its size limit.");
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static void ImportSettings(string destination, string legacy)
        {
            string target = Path.Combine(destination, "settings.json");
            string source = Path.Combine(legacy, "settings.json");
            // This runs only when the destination has no settings.json and the legacy folder has
            // one, so current settings are never replaced.
            if (File.Exists(target) || !File.Exists(source))
            {
                return;
            }
            string json = ReadBounded(source, 1024 * 1024);
            Settings settings;
            // Unparseable or mistyped JSON skips the settings import without failing it, unlike a
            // file over 1 MiB, which throws from ReadBounded and aborts the whole import.
            try
            {
                settings = new JavaScriptSerializer().Deserialize<Settings>(json);
            }
            catch (ArgumentException)
            {
                return;
            }
            catch (InvalidOperationException)
            {
                return;
            }
            catch (FormatException)
            {
                return;
            }
            catch (MissingMethodException)
            {
                return;
            }
            catch (InvalidCastException)
            {
                return;
            }
            catch (OverflowException)
            {
                return;
            }
            if (settings == null)
            {
                return;
            }
            try
            {
                // The decrypted value is discarded. The call only tests whether this user can
                // still decrypt the key, and a key that cannot be decrypted is saved as empty.
                SettingsStore.Unprotect(settings.ApiKeyProtected);
            }
            catch (LauncherException)
            {
                settings.ApiKeyProtected = "";
            }
            // A card secret is kept only when RememberCard is set and the secret decrypts.
            // Otherwise the flag and the secret are reset together.
            if (!settings.RememberCard)
            {
                settings.CardProtected = "";
            }
            else
            {
                try
                {
                    SettingsStore.Unprotect(settings.CardProtected);
                }
                catch (LauncherException)
                {
                    settings.RememberCard = false;
                    settings.CardProtected = "";
                }
            }
            WriteNew(target, new JavaScriptSerializer().Serialize(settings));
        }

        private static void ImportText(string destination, string legacy, string name,
            long limit)
        {
            string target = Path.Combine(destination, name);
            string source = Path.Combine(legacy, name);
            if (!File.Exists(target) && File.Exists(source))
            {
                WriteNew(target, ReadBounded(source, limit));
            }
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark to a uniquely named temporary file and flushes it
        /// through to disk. It then moves the file into place only if path still does not exist;
        /// otherwise the finally block deletes the temporary file.
        /// </summary>
        private static void WriteNew(string path, string contents)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(contents);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (!File.Exists(path))
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
