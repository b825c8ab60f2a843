using Newtonsoft.Json;
using Outils_Excel___Zalteno.Fonctions;
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    public class DonneesTests
    {
        // Lu comme ShortCutIndex.ReadLesRaccourcis le lit, à côté du complément : une entrée par combinaison réservée à Excel.
        [Fact]
        public void ListeRaccourcis_DecritChaqueRaccourciReserveDExcel()
        {
            // The JSON file is deployed next to the test assembly, so it is read from the base
            // directory.
            string chemin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Liste_Raccourcis.json");
            var liste = JsonConvert.DeserializeObject<List<ExcelShortCut>>(File.ReadAllText(chemin));

            // « CTRL + ALT + V » redevient « ^%v », la notation d'OnKey.
            var combinaisons = liste.Select(r => r.keys.Replace(" ", "").Replace("CTRL+", "^").Replace("ALT+", "%")
                                                      .Replace("MAJ+", "+").ToLowerInvariant()).ToList();
            // Exactly 16 distinct combinations are expected, so a duplicate or a missing entry
            // makes this fail.
            Assert.Equal(16, combinaisons.Distinct().Count());
            // Every listed combination must be known to ReservedShortcuts, which keeps the list
            // and the check in step.
            Assert.All(combinaisons, c => Assert.True(ReservedShortcuts.IsReserved(c), c));
            Assert.All(liste, r => Assert.False(string.IsNullOrWhiteSpace(r.type) || string.IsNullOrWhiteSpace(r.menu)));
        }
    }
}
