/*
 * Translates Czech UI text to English using a catalog keyed by the Czech text, loaded once from a
 * Resources JSON asset. The language choice is read from and saved to PlayerPrefs. Automatic picks
 * Czech from the UI culture, or from the system language when the culture name is empty. While
 * Czech is active, T returns its input without loading the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Strategy.Client
{
    public static class Localization
    {
        static readonly Dictionary<string, string> english = new(StringComparer.Ordinal);
        public static LanguageChoice Choice { get; private set; }
        public static bool IsCzech { get; private set; }
        public static int EntryCount { get { EnsureLoaded(); return english.Count; } }
        /// <summary>
        /// Only the part before the first '-' or '_' is compared, so "cs-CZ" and "cs_CZ" both match
        /// "cs".
        /// </summary>
        public static bool DetectCzech(string uiCulture, SystemLanguage systemLanguage) =>
            !string.IsNullOrEmpty(uiCulture) ? uiCulture.Split('-', '_')[0].Equals("cs", StringComparison.OrdinalIgnoreCase) : systemLanguage == SystemLanguage.Czech;
        public static void Initialize()
        {
            EnsureLoaded();
            int saved = PlayerPrefs.GetInt("Strategy.Language", (int)LanguageChoice.Automatic);
            // A saved value that is not a defined LanguageChoice falls back to Automatic.
            SetChoice(Enum.IsDefined(typeof(LanguageChoice), saved) ? (LanguageChoice)saved : LanguageChoice.Automatic, false);
        }
        public static void SetChoice(LanguageChoice choice, bool persist = true)
        {
            Choice = choice;
            // Automatic re-detects the language on every call.
            IsCzech = choice == LanguageChoice.Czech || (choice == LanguageChoice.Automatic && DetectCzech(CultureInfo.CurrentUICulture.Name, Application.systemLanguage));
            if (persist) { PlayerPrefs.SetInt("Strategy.Language", (int)choice); PlayerPrefs.Save(); }
        }

        static void EnsureLoaded()
        {
            // A non-empty table counts as loaded. A failed load leaves it empty, so the next call
            // tries again.
            if (english.Count > 0) return;
            var asset = Resources.Load<TextAsset>("Localization");
            if (asset == null) throw new InvalidOperationException("Localization catalog is missing.");
            var table = JsonUtility.FromJson<Table>(asset.text);
            foreach (var entry in table.entries)
            {
                // An empty side or a repeated Czech key fails the whole load and empties the table,
                // so one bad entry cannot shadow another and no part of the catalog stays loaded.
                if (string.IsNullOrEmpty(entry.cs) || string.IsNullOrEmpty(entry.en) || english.ContainsKey(entry.cs))
                {
                    english.Clear();
                    throw new InvalidOperationException("Invalid or duplicate localization entry: " + entry.cs);
                }
                english.Add(entry.cs, entry.en);
            }
        }
        public static string T(string text)
        {
            if (string.IsNullOrEmpty(text) || IsCzech) return text;
            EnsureLoaded();
            // Text missing from the catalog is returned unchanged.
            return english.TryGetValue(text, out string value) ? value : text;
        }
        [Serializable]
        sealed class Table { public Entry[] entries = Array.Empty<Entry>(); }
        [Serializable]
        sealed class Entry { public string cs = "", en = ""; }
    }
}
