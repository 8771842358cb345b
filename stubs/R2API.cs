// Stand-in for R2API, the modding library that the plug-in depends on. Only LanguageAPI.Add is
// called: it puts a text under a token for one language, where the game's language lookup
// (RoR2.Language.GetString) finds it before the game's own text.
namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value, string language)
        {
            RoR2.Language.SetOverlay(key, value, language);
        }
    }
}
