// Aide des tests : le complément chargé une fois dans le stand-in d'Excel, comme l'hôte (examples/ExcelHost) le charge.
using Outils_Excel___Zalteno;
using Outils_Excel___Zalteno.Fonctions.JSON;
using System;
using System.IO;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Outils_Excel___Zalteno.Tests
{
    internal static class Hote
    {
        /// <summary>
        /// Created once and shared by every test; the assembly attribute above turns off parallel
        /// tests, so it is never built twice.
        /// </summary>
        private static ThisAddIn _complement;

        public static Excel.Application Excel { get; private set; }

        public static ThisAddIn Complement
        {
            get
            {
                if (_complement == null)
                {
                    // Excel gets one workbook before the add-in is built on it.
                    Excel = new Excel.Application();
                    Excel.Workbooks.Add();
                    _complement = new ThisAddIn(Excel);
                }
                return _complement;
            }
        }

        /// <summary>
        /// The shortcut file lives under LocalApplicationData, in Apps\2.0\Shortcuts.json.
        /// </summary>
        public static string RaccourcisJson => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0", "Shortcuts.json");

        public static void EcrireRaccourcis(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RaccourcisJson));
            File.WriteAllText(RaccourcisJson, json);
            // Called after every write, before any test reads shortcuts through JsonReader.
            JsonReader.Invalidate();
        }
    }
}
