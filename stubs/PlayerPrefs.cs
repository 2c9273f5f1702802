/*
 * Stand-in for the game engine's saved preferences (UnityEngine.PlayerPrefs): a plain key=value
 * file, PlayerPrefs.txt in the working directory unless the host points FilePath elsewhere. It is
 * read at first use and written by Save.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static string _filePath = Path.Combine(Directory.GetCurrentDirectory(), "PlayerPrefs.txt");
        private static Dictionary<string, string> _values;

        /// <summary>Pointing it at another file drops what was read, so the next use reads that file.</summary>
        public static string FilePath
        {
            get => _filePath;
            set
            {
                _filePath = value;
                _values = null;
            }
        }

        private static Dictionary<string, string> Values => _values ??= File.Exists(_filePath)
            ? File.ReadAllLines(_filePath).Where(l => l.Contains('=')).ToDictionary(l => l.Split('=', 2)[0], l => l.Split('=', 2)[1])
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string value) ? value : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static int GetInt(string key, int defaultValue = 0) =>
            int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;

        public static void SetInt(string key, int value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

        public static float GetFloat(string key, float defaultValue = 0f) =>
            float.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : defaultValue;

        public static void SetFloat(string key, float value) => SetString(key, value.ToString(CultureInfo.InvariantCulture));

        public static void Save() => File.WriteAllLines(_filePath, Values.Select(pair => pair.Key + "=" + pair.Value));
    }
}
