/*
 * Edits the shortcut list that JsonReader keeps. Each operation copies the cached list from
 * JsonReader.GetAll, changes the copy and hands it to JsonReader.Save, which writes the file and
 * makes that copy the new cache. Because the copy is taken first, the shared cache stays as it was
 * if saving fails.
 */
using System;
using Outils_Excel___Zalteno.Fonctions.Logging;
namespace Outils_Excel___Zalteno.Fonctions.JSON
{
    /// <summary>
    /// Écriture dans Shortcuts.json.
    /// </summary>
    internal static class JsonEdit
    {
        /// <summary>Ajout d'un raccourci.</summary>
        public static void JsonAdd(string type, string combinaison, string couleurHtml)
        {
            // A blank type or key combination writes nothing and only logs a warning. An empty
            // color is accepted.
            if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(combinaison))
            {
                Logger.Warn("JsonAdd ignoré (paramètres vides) : type='" + type + "' keys='" + combinaison + "'");
                return;
            }
            var shortcuts = new System.Collections.Generic.List<JsonReader.ShortCut>(JsonReader.GetAll());
            shortcuts.Add(new JsonReader.ShortCut
            {
                type = type,
                keys = combinaison,
                color = couleurHtml
            });
            JsonReader.Save(shortcuts);
        }

        /// <summary>Supprime le raccourci d'une combinaison donnée (no-op si absent).</summary>
        public static void JsonDelete(string combinaison)
        {
            if (string.IsNullOrEmpty(combinaison)) return;

            var shortcuts = new System.Collections.Generic.List<JsonReader.ShortCut>(JsonReader.GetAll());

            // Matching ignores case, so "Ctrl+A" removes a stored "ctrl+a". Every matching entry
            // is removed, and the file is rewritten only when at least one was.
            int retires = shortcuts.RemoveAll(s =>
                string.Equals(s.keys, combinaison, StringComparison.OrdinalIgnoreCase));
            if (retires > 0) JsonReader.Save(shortcuts);
        }

        /// <summary>Vide Shortcuts.json.</summary>
        public static void WipeAll()
        {
            // Saving an empty list writes "[]" to the file and leaves an empty cache.
            JsonReader.Save(new System.Collections.Generic.List<JsonReader.ShortCut>());
            Logger.Info("Shortcuts.json vidé (migration v2).");
        }
    }
}
