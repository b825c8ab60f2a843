/*
 * Stores the add-in version that last ran in a JSON file under the user's local application data
 * folder, and compares it with the compiled-in CurrentVersion. IsUpToDate and MarkAsRun both call
 * EnsureFileExists first, so the folder and file are created on first use and callers need no
 * setup step. A new file holds a null version, so IsUpToDate returns false until MarkAsRun writes
 * CurrentVersion.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace Outils_Excel___Zalteno.Fonctions
{
    internal static class VersionTracker
    {
        // Bumper à chaque release.
        public const string CurrentVersion = "1.0.7";

        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Outils-Excel-Zalteno");

        private static readonly string FilePath = Path.Combine(FolderPath, "version.json");

        public static void EnsureFileExists()
        {
            if (!Directory.Exists(FolderPath))
                Directory.CreateDirectory(FolderPath);

            if (!File.Exists(FilePath))
            {
                // Writes LastRunVersion as null, which IsUpToDate treats as not yet run.
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(new VersionData { LastRunVersion = null }, Formatting.Indented));
            }
        }

        public static bool IsUpToDate()
        {
            EnsureFileExists();

            string content = File.ReadAllText(FilePath);
            // A file containing only JSON null deserializes to null, so an empty VersionData is
            // used instead.
            VersionData data = JsonConvert.DeserializeObject<VersionData>(content) ?? new VersionData();

            if (string.IsNullOrEmpty(data.LastRunVersion))
                return false;

            // Uses an exact ordinal match, so any other stored version, older or newer, counts as
            // out of date.
            return string.Equals(data.LastRunVersion, CurrentVersion, StringComparison.Ordinal);
        }

        public static void MarkAsRun()
        {
            EnsureFileExists();

            var data = new VersionData { LastRunVersion = CurrentVersion };
            // Replaces the whole file contents with the current version.
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(data, Formatting.Indented));
        }

        private class VersionData
        {
            public string LastRunVersion { get; set; }
        }
    }
}
