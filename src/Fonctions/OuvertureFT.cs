/*
 * Renames the sheets of the active Excel workbook once the user confirms a dialog. In every sheet
 * name that contains the year before the closing date, that year becomes the closing year and
 * "(2)" is removed.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Outils_Excel___Zalteno.Fonctions
{
    partial class OuvertureFT
    {
        public class Provisions
        {
            public string Numero { get; set; }
            public string Type { get; set; }
            public string Formule { get; set; }
            public string Description { get; set; }
        }

        public void RunOuvertureFT()
        {
            OpenSheet form = new OpenSheet();
            form.ShowDialog();

            // The dialog sets this static flag; if it is not set, no sheet is renamed.
            if (!OpenSheet.ResumeProcess) return;

            Excel.Workbook classeur = Globals.ThisAddIn.Application.ActiveWorkbook;
            if (classeur == null) return;

            // Les feuilles de l'exercice N-1 prennent l'année de clôture.
            foreach (Excel.Worksheet feuille in classeur.Worksheets)
                feuille.Name = ChangeDate(feuille.Name);
        }

        private string ChangeDate(string nomFeuille)
        {
            // The closing date is read from the dialog's static state, so it holds the value from
            // the dialog just shown.
            DateTime DateCloture = OpenSheet.ClotureDate;
            string ancienneAnnee = (DateCloture.Year - 1).ToString();
            string nouvelleAnnee = DateCloture.Year.ToString();
            if (nomFeuille.Contains(ancienneAnnee))
            {
                // Every occurrence of the year is replaced. For example, with a 2024 closing date,
                // "Bilan 2023 (2)" becomes "Bilan 2024 " with its trailing space kept.
                return nomFeuille.Replace(ancienneAnnee, nouvelleAnnee).Replace("(2)", "");
            }
            else
                return nomFeuille;
        }

    }
}
