/*
 * Runs the Rappro_CA command from the Excel add-in. It turns off screen updating, alerts and
 * automatic calculation, then checks that the active sheet is the expected matrix by reading cell
 * A3. If so, it shows a modal WPF form and reads that form's static ResumeProcess flag. Each
 * return path restores the three settings, and the path that continues also forces a full
 * recalculation.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using System.Windows;
using System.Windows.Forms;
using Newtonsoft.Json;
using Application = Microsoft.Office.Interop.Excel.Application;
using Cursor = System.Windows.Input.Cursor;
using Outils_Excel___Zalteno.WPF_UserForms;

namespace Outils_Excel___Zalteno.Fonctions
{
    internal class Rappro_CA
    {
        public void RunRapproCA()
        {
            var Myapp = Globals.ThisAddIn.Application;
            Myapp.ScreenUpdating = false;
            Myapp.Calculation = XlCalculation.xlCalculationManual;
            Myapp.DisplayAlerts = false;
            // The "as" cast gives null when the active sheet is not a Worksheet, such as a chart
            // sheet.
            var ActiveWorkSheet = Myapp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;

            if (ActiveWorkSheet == null)
            {
                Myapp.ScreenUpdating = true;
                Myapp.DisplayAlerts = true;
                Myapp.Calculation = XlCalculation.xlCalculationAutomatic;
                return;
            }

            var A3 = ActiveWorkSheet.Range["A3"].Value2;
            // An empty A3 gives a null Value2, which becomes an empty string and then fails the
            // marker check below.
            string cellA3Value = A3?.ToString() ?? string.Empty;

            // The comparison is exact and case-sensitive, so an extra space or different casing is
            // rejected.
            if (cellA3Value != "Nombre de drive :")
            {
                System.Windows.MessageBox.Show("Matrice non trouvé, veuillez vous rendre sur la page principale de la matrice 'Contrôle CA'");
                Myapp.ScreenUpdating = true;
                Myapp.DisplayAlerts = true;
                Myapp.Calculation = XlCalculation.xlCalculationAutomatic;
                return;
            }

            WPF_UserForms.Rappro_CA ui = new WPF_UserForms.Rappro_CA();
            ui.ShowDialog();

            // The form sets this static flag before ShowDialog returns.
            if (!WPF_UserForms.Rappro_CA.ResumeProcess)
            {
                Myapp.ScreenUpdating = true;
                Myapp.DisplayAlerts = true;
                Myapp.Calculation = XlCalculation.xlCalculationAutomatic;
                return;
            }

            Myapp.DisplayAlerts = true;
            Myapp.ScreenUpdating = true;
            Myapp.Calculation = XlCalculation.xlCalculationAutomatic;
            // Calculation was manual during the run, so formulas are recalculated here.
            Myapp.CalculateFull();
        }
    }
}
