/*
 * Tests for the undo stack. Each test captures a range with UndoManager.TryCapture, changes the
 * range, then checks that PopAndRestore brings back the captured state or returns the expected
 * message. UndoManager is static and every test shares one Excel through Hote, so each test gets a
 * fresh workbook, and the stack is cleared in both the constructor and Dispose.
 */
using Outils_Excel___Zalteno.Fonctions.Undo;
using System;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Outils_Excel___Zalteno.Tests
{
    // Pile d'annulation : chaque test travaille dans un classeur à lui, fermé à la fin, et vide la pile.
    public class AnnulationTests : IDisposable
    {
        /// <summary>
        /// The union of the five scope flags, so a capture covers values, formulas, number formats,
        /// fill colour and font colour.
        /// </summary>
        private const SnapshotScope Tout = SnapshotScope.Value | SnapshotScope.Formula | SnapshotScope.NumberFormat
                                         | SnapshotScope.InteriorColor | SnapshotScope.FontColor;

        private readonly Excel.Workbook _classeur;
        private readonly Excel.Worksheet _feuille;

        public AnnulationTests()
        {
            _ = Hote.Complement;
            // A stack left over from an earlier test would throw off Count, Peek and PopAndRestore
            // here.
            UndoManager.Clear();
            _classeur = Hote.Excel.Workbooks.Add();
            _feuille = _classeur.Sheets[1];
        }

        public void Dispose()
        {
            UndoManager.Clear();
            // Closes without saving, so the workbook does not outlive the test.
            _classeur.Close(false);
        }

        private Excel.Range Zone(string adresse) => _feuille.Range[adresse];

        /// <summary>
        /// The error text from TryCapture becomes the assertion message, so a refused capture shows
        /// its reason.
        /// </summary>
        private void Capturer(string adresse, SnapshotScope scope = SnapshotScope.Value, string libelle = "Essai")
        {
            Assert.True(UndoManager.TryCapture(libelle, Zone(adresse), scope, out string erreur), erreur);
        }

        [Fact]
        public void Annulation_RestaureValeursFormuleFormatsEtCouleurs()
        {
            Zone("A1").Value2 = 12.5;
            Zone("B1").Value2 = "texte";
            Zone("A2").Formula = "=A1*2";
            Zone("A1").NumberFormat = "0.00";
            Zone("B1").Interior.Color = 255;
            Zone("B2").Font.Color = 65280;
            // Formats et couleurs diffèrent d'une cellule à l'autre : Excel les lit en null sur la zone entière.
            Capturer("A1:B2", Tout);

            // Every captured property of the whole range is overwritten, so each value checked
            // below can only come from the snapshot.
            Zone("A1:B2").Value2 = "écrasé";
            Zone("A1:B2").NumberFormat = "@";
            Zone("A1:B2").Interior.Color = 0;
            Zone("A1:B2").Font.Color = 255;

            Assert.True(UndoManager.PopAndRestore(out string erreur), erreur);
            Assert.Equal(12.5, Zone("A1").Value2);
            Assert.Equal("texte", Zone("B1").Value2);
            Assert.Equal("=A1*2", Zone("A2").Formula);
            // B2 was empty before the capture and must come back empty, not as "écrasé".
            Assert.Null(Zone("B2").Value2);
            Assert.Equal("0.00", Zone("A1").NumberFormat);
            // B1 never had a number format set, so it must return to "General" rather than keep
            // "@".
            Assert.Equal("General", Zone("B1").NumberFormat);
            Assert.Equal(255d, Zone("B1").Interior.Color);
            // Cells that were never coloured must get back their earlier colours (16777215 for
            // A1's fill, 0 for A2's font), not the overwritten 0 and 255.
            Assert.Equal(16777215d, Zone("A1").Interior.Color);
            Assert.Equal(65280d, Zone("B2").Font.Color);
            Assert.Equal(0d, Zone("A2").Font.Color);
        }

        [Fact]
        public void Annulation_ParLObjetDAutomationDuComplement()
        {
            // The add-in's automation object is expected to be an UndoAutomationService that works
            // on the same stack: one capture gives a count of 1, and a pop brings it back to 0.
            var service = Assert.IsType<UndoAutomationService>(Hote.Complement.GetAutomationObject());
            Zone("C3").Value2 = "avant";
            Capturer("C3");
            Zone("C3").Value2 = "après";

            Assert.Equal(1, service.RemainingCount());
            Assert.True(service.PopAndRestoreFromCtrlZ());
            Assert.Equal("avant", Zone("C3").Value2);
            Assert.Equal(0, service.RemainingCount());
            // Once the stack is empty, a further Ctrl+Z pop returns false.
            Assert.False(service.PopAndRestoreFromCtrlZ());
        }

        [Fact]
        public void Capture_RefuseZoneNulleScopeVideEtZoneTropGrande()
        {
            string erreur;
            Assert.False(UndoManager.TryCapture("x", null, SnapshotScope.Value, out erreur));
            Assert.Equal("Zone nulle", erreur);
            Assert.False(UndoManager.TryCapture("x", Zone("A1"), SnapshotScope.None, out erreur));
            Assert.Equal("Scope vide", erreur);
            Assert.False(UndoManager.TryCapture("x", Zone("A:A"), SnapshotScope.Value, out erreur));
            Assert.StartsWith("Zone trop grande (", erreur);
            // La feuille entière compte plus de cellules qu'un int n'en tient.
            Assert.False(UndoManager.TryCapture("x", _feuille.Cells, SnapshotScope.Value, out erreur));
            Assert.StartsWith("Zone trop grande (", erreur);
            // None of the refused captures reached the stack.
            Assert.Equal(0, UndoManager.Count);
        }

        [Fact]
        public void Restauration_PileVideClasseurFermeEtFeuilleSupprimee_DonnentLeurMessage()
        {
            string erreur;
            Assert.False(UndoManager.PopAndRestore(out erreur));
            Assert.Equal("Pile d'annulation vide.", erreur);

            Excel.Worksheet autre = _classeur.Sheets.Add();
            string nomFeuille = autre.Name;
            Assert.True(UndoManager.TryCapture("x", autre.Range["A1"], SnapshotScope.Value, out erreur));
            // The capture succeeded, but its sheet is gone by the time the restore runs.
            autre.Delete();
            Assert.False(UndoManager.PopAndRestore(out erreur));
            // Excel refuse le nom d'une feuille disparue : c'est son message (DISP_E_BADINDEX) qui revient.
            Assert.Contains(nomFeuille, erreur);

            Excel.Workbook ferme = Hote.Excel.Workbooks.Add();
            Assert.True(UndoManager.TryCapture("x", ((Excel.Worksheet)ferme.Sheets[1]).Range["A1"], SnapshotScope.Value, out erreur));
            // The workbook is closed after the capture; the expected message names it through
            // ferme.Name, read after Close.
            ferme.Close(false);
            Assert.False(UndoManager.PopAndRestore(out erreur));
            Assert.Equal($"Le classeur « {ferme.Name} » n'est plus ouvert.", erreur);
        }

        [Fact]
        public void Pile_GardeLesMaxDepthDerniersInstantanes()
        {
            // A1 is set to i just before capture "n"+i, so that snapshot holds i. With MaxDepth +
            // 2 captures, n1 and n2 are pushed out, and the oldest snapshot kept is n3.
            for (int i = 1; i <= UndoManager.MaxDepth + 2; i++)
            {
                Zone("A1").Value2 = (double)i;
                Capturer("A1", libelle: "n" + i);
            }

            Assert.Equal(UndoManager.MaxDepth, UndoManager.Count);
            Assert.Equal("n" + (UndoManager.MaxDepth + 2), UndoManager.Peek().Label);
            while (UndoManager.Count > 0) Assert.True(UndoManager.PopAndRestore(out _));
            // Le plus ancien instantané gardé est le troisième : les deux premiers sont sortis de la pile.
            Assert.Equal(3d, Zone("A1").Value2);
        }

        [Fact]
        public void ArmCtrlZForTop_ArmeLAnnulationDExcel()
        {
            Capturer("A1", libelle: "Coloriage");

            // Excel's OnUndo text is built from the top snapshot's label, and its procedure points
            // at the add-in's Ctrl+Z entry point.
            UndoManager.ArmCtrlZForTop();

            Assert.Equal("Annuler 'Coloriage' (Outils Zalteno)", Hote.Excel.OnUndoText);
            Assert.Equal("'Macros_COM.xlam'!UndoStack_Div.UndoFromCtrlZ", Hote.Excel.OnUndoProcedure);
        }

        [Fact]
        public void Restauration_FeuilleProtegee_ResteProtegee()
        {
            Zone("A1").Value2 = "avant";
            _feuille.Protect();
            // The capture is taken while the sheet is protected, and the restore below also runs
            // on a protected sheet.
            Capturer("A1");
            _feuille.Unprotect();
            Zone("A1").Value2 = "après";
            _feuille.Protect();

            Assert.True(UndoManager.PopAndRestore(out string erreur), erreur);
            Assert.Equal("avant", Zone("A1").Value2);
            // After the restore, the sheet must still be protected.
            Assert.True(_feuille.ProtectContents);
        }
    }
}
