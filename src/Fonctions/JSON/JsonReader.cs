/*
 * Loads, caches and saves keyboard shortcuts, stored as a JSON array of type/keys/color entries in
 * Shortcuts.json under the local application data folder. GetAll reads the file once and keeps the
 * result in a static cache that later calls and the lookup methods share. Save writes a new list
 * and installs it as the cache, and Invalidate drops the cache so the next GetAll reads the file
 * again. Cache and file access both go through one lock, and lookups compare type and keys
 * ignoring case and return the first match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using Outils_Excel___Zalteno.Fonctions.Logging;

namespace Outils_Excel___Zalteno.Fonctions.JSON
{
    /// <summary>
    /// Raccourcis clavier locaux (Shortcuts.json).
    /// </summary>
    internal static class JsonReader
    {
        /// <summary>
        /// Serializes GetAll, Save and Invalidate within this process, so a read never sees a
        /// half-finished save.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly string _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Apps", "2.0", "Shortcuts.json");

        /// <summary>
        /// Null means not loaded yet. GetAll hands out this very list, not a copy, so a caller that
        /// changes it changes the cache; Reader.Read returns clones instead.
        /// </summary>
        private static List<ShortCut> _cache;

        internal static List<ShortCut> GetAll()
        {
            lock (_lock)
            {
                if (_cache != null) return _cache;
                try
                {
                    // A missing, blank or "[]" file, or one that deserializes to null, gives an
                    // empty cache. A read or parse error is logged and also ends in an empty
                    // cache, which stays until Invalidate or Save.
                    if (!File.Exists(_path)) { _cache = new List<ShortCut>(); return _cache; }
                    string raw = File.ReadAllText(_path);
                    if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "[]")
                    { _cache = new List<ShortCut>(); return _cache; }
                    _cache = JsonConvert.DeserializeObject<List<ShortCut>>(raw) ?? new List<ShortCut>();
                    return _cache;
                }
                catch (Exception ex)
                {
                    Logger.Error("Lecture de Shortcuts.json", ex);
                    _cache = new List<ShortCut>();
                    return _cache;
                }
            }
        }

        internal static void Save(List<ShortCut> list)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    string json = JsonConvert.SerializeObject(list ?? new List<ShortCut>(), Formatting.Indented);
                    // Writing to a temporary file and then swapping it in keeps the previous
                    // Shortcuts.json whole if the write fails; File.Replace also keeps the old
                    // content as Shortcuts.json.bak.
                    string tmp = _path + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(_path))
                        File.Replace(tmp, _path, _path + ".bak");
                    else
                        File.Move(tmp, _path);
                    // The cache becomes the caller's list itself, and only after the file is in
                    // place. On an error the old cache stays and the exception is logged, not
                    // thrown.
                    _cache = list;
                }
                catch (Exception ex)
                {
                    Logger.Error("Écriture de Shortcuts.json", ex);
                }
            }
        }

        internal static void Invalidate()
        {
            lock (_lock) { _cache = null; }
        }

        public class ShortCut
        {
            public string type { get; set; }
            public string keys { get; set; }
            public string color { get; set; }
        }

        public static bool ContainsKey(string keysToCheck)
        {
            if (string.IsNullOrEmpty(keysToCheck)) return false;
            return GetAll().Any(s => string.Equals(s.keys, keysToCheck, StringComparison.OrdinalIgnoreCase));
        }

        public static List<string> GetAllType()
        {
            return GetAll()
                .Where(s => !string.IsNullOrEmpty(s.type))
                .Select(s => s.type)
                .ToList();
        }

        public static List<(string type, string color)> GetTypeAndColor()
        {
            return GetAll()
                .Where(s => !string.IsNullOrEmpty(s.type) && !string.IsNullOrEmpty(s.color))
                .Select(s => (s.type, s.color))
                .ToList();
        }

        public static string GetKeys(string typeToCheck)
        {
            if (string.IsNullOrEmpty(typeToCheck)) return "";
            // Returns the keys of the first entry whose type matches, or an empty string when none
            // does or the given type is empty.
            return GetAll().FirstOrDefault(s => string.Equals(s.type, typeToCheck, StringComparison.OrdinalIgnoreCase))?.keys ?? "";
        }

        public static ShortCut FindByKeys(string keys)
        {
            return GetAll().FirstOrDefault(s => string.Equals(s.keys, keys, StringComparison.OrdinalIgnoreCase));
        }

        public static ShortCut FindColor(string typePrefix, string colorHtml)
        {
            // typePrefix only has to match the start of type, so a prefix "Fill" finds a type
            // "FillRed" when the color also matches.
            return GetAll().FirstOrDefault(s =>
                s.type != null &&
                s.type.StartsWith(typePrefix, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(s.color, colorHtml, StringComparison.OrdinalIgnoreCase));
        }

        private static ShortCut Clone(ShortCut s) => new ShortCut { type = s.type, keys = s.keys, color = s.color };

        public static class Reader
        {
            /// <summary>
            /// Returns copies, so edits to the result do not reach the cache.
            /// </summary>
            public static List<ShortCut> Read() => JsonReader.GetAll().Select(Clone).ToList();
        }
    }
}
