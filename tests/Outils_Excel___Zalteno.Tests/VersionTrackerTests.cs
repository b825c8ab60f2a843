/*
 * Checks that `VersionTracker` reports up to date only after `MarkAsRun` has written version.json
 * under LocalApplicationData, and that the file then contains `CurrentVersion`. Any existing file
 * is saved first, then restored in `finally`, or deleted if there was none.
 */
using Outils_Excel___Zalteno.Fonctions;
using System;
using System.IO;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    public class VersionTrackerTests
    {
        [Fact]
        public void VersionTracker_AJourSeulementApresMarkAsRun()
        {
            string fichier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "Outils-Excel-Zalteno", "version.json");
            string avant = File.Exists(fichier) ? File.ReadAllText(fichier) : null;
            try
            {
                File.Delete(fichier);
                // With the file gone, `IsUpToDate` must be false, so the later true can only come
                // from `MarkAsRun`.
                Assert.False(VersionTracker.IsUpToDate());

                VersionTracker.MarkAsRun();

                Assert.True(VersionTracker.IsUpToDate());
                Assert.Contains(VersionTracker.CurrentVersion, File.ReadAllText(fichier));
            }
            finally
            {
                if (avant == null) File.Delete(fichier);
                else File.WriteAllText(fichier, avant);
            }
        }
    }
}
