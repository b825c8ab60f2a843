/*
 * Tests the user's keyboard shortcuts through the shared Excel host `Hote`. Each test writes its
 * own shortcuts file content, then drives `JsonEdit`, `JsonReader` or `Raccourcis` and checks one
 * of three things: the raw file, the reader's answers, or Excel's OnKey table. After writes that
 * don't go through `Hote.EcrireRaccourcis`, the tests call `JsonReader.Invalidate` before reading
 * back. Each test starts from content it sets itself, and `Dispose` empties the file afterwards.
 */
using Microsoft.Vbe.Interop;
using Outils_Excel___Zalteno.Fonctions;
using Outils_Excel___Zalteno.Fonctions.JSON;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    // Raccourcis de l'utilisateur : Shortcuts.json (JsonEdit, JsonReader) et leur liaison par OnKey (Raccourcis).
    public class RaccourcisTests : IDisposable
    {
        /// <summary>
        /// Reads `Hote.Complement` only for its effect and discards the value; the ribbon tests
        /// also start from this property.
        /// </summary>
        public RaccourcisTests() => _ = Hote.Complement;

        /// <summary>
        /// Resets the shared file to an empty array after every test, so entries and bindings from
        /// one test never reach the next.
        /// </summary>
        public void Dispose() => Hote.EcrireRaccourcis("[]");

        /// <summary>
        /// Reads the text from disk on each access, so checks see what was really written, not what
        /// `JsonReader` returns.
        /// </summary>
        private static string Fichier => File.ReadAllText(Hote.RaccourcisJson);

        [Fact]
        public void Raccourci_CreeModifiePuisSupprime_LieEtLibereLaTouche()
        {
            // Starts empty so the only entries are the ones this test adds.
            Hote.EcrireRaccourcis("[]");
            // Kept as one reference and checked after each `RebindAll`. Keys appear lowercased
            // ("^+K" is found as "^+k"), and the colour as uppercase hex without '#'.
            var touches = Hote.Excel.OnKeyTable;

            // Création, comme ShortCutForm : JsonAdd puis RebindAll.
            JsonEdit.JsonAdd("INT", "^+K", "#ff0000");
            // The table is checked only after `RebindAll` has applied the file to Excel.
            Raccourcis.RebindAll();
            Assert.Equal("'ApplyInterior \"FF0000\"'", touches["^+k"]);

            // Modification : l'ancienne combinaison est supprimée, la nouvelle ajoutée.
            JsonEdit.JsonDelete("^+K");
            JsonEdit.JsonAdd("INT", "^+J", "#ff0000");
            Raccourcis.RebindAll();
            // The old combination must leave the OnKey table too, not just the file.
            Assert.False(touches.ContainsKey("^+k"));
            Assert.Equal("'ApplyInterior \"FF0000\"'", touches["^+j"]);

            // Suppression (la casse de la combinaison n'importe pas).
            JsonEdit.JsonDelete("^+j");
            // The entry stored as "^+J" was removed by "^+j"; the raw file text confirms it.
            Raccourcis.RebindAll();
            Assert.False(touches.ContainsKey("^+j"));
            Assert.DoesNotContain("^+J", Fichier);
        }

        [Fact]
        public void JsonReader_RecherchesInsensiblesALaCasse()
        {
            // Two entries, one with a null colour, used by the lookups below.
            Hote.EcrireRaccourcis(@"[
                { ""type"": ""INT"", ""keys"": ""^+R"", ""color"": ""#FF0000"" },
                { ""type"": ""Format_Date"", ""keys"": ""^+D"", ""color"": null }
            ]");

            Assert.True(JsonReader.ContainsKey("^+r"));
            Assert.False(JsonReader.ContainsKey("^+x"));
            // `GetKeys` searches by type regardless of case, and returns the keys with their
            // stored casing.
            Assert.Equal("^+D", JsonReader.GetKeys("format_date"));
            Assert.Equal("Format_Date", JsonReader.FindByKeys("^+d").type);
            // Both type and colour match regardless of case. The same colour under another type
            // gives null.
            Assert.Equal("^+R", JsonReader.FindColor("int", "#ff0000").keys);
            Assert.Null(JsonReader.FindColor("POL", "#FF0000"));
            // Seules les entrées qui ont une couleur sont rendues.
            Assert.Equal(new[] { ("INT", "#FF0000") }, JsonReader.GetTypeAndColor());
        }

        [Fact]
        public void JsonReader_FichierIlisible_SeLitVide()
        {
            // Malformed content reads as an empty list instead of throwing.
            Hote.EcrireRaccourcis("{ pas du JSON [");

            Assert.Empty(JsonReader.GetAll());
            Assert.False(JsonReader.ContainsKey("^+r"));
        }

        [Fact]
        public void JsonEdit_TypeOuToucheVide_NEcritRien_EtWipeAllVideLeFichier()
        {
            Hote.EcrireRaccourcis(@"[{ ""type"": ""INT"", ""keys"": ""^+R"", ""color"": ""#FF0000"" }]");
            string avant = Fichier;

            // Empty type or whitespace-only keys: no write happens, so the file text stays
            // identical.
            JsonEdit.JsonAdd("", "^+T", "#00FF00");
            JsonEdit.JsonAdd("POL", " ", "#00FF00");
            Assert.Equal(avant, Fichier);

            // `WipeAll` leaves "[]"; `Invalidate` comes before `GetAll` so the reader sees the
            // wiped file.
            JsonEdit.WipeAll();
            JsonReader.Invalidate();
            Assert.Equal("[]", Fichier.Trim());
            Assert.Empty(JsonReader.GetAll());
        }

        [Fact]
        public void Migration_ConvertitLesCouleursHeritees_EtLaisseLeReste()
        {
            // Legacy entries carry the colour in the type as `PREFIX_Color_hex`, with a null
            // colour. "INT_Color_ff8000" becomes type INT with colour "#FF8000". The FFFFFF and
            // five-digit entries are expected to disappear, and entries already in the new form
            // keep their casing.
            Hote.EcrireRaccourcis(@"[
                { ""type"": ""INT_Color_ff8000"", ""keys"": ""^+a"", ""color"": null },
                { ""type"": ""POL_Color_0000FF"", ""keys"": ""^+b"", ""color"": null },
                { ""type"": ""INT_Color_FFFFFF"", ""keys"": ""^+c"", ""color"": null },
                { ""type"": ""POL_Color_12345"", ""keys"": ""^+e"", ""color"": null },
                { ""type"": ""Format_Date"", ""keys"": ""^+f"", ""color"": null },
                { ""type"": ""POL"", ""keys"": ""^+g"", ""color"": ""#00ff00"" }
            ]");

            Raccourcis.MigrateV2IfNeeded();

            JsonReader.Invalidate();
            var lus = JsonReader.GetAll().Select(s => $"{s.type}|{s.keys}|{s.color}");
            // The expected order matches the file order; a null colour prints as an empty field.
            Assert.Equal(new[] { "INT|^+a|#FF8000", "POL|^+b|#0000FF", "Format_Date|^+f|", "POL|^+g|#00ff00" }, lus);
        }

        [Fact]
        public void Migration_PurgeLesMacrosCouleurHeritees_DuXlam()
        {
            // Le .xlam ouvert dans Excel : deux Sub héritées et une autre dans Raccourcis_Div.
            var xlam = Hote.Excel.Workbooks.Add();
            // A workbook named like the add-in, so the migration finds its VB project.
            xlam.Name = Raccourcis.XlamName;
            var module = xlam.VBProject.VBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);
            module.Name = "Raccourcis_Div";
            string[] autre = { "Option Explicit", "", "' Somme de la sélection", "Sub Somme()", "    Selection.Value = 1", "End Sub" };
            // The module holds a legacy INT sub, then `autre` without its repeated header, then a
            // legacy POL sub. The expected result equals `autre` exactly, so each purged Sub also
            // takes one neighbouring blank line.
            module.CodeModule.AddFromString(string.Join("\n", new[] { "Option Explicit", "", "Sub INT_Color_FF0000()", "    ApplyInterior \"FF0000\"", "End Sub" }
                .Concat(autre.Skip(1)).Concat(new[] { "", "Sub POL_Color_0000FF()", "    ApplyFont \"0000FF\"", "End Sub" })));
            // Only the INT sub is listed here, yet the POL sub is expected gone as well.
            Hote.EcrireRaccourcis(@"[{ ""type"": ""INT_Color_FF0000"", ""keys"": ""^+a"", ""color"": null }]");

            // `finally` closes the workbook even when an assert fails.
            try
            {
                Raccourcis.MigrateV2IfNeeded();

                var code = module.CodeModule;
                // The code is added with "\n" but read back split on "\r\n".
                Assert.Equal(autre, code.get_Lines(1, code.CountOfLines).Split(new[] { "\r\n" }, StringSplitOptions.None));
            }
            finally { xlam.Close(); }
        }

        [Fact]
        public void BuildOnKeyProcedure_EtNormalizeHex()
        {
            // Keys are fixed; only type and colour shape the procedure string.
            JsonReader.ShortCut Sc(string type, string color) => new JsonReader.ShortCut { type = type, keys = "^+z", color = color };

            // INT gives `ApplyInterior`, POL gives `ApplyFont`, whatever the case. The colour is
            // accepted with or without '#' and uppercased; three digits give null. Any other type
            // is returned unchanged as the macro name.
            Assert.Equal("'ApplyInterior \"ABCDEF\"'", Raccourcis.BuildOnKeyProcedure(Sc("int", "#abcdef")));
            Assert.Equal("'ApplyFont \"00FF00\"'", Raccourcis.BuildOnKeyProcedure(Sc("POL", "00ff00")));
            Assert.Null(Raccourcis.BuildOnKeyProcedure(Sc("INT", "#FFF")));
            Assert.Equal("Autres_Raccourcis.Somme", Raccourcis.BuildOnKeyProcedure(Sc("Autres_Raccourcis.Somme", null)));

            // Exactly six hex digits after an optional '#'; eight digits or empty give null.
            Assert.Equal("A0B1C2", Raccourcis.NormalizeHex("#a0b1c2"));
            Assert.Null(Raccourcis.NormalizeHex("#A0B1C2FF"));
            Assert.Null(Raccourcis.NormalizeHex(""));
        }

        [Fact]
        public void ReservedShortcuts_ReconnaitLesRaccourcisDExcel()
        {
            Assert.True(ReservedShortcuts.IsReserved("^C"));
            Assert.True(ReservedShortcuts.IsReserved("^%v"));
            // Adding Shift makes ^C a free combination; null returns false instead of throwing.
            Assert.False(ReservedShortcuts.IsReserved("^+c"));
            Assert.False(ReservedShortcuts.IsReserved(null));
        }
    }
}
