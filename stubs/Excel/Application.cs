// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): Excel itself can't run here.
// It keeps workbooks in memory and lets the add-in run; it computes no formula and draws nothing.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        private readonly Dictionary<string, string> _onKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }
        public AddIns AddIns { get; } = new AddIns();
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Sheets Worksheets => ActiveWorkbook?.Worksheets;
        public RangeAccessor Range => ActiveWorkbook?.ActiveSheet?.Range;

        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;

        // Plage copiée (Range.Copy) ; 0 ou false l'efface, comme Excel.
        internal Range Clipboard;
        public dynamic CutCopyMode
        {
            get => Clipboard != null;
            set { if (!Convert.ToBoolean(value)) Clipboard = null; }
        }

        /// <summary>Touches liées par OnKey : combinaison → procédure (lu par l'hôte).</summary>
        public IReadOnlyDictionary<string, string> OnKeyTable => _onKey;
        public string OnUndoText { get; private set; }
        public string OnUndoProcedure { get; private set; }

        public void OnKey(string Key, object Procedure = null)
        {
            if (Procedure == null || Procedure is Missing) _onKey.Remove(Key);
            else _onKey[Key] = Procedure.ToString();
        }

        public void OnUndo(string Text, string Procedure)
        {
            OnUndoText = Text;
            OnUndoProcedure = Procedure;
        }

        // Personne ne répond à la boîte de saisie ici : elle rend False, comme un clic sur Annuler.
        public dynamic InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null,
                                object HelpFile = null, object HelpContextID = null, object Type = null) => false;

        // Le stand-in ne calcule pas les formules : il les garde telles quelles.
        public void CalculateFull() { }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    // Une fenêtre d'Excel : le complément ne fait que la nommer.
    public class Window { }
}
