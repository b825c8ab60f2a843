// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): a sheet of cells kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxCols = 16384;

        internal readonly Dictionary<(int Row, int Col), Cell> Cellules = new Dictionary<(int, int), Cell>();

        internal Worksheet(Workbook wb, string name)
        {
            Workbook = wb;
            Name = name;
            Range = new RangeAccessor(this);
        }

        internal Workbook Workbook;

        public string Name { get; set; }
        public dynamic Parent => Workbook;
        public Application Application => Workbook.App;
        public RangeAccessor Range { get; }
        public Range Cells => new Range(this, 1, 1, MaxRows, MaxCols);
        public Range Rows => Cells;
        public Range Columns => Cells;

        public Range UsedRange
        {
            get
            {
                if (Cellules.Count == 0) return new Range(this, 1, 1, 1, 1);
                var cles = Cellules.Keys;
                return new Range(this, cles.Min(k => k.Row), cles.Min(k => k.Col), cles.Max(k => k.Row), cles.Max(k => k.Col));
            }
        }

        public bool ProtectContents { get; private set; }
        /// <summary>
        /// The Password is ignored in this stub, so Unprotect always clears protection, unlike
        /// Excel, where a sheet protected with a password needs that password to unprotect it.
        /// </summary>
        public void Protect(object Password = null) => ProtectContents = true;
        public void Unprotect(object Password = null) => ProtectContents = false;

        public void Activate()
        {
            Workbook.ActiveSheet = this;
            Workbook.Activate();
        }

        public void Select(object Replace = null) => Activate();

        // Le stand-in ne calcule pas les formules.
        public void Calculate() { }

        /// <summary>
        /// With neither Before nor After, the copy goes into this same workbook, unlike Excel,
        /// which puts it in a new workbook.
        /// </summary>
        public void Copy(object Before = null, object After = null)
        {
            var cible = ((Before ?? After) as Worksheet)?.Workbook ?? Workbook;
            string nom = Name;
            for (int n = 2; cible.Sheets.Items.Any(s => string.Equals(s.Name, nom, StringComparison.OrdinalIgnoreCase)); n++)
                nom = $"{Name} ({n})";
            var copie = new Worksheet(cible, nom);
            foreach (var kv in Cellules) copie.Cellules[kv.Key] = kv.Value.Clone();
            cible.Sheets.Inserer(copie, Before as Worksheet, After as Worksheet);
        }

        /// <summary>
        /// Removes even the last sheet, unlike Excel, which refuses to delete a workbook's only
        /// visible sheet.
        /// </summary>
        public void Delete()
        {
            var feuilles = Workbook.Sheets.Items;
            feuilles.Remove(this);
            if (Workbook.ActiveSheet == this) Workbook.ActiveSheet = feuilles.FirstOrDefault();
        }
    }

    /// <summary>ws.Range["A1"], ws.Range["A1:C3"], ws.Range[cellule1, cellule2].</summary>
    public class RangeAccessor
    {
        private readonly Worksheet _ws;
        internal RangeAccessor(Worksheet ws) { _ws = ws; }

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                Range debut = Cell1 as Range ?? Microsoft.Office.Interop.Excel.Range.Parse(_ws, Cell1.ToString());
                if (Cell2 == null) return debut;
                Range fin = Cell2 as Range ?? Microsoft.Office.Interop.Excel.Range.Parse(_ws, Cell2.ToString());
                return new Range(_ws, Math.Min(debut.Row, fin.Row), Math.Min(debut.Column, fin.Column),
                                 Math.Max(debut.LastRow, fin.LastRow), Math.Max(debut.LastCol, fin.LastCol));
            }
        }
    }

    internal class Cell
    {
        public object Value;
        public string Formula;
        public readonly Dictionary<string, object> Formats = new Dictionary<string, object>();

        public Cell Clone()
        {
            var c = new Cell { Value = Value, Formula = Formula };
            foreach (var kv in Formats) c.Formats[kv.Key] = kv.Value;
            return c;
        }
    }
}
