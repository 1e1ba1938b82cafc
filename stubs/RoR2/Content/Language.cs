// Stand-in for RoR2's Language: token tables per language, the current language and formatting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RoR2
{
    /// <summary>
    /// Keeps one token table per language name, created on first lookup, with an empty or null name
    /// mapped to en; lookups fall back to the English table, then to the token itself.
    /// </summary>
    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public readonly string name;
        public string selfName;
        public string iconPath;

        public static Language english => FindOrCreate("en");
        public static Language currentLanguage { get; private set; } = english;

        private Language(string name)
        {
            this.name = name;
            selfName = name;
        }

        private static Language FindOrCreate(string languageName)
        {
            if (string.IsNullOrEmpty(languageName)) languageName = "en";
            if (!languages.TryGetValue(languageName, out var l)) languages[languageName] = l = new Language(languageName);
            return l;
        }

        // For R2API's LanguageAPI: adds or replaces a token in one language.
        public static void AddToken(string language, string token, string text) => FindOrCreate(language).SetStringByToken(token, text);

        public void SetStringByToken(string token, string localizedString)
        {
            if (token != null) strings[token] = localizedString;
        }

        public string GetLocalizedStringByToken(string token)
        {
            if (token == null) return "";
            if (strings.TryGetValue(token, out var s)) return s;
            if (this != english && english.strings.TryGetValue(token, out s)) return s;
            return token;
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetString(string token, string language) => FindOrCreate(language).GetLocalizedStringByToken(token);
        public static IEnumerable<string> GetTokens(string language) => FindOrCreate(language).strings.Keys.ToList();

        public override string ToString() => name;
    }
}
