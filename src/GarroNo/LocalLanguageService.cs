/*
 * Stores and resolves the language choice. The constructor reads the saved preference and lock
 * flag once, and CurrentLanguage maps "auto" to a cached system language that
 * RefreshSystemLanguage re-reads. SelectLanguage persists a new choice before adopting it.
 * LanguageChanged is raised on the calling thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace GarroNo
{
    /// <summary>
    /// Keeps the language choice in language.json in the configuration folder: a Preference of
    /// "auto" or a supported code, and Managed, which locks it.
    /// </summary>
    public sealed class LocalLanguageService : ILanguageService
    {
        private const string Automatic = "auto";
        private readonly string path;
        private readonly bool managed;
        /// <summary>
        /// The normalized system UI language, used only while Preference is "auto"; only
        /// RefreshSystemLanguage updates it after construction.
        /// </summary>
        private string systemLanguage;

        public event EventHandler LanguageChanged;
        public string Preference { get; private set; }
        public bool CanSelectLanguage { get { return !managed; } }
        public bool SupportsAutomaticSelection { get { return true; } }

        public string CurrentLanguage
        {
            get { return Preference == Automatic ? systemLanguage : Preference; }
        }

        public LocalLanguageService(string configurationDirectory)
        {
            path = Path.Combine(configurationDirectory, "language.json");
            Preference = Automatic;
            systemLanguage = SystemLanguage();
            try
            {
                LanguageFile file = new JavaScriptSerializer().Deserialize<LanguageFile>(
                    File.ReadAllText(path, Encoding.UTF8));
                if (file != null)
                {
                    managed = file.Managed;
                    // An "auto" or unknown code in the file is not in Supported, so the default
                    // "auto" stays, while Managed is still honoured; a managed file with an
                    // unknown code therefore locks the language to the system's.
                    if (Array.IndexOf(LanguageCodes.Supported, file.Preference) >= 0)
                    {
                        Preference = file.Preference;
                    }
                }
            }
            catch
            {
                // A missing or unreadable file means "auto", not managed.
            }
        }

        public void SelectLanguage(string preference)
        {
            if (managed)
            {
                throw new InvalidOperationException("The language is managed.");
            }
            if (preference != Automatic && Array.IndexOf(LanguageCodes.Supported, preference) < 0)
            {
                throw new ArgumentException("Unsupported language.", "preference");
            }
            // The file is written before Preference changes, so a failed write throws with the old
            // choice kept and no event raised. Managed is always written as false, because this
            // point is reached only when unmanaged.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            SettingsStore.Write(path, new JavaScriptSerializer().Serialize(
                new LanguageFile { Preference = preference, Managed = false }));
            Preference = preference;
            // Raised even when the preference is unchanged, for example when "auto" is selected
            // twice.
            OnLanguageChanged();
        }

        /// <summary>
        /// Reads the system's UI language again; under "auto" a change is announced.
        /// </summary>
        public void RefreshSystemLanguage()
        {
            string before = CurrentLanguage;
            CultureInfo.CurrentUICulture.ClearCachedData();
            systemLanguage = SystemLanguage();
            // A fixed Preference makes CurrentLanguage ignore the system language, so only an
            // "auto" preference can raise the event here.
            if (CurrentLanguage != before)
            {
                OnLanguageChanged();
            }
        }

        private static string SystemLanguage()
        {
            // A UI culture that Normalize does not map, so that it returns null, falls back to
            // en-US.
            return LanguageCodes.Normalize(CultureInfo.CurrentUICulture.Name) ?? "en-US";
        }

        private void OnLanguageChanged()
        {
            // Copying the delegate first means a handler removed on another thread cannot leave
            // null between the check and the call.
            EventHandler changed = LanguageChanged;
            if (changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }

        private sealed class LanguageFile
        {
            public string Preference { get; set; }
            public bool Managed { get; set; }
        }
    }
}
