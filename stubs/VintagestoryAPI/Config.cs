// Stands in for the Vintage Story API (VintagestoryAPI.dll): Lang, the translations that the client
// loads from the language files of its assets.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        private static readonly Dictionary<string, string> translations = new();

        /// <summary>
        /// Loads every assets/&lt;domain&gt;/lang/en.json in the assets folder, each key prefixed with its domain and a colon.
        /// </summary>
        internal static void Load(string assetsPath)
        {
            foreach (var domainPath in Directory.GetDirectories(assetsPath))
            {
                var file = Path.Combine(domainPath, "lang", "en.json");
                if (!File.Exists(file))
                {
                    continue;
                }

                var domain = Path.GetFileName(domainPath);
                foreach (var kvp in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                {
                    translations[domain + ":" + kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// The translation of a domain:key key formatted with the args, or the key itself when there is none.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            return translations.TryGetValue(key, out var translation) ? string.Format(translation, args) : key;
        }
    }
}
