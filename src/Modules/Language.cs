// The mod's texts: tokens added through R2API's LanguageAPI (default, "en", "ko"), and the achievement token names.
using R2API;

namespace EvriNia.Modules
{
    public static class Language
    {
        public static void Init()
        {
        }

        public static void Add(string token, string text)
        {
            LanguageAPI.Add(token, text);
        }

        public static void Add(string token, string text, string language)
        {
            LanguageAPI.Add(token, text, language);
        }
    }

    public static class Tokens
    {
        // The host derives an achievement's texts from its identifier in this form.
        public static string GetAchievementNameToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_NAME";
        }

        public static string GetAchievementDescriptionToken(string identifier)
        {
            return "ACHIEVEMENT_" + identifier.ToUpperInvariant() + "_DESCRIPTION";
        }
    }
}
