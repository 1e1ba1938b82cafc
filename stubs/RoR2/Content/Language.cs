// Stand-in for RoR2's Language: token tables per language, the current language and formatting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static event Action onCurrentLanguageChanged;

        public readonly string name;
        public string selfName;
        public string iconPath;
        public bool stringsLoaded => true;

        public static Language english => FindOrCreate("en");
        public static Language currentLanguage { get; private set; } = english;
        public static string currentLanguageName => currentLanguage.name;
        public static IEnumerable<Language> GetAllLanguages() => languages.Values;

        private Language(string name)
        {
            this.name = name;
            selfName = name;
        }

        public static Language FindLanguageByName(string languageName) =>
            languageName != null && languages.TryGetValue(languageName, out var l) ? l : null;

        private static Language FindOrCreate(string languageName)
        {
            if (string.IsNullOrEmpty(languageName)) languageName = "en";
            if (!languages.TryGetValue(languageName, out var l)) languages[languageName] = l = new Language(languageName);
            return l;
        }

        public static void SetCurrentLanguage(string newCurrentLanguageName)
        {
            currentLanguage = FindOrCreate(newCurrentLanguageName);
            onCurrentLanguageChanged?.Invoke();
        }

        // For R2API's LanguageAPI: adds or replaces a token in one language.
        public static void AddToken(string language, string token, string text) => FindOrCreate(language).SetStringByToken(token, text);

        public void SetStringByToken(string token, string localizedString)
        {
            if (token != null) strings[token] = localizedString;
        }

        public bool TokenIsRegistered(string token) => token != null && strings.ContainsKey(token);

        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (strings.TryGetValue(token, out var s)) return s;
            if (this != english && english.strings.TryGetValue(token, out s)) return s;
            return token;
        }

        public string GetLocalizedFormattedStringByToken(string token, params object[] args) =>
            string.Format(CultureInfo.InvariantCulture, GetLocalizedStringByToken(token), args);

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetString(string token, string language) => FindOrCreate(language).GetLocalizedStringByToken(token);
        public static string GetStringFormatted(string token, params object[] args) => currentLanguage.GetLocalizedFormattedStringByToken(token, args);
        public static bool IsTokenInvalid(string token) => !currentLanguage.TokenIsRegistered(token) && !english.TokenIsRegistered(token);
        public static IEnumerable<string> GetTokens(string language) => FindOrCreate(language).strings.Keys.ToList();

        public override string ToString() => name;
    }
}
