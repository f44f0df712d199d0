// Stand-in for UnityEngine.PlayerPrefs (UnityEngine.CoreModule): preferences kept in PlayerPrefs.json under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>Key/value preferences; Save writes them to disk.</summary>
    public static partial class PlayerPrefs
    {
        internal static Dictionary<string, object> prefs;

        /// <summary>
        /// Unity keeps preferences in a platform store such as the Windows registry or a macOS
        /// plist, while this stub keeps them in one JSON file.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                if (!File.Exists(FilePath)) return prefs;
                foreach (KeyValuePair<string, JToken> p in JObject.Parse(File.ReadAllText(FilePath)))
                {
                    if (p.Value.Type == JTokenType.Integer) prefs[p.Key] = (int)p.Value;
                    else if (p.Value.Type == JTokenType.Float) prefs[p.Key] = (float)p.Value;
                    else prefs[p.Key] = (string)p.Value;
                }
                return prefs;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static void SetInt(string key, int value) => Prefs[key] = value;

        public static string GetString(string key, string defaultValue = "") => Prefs.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void SetString(string key, string value) => Prefs[key] = value ?? "";

        public static bool HasKey(string key) => Prefs.ContainsKey(key);

        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(Prefs, Formatting.Indented));
    }
}
