// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): workbooks and their sheets, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks : IEnumerable
    {
        private readonly Application _app;
        internal readonly List<Workbook> Items = new List<Workbook>();
        private int _compteur;

        internal Workbooks(Application app) { _app = app; }

        public int Count => Items.Count;

        // Comme Excel, un nom ou un numéro inconnu est une erreur (DISP_E_BADINDEX), pas null.
        public dynamic this[object Index] => Index is string nom
            ? Items.FirstOrDefault(w => string.Equals(w.Name, nom, StringComparison.OrdinalIgnoreCase)) ?? throw IndexHorsPlage(Index)
            : Items.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw IndexHorsPlage(Index);

        internal static COMException IndexHorsPlage(object index) =>
            new COMException("Index hors plage : " + index, unchecked((int)0x8002000B));

        /// <summary>
        /// The stub ignores Template, whereas Excel creates the workbook from the template file or
        /// type it is given.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            var wb = new Workbook(_app, "Classeur" + ++_compteur);
            wb.Sheets.Add();
            Items.Add(wb);
            wb.Activate();
            return wb;
        }

        // Le stand-in ne lit pas les fichiers Excel.
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null,
            object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null,
            object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null,
            object Local = null, object CorruptLoad = null)
            => throw new NotSupportedException("Le stand-in d'Excel n'ouvre pas de fichier : " + Filename);

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class Workbook
    {
        internal readonly Application App;

        internal Workbook(Application app, string name)
        {
            App = app;
            Name = name;
            Sheets = new Sheets(this);
        }

        public string Name { get; set; }
        public Sheets Sheets { get; }
        public Sheets Worksheets => Sheets;
        public Worksheet ActiveSheet { get; internal set; }
        public Microsoft.Vbe.Interop.VBProject VBProject { get; } = new Microsoft.Vbe.Interop.VBProject();

        public void Activate() => App.ActiveWorkbook = this;

        /// <summary>
        /// The stub ignores SaveChanges and Filename, whereas Excel saves with true and prompts
        /// about an unsaved changed workbook when SaveChanges is omitted.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            App.Workbooks.Items.Remove(this);
            if (App.ActiveWorkbook == this) App.ActiveWorkbook = App.Workbooks.Items.LastOrDefault();
        }

        // Rien n'est écrit sur disque : le classeur ne vit qu'en mémoire.
        public void Save() { }
    }

    public class Sheets : IEnumerable
    {
        private readonly Workbook _wb;
        internal readonly List<Worksheet> Items = new List<Worksheet>();

        internal Sheets(Workbook wb) { _wb = wb; }

        public int Count => Items.Count;

        public dynamic this[object Index] => Index is string nom
            ? Items.FirstOrDefault(s => string.Equals(s.Name, nom, StringComparison.OrdinalIgnoreCase)) ?? throw Workbooks.IndexHorsPlage(Index)
            : Items.ElementAtOrDefault(Convert.ToInt32(Index) - 1) ?? throw Workbooks.IndexHorsPlage(Index);

        /// <summary>
        /// With neither Before nor After, the stub appends the sheet at the end, whereas Excel
        /// inserts it before the active sheet. The stub also ignores Count, which in Excel adds
        /// that many sheets.
        /// </summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            var ws = new Worksheet(_wb, NomLibre("Feuil"));
            Inserer(ws, Before as Worksheet, After as Worksheet);
            return ws;
        }

        public void Copy(object Before = null, object After = null)
        {
            foreach (Worksheet ws in Items.ToList()) ws.Copy(Before, After);
        }

        internal void Inserer(Worksheet ws, Worksheet before, Worksheet after)
        {
            var cible = (before ?? after)?.Workbook.Sheets ?? this;
            ws.Workbook = cible._wb;
            int index = before != null ? cible.Items.IndexOf(before) : after != null ? cible.Items.IndexOf(after) + 1 : cible.Items.Count;
            cible.Items.Insert(index, ws);
            ws.Activate();
        }

        internal string NomLibre(string base_)
        {
            int n = 1;
            while (Items.Any(s => string.Equals(s.Name, base_ + n, StringComparison.OrdinalIgnoreCase))) n++;
            return base_ + n;
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }
}
