/*
 * Checks the add-in's startup. RaiseStartup rewrites the shortcut file, turning a legacy entry
 * whose type carries a colour into type INT with that colour as #RRGGBB. It also binds every entry
 * in Excel's OnKey table to Raccourcis.BuildOnKeyProcedure for that entry, keyed by the keys in
 * lower case.
 */
using Outils_Excel___Zalteno.Fonctions;
using Outils_Excel___Zalteno.Fonctions.JSON;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    public class DemarrageTests
    {
        [Fact]
        public void Demarrage_LieChaqueRaccourci_EtMigreLesEntreesHeritees()
        {
            VersionTracker.MarkAsRun();
            // Four entries: two colour types, one legacy "INT_Color_00FF00" entry with no colour,
            // and a format type whose colour is null.
            Hote.EcrireRaccourcis(@"[
                { ""type"": ""INT"", ""keys"": ""^+r"", ""color"": ""#FF0000"" },
                { ""type"": ""POL"", ""keys"": ""^%b"", ""color"": ""#0000ff"" },
                { ""type"": ""INT_Color_00FF00"", ""keys"": ""^+g"", ""color"": null },
                { ""type"": ""Format_Pourcentage"", ""keys"": ""^+P"", ""color"": null }
            ]");

            Hote.Complement.RaiseStartup();

            var fichier = Newtonsoft.Json.JsonConvert.DeserializeObject<List<JsonReader.ShortCut>>(File.ReadAllText(Hote.RaccourcisJson));
            Assert.Equal(4, fichier.Count);
            var migre = fichier.Single(s => s.keys == "^+g");
            Assert.Equal("INT", migre.type);
            Assert.Equal("#00FF00", migre.color);

            var touches = Hote.Excel.OnKeyTable;
            foreach (var raccourci in fichier)
                Assert.Equal(Raccourcis.BuildOnKeyProcedure(raccourci), touches[raccourci.keys.ToLowerInvariant()]);
            Assert.Equal("'ApplyInterior \"00FF00\"'", touches["^+g"]);
            // POL's lower-case "#0000ff" reaches ApplyFont as upper-case "0000FF", while INT
            // entries go to ApplyInterior.
            Assert.Equal("'ApplyFont \"0000FF\"'", touches["^%b"]);
            Assert.Equal("Format_Pourcentage", touches["^+p"]);
        }
    }
}
