// Stand-in for the VBA editor's object model (Microsoft.Vbe.Interop, VBIDE): a workbook's modules, their code kept as lines in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ProcKind { vbext_pk_Proc = 0, vbext_pk_Let = 1, vbext_pk_Set = 2, vbext_pk_Get = 3 }
    public enum vbext_ComponentType { vbext_ct_StdModule = 1 }

    public class VBProject
    {
        public VBComponents VBComponents { get; } = new VBComponents();
    }

    public class VBComponents
    {
        private readonly List<VBComponent> _items = new List<VBComponent>();

        // Comme dans VBA, un module inconnu est une erreur.
        public VBComponent Item(object Index) => (Index is string nom
            ? _items.FirstOrDefault(c => string.Equals(c.Name, nom, StringComparison.OrdinalIgnoreCase))
            : _items.ElementAtOrDefault(Convert.ToInt32(Index) - 1)) ?? throw Office.Interop.Excel.Workbooks.IndexHorsPlage(Index);

        public VBComponent Add(vbext_ComponentType ComponentType)
        {
            var composant = new VBComponent { Name = "Module" + (_items.Count + 1) };
            _items.Add(composant);
            return composant;
        }
    }

    public class VBComponent
    {
        public string Name { get; set; }
        public CodeModule CodeModule { get; } = new CodeModule();
    }

    public class CodeModule
    {
        private readonly List<string> _lignes = new List<string>();

        public int CountOfLines => _lignes.Count;

        public string get_Lines(int StartLine, int Count) => string.Join("\r\n", _lignes.Skip(StartLine - 1).Take(Count));

        // Le texte est ajouté à la fin du module.
        public void AddFromString(string String) => _lignes.AddRange(String.TrimEnd('\r', '\n').Replace("\r\n", "\n").Split('\n'));

        public void DeleteLines(int StartLine, int Count = 1) => _lignes.RemoveRange(StartLine - 1, Count);

        // Comme dans VBA, une procédure commence sous la précédente : les lignes vides et les commentaires au-dessus
        // de sa déclaration sont à elle.
        public int get_ProcStartLine(string ProcName, vbext_ProcKind ProcKind)
        {
            int debut = Declaration(ProcName);
            while (debut > 0 && (_lignes[debut - 1].Trim().Length == 0 || _lignes[debut - 1].Trim().StartsWith("'"))) debut--;
            return debut + 1;
        }

        // Du début de la procédure à son End Sub (ou End Function).
        public int get_ProcCountLines(string ProcName, vbext_ProcKind ProcKind)
        {
            int fin = _lignes.FindIndex(Declaration(ProcName), l => Regex.IsMatch(l, @"^\s*End\s+(Sub|Function)\b", RegexOptions.IgnoreCase));
            return (fin < 0 ? _lignes.Count - 1 : fin) - get_ProcStartLine(ProcName, ProcKind) + 2;
        }

        private int Declaration(string nom)
        {
            var motif = new Regex(@"^\s*((Public|Private|Friend)\s+)?(Static\s+)?(Sub|Function)\s+" + Regex.Escape(nom) + @"\s*(\(|$)", RegexOptions.IgnoreCase);
            int index = _lignes.FindIndex(motif.IsMatch);
            return index >= 0 ? index : throw new COMException("Sub ou Function non définie : " + nom);
        }
    }
}
