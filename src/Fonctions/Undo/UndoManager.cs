/*
 * Keeps a bounded stack of range snapshots so that changes made by the add-in can be undone.
 * Callers capture a range with TryCapture before changing it; ArmCtrlZForTop points Excel's Undo
 * entry at the UndoFromCtrlZ macro in the add-in, and PopAndRestore writes the newest snapshot
 * back. Snapshots hold the workbook name, sheet name and address rather than COM references, so
 * restoring looks them up again and returns an error message if they are gone. A lock guards the
 * stack, and StackChanged fires after each push, pop or clear, outside the lock.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Excel.Application;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Window = Microsoft.Office.Interop.Excel.Window;

namespace Outils_Excel___Zalteno.Fonctions.Undo
{
    public static class UndoManager
    {
        /// <summary>
        /// Only the newest five snapshots are kept; pushing a sixth drops the oldest.
        /// </summary>
        public const int MaxDepth = 5;
        /// <summary>
        /// Larger captures are refused. For example, A1:Z20000 is 26 × 20,000 = 520,000 cells and
        /// is rejected.
        /// </summary>
        public const long MaxCells = 500_000;

        private const string OnUndoMacro = "'Macros_COM.xlam'!UndoStack_Div.UndoFromCtrlZ";

        /// <summary>
        /// First is the newest snapshot and Last the oldest.
        /// </summary>
        private static readonly LinkedList<UndoSnapshot> _stack = new LinkedList<UndoSnapshot>();
        private static readonly object _lock = new object();

        public static event System.Action StackChanged;

        public static int Count
        {
            get { lock (_lock) return _stack.Count; }
        }

        /// <summary>
        /// Returns null when the stack is empty and does not remove anything.
        /// </summary>
        public static UndoSnapshot Peek()
        {
            lock (_lock) return _stack.First?.Value;
        }

        /// <summary>
        /// Never throws: every refusal or COM failure comes back as false with error text, and
        /// nothing is pushed in that case.
        /// </summary>
        public static bool TryCapture(string label, Microsoft.Office.Interop.Excel.Range zone,
                                      SnapshotScope scope, out string error)
        {
            error = null;
            if (zone == null) { error = "Zone nulle"; return false; }
            if (scope == SnapshotScope.None) { error = "Scope vide"; return false; }

            try
            {
                // CountLarge is used so that a very large selection is counted without int
                // overflow before the size check.
                long cells = Convert.ToInt64(zone.Cells.CountLarge);
                if (cells > MaxCells)
                {
                    error = $"Zone trop grande ({cells:N0} cellules, max {MaxCells:N0})";
                    return false;
                }

                Worksheet ws = zone.Worksheet;
                Workbook wb = (Workbook)ws.Parent;

                // The address carries no workbook or sheet qualifier; Restore resolves it against
                // the sheet found by WorkbookName and SheetName.
                var snap = new UndoSnapshot
                {
                    Label = label,
                    WorkbookName = wb.Name,
                    SheetName = ws.Name,
                    Address = zone.get_Address(External: false, RowAbsolute: false,
                                               ReferenceStyle: XlReferenceStyle.xlA1),
                    Scope = scope,
                    WasProtected = ws.ProtectContents
                };

                // Each flag in scope adds one facet independently, so a snapshot holds only what
                // the caller asked for.
                if ((scope & SnapshotScope.Formula) != 0) snap.Formula = AsMatrix(zone.Formula);
                if ((scope & SnapshotScope.NumberFormat) != 0) snap.NumberFormat = PerCellIfMixed(zone, c => c.NumberFormat);
                if ((scope & SnapshotScope.Value) != 0) snap.Value2 = AsMatrix(zone.Value2);
                if ((scope & SnapshotScope.InteriorColor) != 0) snap.InteriorColor = PerCellIfMixed(zone, c => c.Interior.Color);
                if ((scope & SnapshotScope.FontColor) != 0) snap.FontColor = PerCellIfMixed(zone, c => c.Font.Color);

                Push(snap);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // Excel renvoie parfois un scalaire string/double/DateTime d'un Range 1x1.
        // On normalise en object[,] pour le rejouer uniformément via Range.Value2.
        private static object[,] AsMatrix(object raw)
        {
            if (raw is object[,] m) return m;
            return new object[,] { { raw } };
        }

        // Un format uniforme se lit d'un coup ; dès que les cellules diffèrent, Excel renvoie null
        // (DBNull) pour toute la zone : on relit alors cellule par cellule.
        private static object[,] PerCellIfMixed(Microsoft.Office.Interop.Excel.Range zone,
                                                Func<Microsoft.Office.Interop.Excel.Range, object> read)
        {
            object raw = read(zone);
            if (raw != null && !(raw is DBNull)) return AsMatrix(raw);
            // The matrix is zero-based while Cells is one-based, hence r + 1 and c + 1.
            var m = new object[zone.Rows.Count, zone.Columns.Count];
            for (int r = 0; r < m.GetLength(0); r++)
                for (int c = 0; c < m.GetLength(1); c++)
                    m[r, c] = read((Microsoft.Office.Interop.Excel.Range)zone.Cells[r + 1, c + 1]);
            return m;
        }

        /// <summary>
        /// The trim runs inside the same lock as the insert, so Count never exceeds MaxDepth as
        /// seen by readers.
        /// </summary>
        private static void Push(UndoSnapshot snap)
        {
            lock (_lock)
            {
                _stack.AddFirst(snap);
                while (_stack.Count > MaxDepth) _stack.RemoveLast();
            }
            RaiseChanged();
        }

        /// <summary>
        /// Does nothing when the stack is empty; the label of the newest snapshot becomes the text
        /// of Excel's Undo entry, and a COM failure is ignored.
        /// </summary>
        public static void ArmCtrlZForTop()
        {
            UndoSnapshot top;
            lock (_lock) top = _stack.First?.Value;
            if (top == null) return;

            try
            {
                var app = Globals.ThisAddIn.Application;
                app.OnUndo($"Annuler '{top.Label}' (Outils Zalteno)", OnUndoMacro);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The snapshot is removed before it is written back, so a failed restore still uses it up;
        /// StackChanged fires either way.
        /// </summary>
        public static bool PopAndRestore(out string error)
        {
            UndoSnapshot snap;
            lock (_lock)
            {
                if (_stack.Count == 0) { error = "Pile d'annulation vide."; return false; }
                snap = _stack.First.Value;
                _stack.RemoveFirst();
            }

            bool ok = Restore(snap, out error);
            RaiseChanged();
            return ok;
        }

        public static void Clear()
        {
            lock (_lock) _stack.Clear();
            RaiseChanged();
        }

        /// <summary>
        /// Screen updating, events and calculation are turned off during the writes and restored in
        /// the finally block on every exit. The writes follow a fixed order: number format, then
        /// formula or value, then interior colour and font colour.
        /// </summary>
        private static bool Restore(UndoSnapshot snap, out string error)
        {
            error = null;
            var app = Globals.ThisAddIn.Application;
            Workbook wb = null;
            Worksheet ws = null;
            Microsoft.Office.Interop.Excel.Range target = null;
            bool wasProtectedBefore = false;

            XlCalculation prevCalc = app.Calculation;
            bool prevEvents = app.EnableEvents;
            bool prevUi = app.ScreenUpdating;

            try
            {
                wb = FindWorkbook(snap.WorkbookName);
                if (wb == null)
                { error = $"Le classeur « {snap.WorkbookName} » n'est plus ouvert."; return false; }

                // A missing name or a non-worksheet sheet, such as a chart sheet, both end up as
                // null here and return the same error.
                ws = wb.Sheets[snap.SheetName] as Worksheet;
                if (ws == null)
                { error = $"La feuille « {snap.SheetName} » n'existe plus dans « {snap.WorkbookName} »."; return false; }

                target = ws.Range[snap.Address];

                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.Calculation = XlCalculation.xlCalculationManual;

                wasProtectedBefore = ws.ProtectContents;
                // Unprotect and Protect are called without a password.
                if (ws.ProtectContents) ws.Unprotect();

                // Activer wb/ws sans toucher la sélection : un Range construit via
                // ws.Range[] est lié à la feuille, pas à un Window — app.Range casserait.
                try { wb.Activate(); ws.Activate(); } catch { }

                // NumberFormat avant Value : sinon les nombres seraient tronqués par
                // l'ancien format avant que Value soit appliquée.
                if ((snap.Scope & SnapshotScope.NumberFormat) != 0 && snap.NumberFormat != null)
                    ApplyPerCell(target, snap.NumberFormat, (c, v) => c.NumberFormat = v);

                // Formula couvre les cellules-formules. Si on capturait Formula, on
                // ne doit PAS écraser avec Value2 (qui aplatirait les formules en valeurs
                // calculées). Value2 n'est rejoué que si Formula n'est pas attendue.
                if ((snap.Scope & SnapshotScope.Formula) != 0 && snap.Formula != null)
                    target.Formula = UnwrapIfScalar(snap.Formula);
                else if ((snap.Scope & SnapshotScope.Value) != 0 && snap.Value2 != null)
                    target.Value2 = UnwrapIfScalar(snap.Value2);

                if ((snap.Scope & SnapshotScope.InteriorColor) != 0 && snap.InteriorColor != null)
                    ApplyPerCell(target, snap.InteriorColor, (c, v) => c.Interior.Color = v);

                if ((snap.Scope & SnapshotScope.FontColor) != 0 && snap.FontColor != null)
                    ApplyPerCell(target, snap.FontColor, (c, v) => c.Font.Color = v);

                // The final protection matches the state at capture time, not the state just
                // before the restore. For example, a sheet protected at capture but unprotected
                // now ends up protected.
                if (snap.WasProtected && !ws.ProtectContents)
                    ws.Protect();
                if (!snap.WasProtected && ws.ProtectContents)
                    ws.Unprotect();

                // Leaves cut/copy mode so that no copy marquee remains after the writes.
                app.CutCopyMode = 0;
                return true;
            }
            catch (Exception ex)
            {
                // Écriture interrompue : la feuille retrouve la protection qu'elle avait avant la restauration.
                if (wasProtectedBefore && !ws.ProtectContents) ws.Protect();
                error = ex.Message;
                return false;
            }
            finally
            {
                // FinalReleaseComObject drops these references completely even if they were
                // obtained more than once.
                ReleaseCom(target);
                ReleaseCom(ws);
                ReleaseCom(wb);

                app.ScreenUpdating = prevUi;
                app.EnableEvents = prevEvents;
                app.Calculation = prevCalc;
            }
        }

        /// <summary>
        /// A 1x1 matrix may come from Excel with a lower bound of 1 or from AsMatrix with a lower
        /// bound of 0, so the element is read through GetLowerBound rather than [0, 0].
        /// </summary>
        private static object UnwrapIfScalar(object[,] m)
        {
            if (m.GetLength(0) == 1 && m.GetLength(1) == 1) return m[m.GetLowerBound(0), m.GetLowerBound(1)];
            return m;
        }

        // Une valeur seule va à toute la zone ; une matrice lue cellule par cellule se rend de même.
        private static void ApplyPerCell(Microsoft.Office.Interop.Excel.Range target, object[,] m,
                                         Action<Microsoft.Office.Interop.Excel.Range, object> write)
        {
            // A uniform format captured as a single value is written to the whole target at once.
            // The per-cell loop expects the matrix to have the target's row and column counts.
            if (m.GetLength(0) == 1 && m.GetLength(1) == 1) { write(target, UnwrapIfScalar(m)); return; }
            for (int r = 0; r < m.GetLength(0); r++)
                for (int c = 0; c < m.GetLength(1); c++)
                    write((Microsoft.Office.Interop.Excel.Range)target.Cells[r + 1, c + 1], m[r, c]);
        }

        /// <summary>
        /// Names are compared without regard to case; the first open workbook with a matching name
        /// is used.
        /// </summary>
        private static Workbook FindWorkbook(string name)
        {
            foreach (Workbook wb in Globals.ThisAddIn.Application.Workbooks)
                if (string.Equals(wb.Name, name, StringComparison.OrdinalIgnoreCase))
                    return wb;
            return null;
        }

        private static void ReleaseCom(object o)
        {
            if (o != null && Marshal.IsComObject(o))
            {
                try { Marshal.FinalReleaseComObject(o); } catch { }
            }
        }

        /// <summary>
        /// The handler is copied to a local first, and an exception from any subscriber is
        /// swallowed so it cannot break a capture or restore.
        /// </summary>
        private static void RaiseChanged()
        {
            var handler = StackChanged;
            if (handler == null) return;
            try { handler(); } catch { }
        }
    }
}
