// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): a block of cells of one sheet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public class Range
    {
        private enum Mode { Cellules, Lignes, Colonnes }

        private readonly Worksheet _ws;
        private readonly Mode _mode;
        internal readonly int LastRow, LastCol;

        internal Range(Worksheet ws, int row, int col, int lastRow, int lastCol) : this(ws, row, col, lastRow, lastCol, Mode.Cellules) { }

        private Range(Worksheet ws, int row, int col, int lastRow, int lastCol, Mode mode)
        {
            _ws = ws; Row = row; Column = col; LastRow = lastRow; LastCol = lastCol; _mode = mode;
        }

        public int Row { get; }
        public int Column { get; }
        public Worksheet Worksheet => _ws;

        private int NbLignes => LastRow - Row + 1;
        private int NbColonnes => LastCol - Column + 1;
        private bool LignesEntieres => Column == 1 && LastCol == Worksheet.MaxCols;
        private bool ColonnesEntieres => Row == 1 && LastRow == Worksheet.MaxRows;

        public Range Cells => new Range(_ws, Row, Column, LastRow, LastCol, Mode.Cellules);
        public Range Rows => new Range(_ws, Row, Column, LastRow, LastCol, Mode.Lignes);
        public Range Columns => new Range(_ws, Row, Column, LastRow, LastCol, Mode.Colonnes);
        public Range EntireColumn => new Range(_ws, 1, Column, Worksheet.MaxRows, LastCol, Mode.Colonnes);

        // Comme Excel, Count déborde au-delà d'un int (la feuille entière) ; CountLarge donne le compte entier.
        public int Count => checked((int)Compte);
        public dynamic CountLarge => Compte;
        private long Compte => _mode == Mode.Lignes ? NbLignes : _mode == Mode.Colonnes ? NbColonnes : (long)NbLignes * NbColonnes;

        /// <summary>Cells[ligne, colonne], Rows[i], Columns[i], Columns["A:A"], Rows["1:3"].</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                if (RowIndex is string adresse)
                {
                    var r = Parse(_ws, adresse);
                    return new Range(_ws, r.Row, r.Column, r.LastRow, r.LastCol, _mode);
                }
                int i = Convert.ToInt32(RowIndex);
                if (ColumnIndex != null)
                {
                    int c = Convert.ToInt32(ColumnIndex);
                    return new Range(_ws, Row + i - 1, Column + c - 1, Row + i - 1, Column + c - 1);
                }
                switch (_mode)
                {
                    case Mode.Lignes: return new Range(_ws, Row + i - 1, Column, Row + i - 1, LastCol, Mode.Lignes);
                    case Mode.Colonnes: return new Range(_ws, Row, Column + i - 1, LastRow, Column + i - 1, Mode.Colonnes);
                    default: return new Range(_ws, Row + (i - 1) / NbColonnes, Column + (i - 1) % NbColonnes,
                                              Row + (i - 1) / NbColonnes, Column + (i - 1) % NbColonnes);
                }
            }
        }

        // ---------------- Contenu ----------------

        public dynamic Value2
        {
            get => Lire(c => c?.Value);
            set => Ecrire((object)value, (c, v) => Saisir(c, v));
        }

        public dynamic Value
        {
            // Value reads and writes exactly like Value2 here, while Excel's Value turns dates
            // into DateTime and currency into Decimal.
            get => Value2;
            set => Value2 = value;
        }

        public dynamic Formula
        {
            get => Lire(c => c?.Formula ?? Convert.ToString(c?.Value, CultureInfo.InvariantCulture) ?? "");
            set => Ecrire((object)value, (c, v) => Saisir(c, v));
        }

        public dynamic Formula2
        {
            get => Formula;
            set => Formula = value;
        }

        // Une cellule prend une saisie comme Excel : "=…" est une formule, un nombre écrit en texte devient un nombre
        // (sauf au format Texte "@"), une chaîne vide vide la cellule.
        private static void Saisir(Cell c, object v)
        {
            c.Formula = null;
            c.Value = v;
            if (!(v is string s)) return;
            // A formula cell keeps a null value here because nothing is computed, while in Excel
            // Value2 would read its result.
            if (s.StartsWith("=")) { c.Formula = s; c.Value = null; }
            else if (s.Length == 0) c.Value = null;
            else if (!Equals(c.Formats.TryGetValue("NumberFormat", out var f) ? f : null, "@")
                     && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) c.Value = d;
        }

        // ---------------- Formats ----------------

        public dynamic NumberFormat
        {
            get => LireFormat("NumberFormat", "General");
            set => EcrireFormat("NumberFormat", value);
        }

        public dynamic HorizontalAlignment
        {
            get => LireFormat("HorizontalAlignment", (int)XlHAlign.xlHAlignGeneral);
            set => EcrireFormat("HorizontalAlignment", value);
        }

        public dynamic UseStandardHeight
        {
            get => LireFormat("UseStandardHeight", true);
            set => EcrireFormat("UseStandardHeight", value);
        }

        public Interior Interior => new Interior(this);
        public Font Font => new Font(this);

        // Un format uniforme se lit comme une seule valeur ; des formats différents donnent null (DBNull), comme dans Excel.
        internal object LireFormat(string nom, object parDefaut)
        {
            object lu = Lire(c => c != null && c.Formats.TryGetValue(nom, out var v) ? v : parDefaut);
            if (!(lu is object[,] m)) return lu;
            object premier = m[1, 1];
            return m.Cast<object>().All(v => Equals(v, premier)) ? premier : DBNull.Value;
        }

        internal void EcrireFormat(string nom, object valeur)
        {
            Ecrire(valeur, (c, v) => c.Formats[nom] = v is int || v is Enum ? Convert.ToDouble(v) : v);
        }

        // ---------------- Lecture / écriture des cellules ----------------

        private object Lire(Func<Cell, object> lecture)
        {
            if (NbLignes == 1 && NbColonnes == 1) return lecture(Cellule(Row, Column, false));
            var m = (object[,])Array.CreateInstance(typeof(object), new[] { NbLignes, NbColonnes }, new[] { 1, 1 });
            for (int r = 1; r <= NbLignes; r++)
                for (int c = 1; c <= NbColonnes; c++)
                    m[r, c] = lecture(Cellule(Row + r - 1, Column + c - 1, false));
            return m;
        }

        // Une valeur seule va dans chaque cellule ; un tableau, cellule par cellule (quelles que soient ses bornes).
        private void Ecrire(object valeur, Action<Cell, object> ecriture)
        {
            if (_ws.ProtectContents)
                throw new COMException("La cellule ou le graphique que vous essayez de modifier se trouve sur une feuille protégée.");
            // A one-dimensional array is stored whole in every cell here, while Excel lays it
            // across a row.
            if (valeur is object[,] m)
            {
                int r0 = m.GetLowerBound(0), c0 = m.GetLowerBound(1);
                // Cells beyond the array's size keep their content here, while Excel fills them
                // with #N/A.
                for (int r = 0; r < Math.Min(NbLignes, m.GetLength(0)); r++)
                    for (int c = 0; c < Math.Min(NbColonnes, m.GetLength(1)); c++)
                        ecriture(Cellule(Row + r, Column + c, true), m[r0 + r, c0 + c]);
                return;
            }
            for (int r = Row; r <= LastRow; r++)
                for (int c = Column; c <= LastCol; c++)
                    ecriture(Cellule(r, c, true), valeur);
        }

        private Cell Cellule(int r, int c, bool creer)
        {
            if (_ws.Cellules.TryGetValue((r, c), out var cell) || !creer) return cell;
            return _ws.Cellules[(r, c)] = new Cell();
        }

        private List<KeyValuePair<(int Row, int Col), Cell>> Existantes() => _ws.Cellules
            .Where(kv => kv.Key.Row >= Row && kv.Key.Row <= LastRow && kv.Key.Col >= Column && kv.Key.Col <= LastCol)
            .OrderBy(kv => kv.Key.Row).ThenBy(kv => kv.Key.Col).ToList();

        public void ClearContents()
        {
            foreach (var kv in Existantes()) { kv.Value.Value = null; kv.Value.Formula = null; }
        }

        public void ClearFormats()
        {
            foreach (var kv in Existantes()) kv.Value.Formats.Clear();
        }

        public void Clear()
        {
            foreach (var kv in Existantes()) _ws.Cellules.Remove(kv.Key);
        }

        // Le stand-in ne fusionne pas de cellules et n'a pas de géométrie : rien à défaire ni à ajuster.
        public void UnMerge() { }
        public void AutoFit() { }

        public void Select() => _ws.Activate();

        // ---------------- Insertion / suppression ----------------

        public void Delete(object Shift = null)
        {
            // Shift is ignored here. Unless the range is whole columns, the cells below move up
            // within its columns, where Excel would honour xlShiftToLeft.
            if (ColonnesEntieres && !LignesEntieres) Decaler(false, Column, -NbColonnes);
            else Decaler(true, Row, -NbLignes);
        }

        /// <summary>
        /// Shift and CopyOrigin are ignored here, so inserted cells are empty and do not take the
        /// neighbouring format that Excel copies by default.
        /// </summary>
        public void Insert(object Shift = null, object CopyOrigin = null)
        {
            if (ColonnesEntieres && !LignesEntieres) Decaler(false, Column, NbColonnes);
            else Decaler(true, Row, NbLignes);
        }

        // Décale les cellules de la bande de la plage à partir de `debut` : n > 0 insère, n < 0 supprime.
        private void Decaler(bool lignes, int debut, int n)
        {
            var cellules = _ws.Cellules.ToList();
            _ws.Cellules.Clear();
            foreach (var kv in cellules)
            {
                int r = kv.Key.Row, c = kv.Key.Col;
                bool dansBande = lignes ? c >= Column && c <= LastCol : r >= Row && r <= LastRow;
                int pos = lignes ? r : c;
                if (dansBande && pos >= debut)
                {
                    if (n < 0 && pos < debut - n) continue;
                    pos += n;
                }
                _ws.Cellules[lignes ? (pos, c) : (r, pos)] = kv.Value;
            }
        }

        // ---------------- Copier / coller ----------------

        public void Copy(object Destination = null)
        {
            if (Destination is Range cible) cible.Coller(this, XlPasteType.xlPasteAll);
            else _ws.Application.Clipboard = this;
        }

        public void PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, object Operation = null, object SkipBlanks = null, object Transpose = null)
        {
            // Operation, SkipBlanks and Transpose are ignored here, unlike Excel.
            var source = _ws.Application.Clipboard ?? throw new COMException("Rien à coller.");
            Coller(source, Paste);
        }

        private void Coller(Range source, XlPasteType type)
        {
            var copies = source.Existantes().Select(kv => (kv.Key.Row - source.Row, kv.Key.Col - source.Column, kv.Value.Clone())).ToList();
            if (type == XlPasteType.xlPasteAll)
                new Range(_ws, Row, Column, Row + source.NbLignes - 1, Column + source.NbColonnes - 1).Clear();
            foreach (var (dr, dc, copie) in copies)
            {
                var cell = Cellule(Row + dr, Column + dc, true);
                // Formulas are pasted unchanged, without Excel's adjustment of relative
                // references. xlPasteValues also copies the formula rather than only its result,
                // and empty source cells leave their targets untouched unless xlPasteAll cleared
                // them.
                if (type != XlPasteType.xlPasteFormats) { cell.Value = copie.Value; cell.Formula = copie.Formula; }
                if (type != XlPasteType.xlPasteValues) foreach (var f in copie.Formats) cell.Formats[f.Key] = f.Value;
            }
        }

        // ---------------- Recherche ----------------

        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
                          XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null,
                          object SearchFormat = null)
        {
            string cherche = What?.ToString() ?? "";
            // A null LookAt or LookIn means partial match in values here, while Excel reuses the
            // previous search's settings. After is ignored, so the search begins at the first
            // cell.
            bool entier = Equals(LookAt, XlLookAt.xlWhole);
            bool formules = Equals(LookIn, XlFindLookIn.xlFormulas);
            var cellules = Existantes();
            if (Equals(SearchOrder, XlSearchOrder.xlByColumns))
                cellules = cellules.OrderBy(kv => kv.Key.Col).ThenBy(kv => kv.Key.Row).ToList();
            if (SearchDirection == XlSearchDirection.xlPrevious) cellules.Reverse();
            foreach (var kv in cellules)
            {
                string texte = formules && kv.Value.Formula != null ? kv.Value.Formula : Convert.ToString(kv.Value.Value, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(texte)) continue;
                // Only a lone "*" acts as a wildcard here; other patterns such as "?" are matched
                // as literal text, unlike Excel.
                bool trouve = cherche == "*"
                    || (entier ? string.Equals(texte, cherche, StringComparison.OrdinalIgnoreCase)
                               : texte.IndexOf(cherche, StringComparison.OrdinalIgnoreCase) >= 0);
                if (trouve) return new Range(_ws, kv.Key.Row, kv.Key.Col, kv.Key.Row, kv.Key.Col);
            }
            return null;
        }

        // ---------------- Adresses ----------------

        public string Address => get_Address();

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
                                  XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            // ReferenceStyle and RelativeTo are ignored, so R1C1 still gives A1 notation. A whole
            // column is written with row numbers, where Excel gives "$A:$A".
            bool ligneAbs = RowAbsolute == null || Convert.ToBoolean(RowAbsolute);
            bool colAbs = ColumnAbsolute == null || Convert.ToBoolean(ColumnAbsolute);
            string Ref(int r, int c) => (colAbs ? "$" : "") + Lettres(c) + (ligneAbs ? "$" : "") + r;
            string adresse = Ref(Row, Column) + (NbLignes == 1 && NbColonnes == 1 ? "" : ":" + Ref(LastRow, LastCol));
            return External != null && Convert.ToBoolean(External) ? $"[{_ws.Workbook.Name}]{_ws.Name}!{adresse}" : adresse;
        }

        private static string Lettres(int col)
        {
            string s = "";
            for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        private static readonly Regex Reference = new Regex(@"^\$?([A-Za-z]*)\$?(\d*)$");

        /// <summary>"A1", "$A$1:$C$3", "A:C" (colonnes entières), "1:3" (lignes entières).</summary>
        internal static Range Parse(Worksheet ws, string adresse)
        {
            // Comma unions such as "A1,C3" fail here with a COMException, while Excel returns a
            // multi-area range.
            string[] parts = adresse.Split(':');
            var refs = parts.Select(p => Reference.Match(p.Trim())).ToList();
            if (parts.Length > 2 || refs.Any(m => !m.Success || m.Groups[1].Value + m.Groups[2].Value == ""))
                throw new COMException("Adresse de plage invalide : " + adresse);
            int Col(Match m) => m.Groups[1].Value.ToUpperInvariant().Aggregate(0, (acc, ch) => acc * 26 + ch - 'A' + 1);
            int Ligne(Match m) => int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            Match d = refs[0], f = refs[refs.Count - 1];
            int r1 = d.Groups[2].Value == "" ? 1 : Ligne(d), r2 = f.Groups[2].Value == "" ? Worksheet.MaxRows : Ligne(f);
            int c1 = d.Groups[1].Value == "" ? 1 : Col(d), c2 = f.Groups[1].Value == "" ? Worksheet.MaxCols : Col(f);
            return new Range(ws, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
        }
    }

    public class Interior
    {
        private readonly Range _range;
        internal Interior(Range range) { _range = range; }

        // Sans remplissage, Excel lit le blanc (16777215).
        public dynamic Color
        {
            get => _range.LireFormat("Interior.Color", 16777215d);
            set => _range.EcrireFormat("Interior.Color", value);
        }
    }

    public class Font
    {
        private readonly Range _range;
        internal Font(Range range) { _range = range; }

        public dynamic Color
        {
            get => _range.LireFormat("Font.Color", 0d);
            set => _range.EcrireFormat("Font.Color", value);
        }

        public dynamic Bold
        {
            get => _range.LireFormat("Font.Bold", false);
            set => _range.EcrireFormat("Font.Bold", value);
        }
    }
}
