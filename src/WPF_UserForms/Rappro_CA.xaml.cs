/*
 * Lets the user pick up to four single-sheet Excel reports (a store file and up to three drive
 * files) and rewrites each one into a fixed sheet of the workbook that was active when processing
 * started. On construction, cell B3 of the active sheet decides how many drive pickers are shown
 * and how tall the window is. Each pick button stores a path in a public field and shows the file
 * name. Confirm_Click clears sheets 2 to 5 for the filled slots and passes each path to
 * TraitementDoc in slot order, stopping at the first false. The static ResumeProcess flag tells
 * the caller how the dialog ended.
 */
namespace Outils_Excel___Zalteno.WPF_UserForms
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Markup;
    using System.Windows.Media;
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class Rappro_CA : System.Windows.Window
    {
        /// <summary>
        /// Static so the opener can read it after Close. It is set true only at the end of
        /// Confirm_Click, and false on Cancel or when B3 holds no expected value.
        /// </summary>
        public static bool ResumeProcess;
        public Rappro_CA()
        {
            this.InitializeComponent();
            // ajustwindow uses the named controls Drive1 to Drive3, so it must run after
            // InitializeComponent has created them.
            this.ajustwindow();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ResumeProcess = false;
            this.Close();
        }

        /// <summary>
        /// Each field holds a path from SelectFiles or the empty string, and Confirm_Click skips
        /// any slot left empty.
        /// </summary>
        public string magasinPath = string.Empty;
        public string drivePath = string.Empty;
        public string drive2Path = string.Empty;
        public string drive3Path = string.Empty;

        /// <summary>
        /// Returns the chosen full path, or the empty string when the dialog is cancelled or the
        /// extension is not one of the four Excel ones. The argument only goes into the title.
        /// </summary>
        private string SelectFiles(string etablissement)
        {
            OpenFileDialog dialog = new OpenFileDialog();

            dialog.Title = $"Sélectionner TRA PAR RAYON {etablissement} - Excel";
            dialog.Filter = "Fichiers Excel (*.xlsx;*.xls;*.xlsm;*.xlsb)|*.xlsx;*.xls;*.xlsm;*.xlsb|Tous les fichiers (*.*)|*.*";
            dialog.Multiselect = false;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The "all files" filter lets any file be chosen, hence this check. Lowering the
                // case lets ".XLSX" pass as well.
                string fileExtension = Path.GetExtension(dialog.FileName).ToLower();
                string[] allowedExtensions = { ".xlsx", ".xls", ".xlsm", ".xlsb" };

                if (allowedExtensions.Contains(fileExtension))
                {
                    return dialog.FileName;
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Merci de sélectionner un fichier d'un format Excel");
                    return string.Empty;
                }
            }

            return string.Empty;
        }

        private void Button_Click1(object sender, System.Windows.RoutedEventArgs e)
        {
            // The label and the field are both reset before the dialog opens, so cancelling drops
            // any earlier choice for this slot.
            this.Path1.Text = "";
            magasinPath = SelectFiles("Magasin");
            if (magasinPath != string.Empty)
            {
                string fileName = System.IO.Path.GetFileName(magasinPath);
                BrushConverter converter = new BrushConverter();
                // A successful pick shows the file name with a check mark, in the colour given by
                // this hex code.
                this.Path1.Foreground = (Brush)converter.ConvertFrom("#92D050");
                this.Path1.Text = $"✔ {fileName}";
            }
        }

        private void Button_Click2(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Path2.Text = "";
            // Same flow as Button_Click1, for the first drive slot.
            drivePath = SelectFiles("Drive");
            if (drivePath != string.Empty)
            {
                string fileName = System.IO.Path.GetFileName(drivePath);
                BrushConverter converter = new BrushConverter();
                this.Path2.Foreground = (Brush)converter.ConvertFrom("#92D050");
                this.Path2.Text = $"✔ {fileName}";
            }
        }

        private void Button_Click3(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Path3.Text = "";
            // Same flow as Button_Click1, for the second drive slot.
            drive2Path = SelectFiles("Drive 2");
            if (drive2Path != string.Empty)
            {
                string fileName = System.IO.Path.GetFileName(drive2Path);
                BrushConverter converter = new BrushConverter();
                this.Path3.Foreground = (Brush)converter.ConvertFrom("#92D050");
                this.Path3.Text = $"✔ {fileName}";
            }
        }

        private void Button_Click4(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Path4.Text = "";
            // Same flow as Button_Click1, for the third drive slot.
            drive3Path = SelectFiles("Drive 3");
            if (drive3Path != string.Empty)
            {
                string fileName = System.IO.Path.GetFileName(drive3Path);
                BrushConverter converter = new BrushConverter();
                this.Path4.Foreground = (Brush)converter.ConvertFrom("#92D050");
                this.Path4.Text = $"✔ {fileName}";
            }
        }

        private void Confirm_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Excel.Application app = Globals.ThisAddIn.Application;
            if (magasinPath != string.Empty)
            {
                // The slot order fixes the target sheet: store to 2, drive to 3, drive 2 to 4,
                // drive 3 to 5. ClearContents keeps the target's formats, and PasteSpecial later
                // overwrites the cells.
                app.Worksheets[2].UsedRange.ClearContents();
                // On false, TraitementDoc has already closed the dialog, so the later slots are
                // skipped and ResumeProcess is not set to true.
                if (!TraitementDoc(magasinPath, 2)) return;
            }
            if (drivePath != string.Empty)
            {
                app.Worksheets[3].UsedRange.ClearContents();
                if (!TraitementDoc(drivePath, 3)) return;
            }
            if (drive2Path != string.Empty)
            {
                app.Worksheets[4].UsedRange.ClearContents();
                if (!TraitementDoc(drive2Path, 4)) return;
            }
            if (drive3Path != string.Empty)
            {
                app.Worksheets[5].UsedRange.ClearContents();
                if (!TraitementDoc(drive3Path, 5)) return;
            }

            // Records the run through the add-in's ApplicationInsight helper before success is
            // flagged.
            Fonctions.ApplicationInsights.ApplicationInsight("Automatisation_CA", 1);
            ResumeProcess = true;
            this.Close();
        }

        // Faux quand le traitement est abandonné (fichier à plusieurs feuilles) : les fichiers suivants ne sont pas traités.
        private bool TraitementDoc(string path, long sheetIndex)
        {
            // Declared outside the try so that the catch can close the source workbook and remove
            // the working copy.
            Excel.Workbook wb = null;
            Excel.Worksheet worksheet = null;
            try
            {
                Excel.Application app = Globals.ThisAddIn.Application;
                // Captured before Open, because opening the source makes it the active workbook.
                // The copy and the targets belong to this one.
                Excel.Workbook workbook = app.ActiveWorkbook;

                // The third argument opens the source read-only.
                wb = app.Workbooks.Open(path, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                // Only a source with a single sheet is accepted.
                if (wb.Sheets.Count > 1)
                {
                    System.Windows.Forms.MessageBox.Show("Votre fichier comporte plusieurs feuilles de calcul - Traitement abandonné");
                    wb.Close(false);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                    // Abandoning also closes the dialog, so ResumeProcess keeps the value it had.
                    this.Close();
                    return false;
                }

                Excel.Worksheet temp = wb.Sheets[1];
                // Copying with After places the copy last in the target workbook and makes it the
                // active sheet, which is what the next line reads.
                temp.Copy(After: workbook.Sheets[workbook.Sheets.Count]);
                worksheet = workbook.ActiveSheet;
                // The sheet is found again later as "Temp"; Excel sheet names match regardless of
                // case.
                worksheet.Name = "temp";

                // close excel file
                if (wb != null)
                {
                    // close temp file
                    wb.Close(false);
                    // Releases the COM reference to the source workbook. Setting wb to null keeps
                    // the catch from closing it a second time.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                    wb = null;
                }

                // remove empty col A
                Excel.Range allCells = worksheet.Cells;
                // Formats and merged areas from the source are dropped, leaving only values for
                // the column and row deletions that follow.
                allCells.ClearFormats();

                allCells.UnMerge();
                worksheet.Columns["A:A"].Delete();
                
                // Finds the first non-blank cell of the new column A, searching by rows. Rows
                // above it are deleted so the header becomes row 1; for example, a first value in
                // row 5 removes rows 1:4.
                Excel.Range removeCell = worksheet.Columns[1].Find("*", Excel.XlFindLookIn.xlValues,Excel.XlLookAt.xlWhole,Excel.XlSearchOrder.xlByRows,Excel.XlSearchDirection.xlNext);
                if (removeCell.Row > 1 && removeCell != null)
                {
                    worksheet.Rows["1:" + (removeCell.Row - 1).ToString()].Delete();
                }
                
                // "Total général" marks the end of the data, and every row after it up to row
                // 100000 is deleted.
                Excel.Range row = worksheet.Columns[1].Find("Total général", Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlWhole, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext);
                if(row != null)
                {
                    worksheet.Rows[row.Row + 1 + ":100000"].Delete();
                }

                worksheet.Rows["1:" + (row.Row + 1)].UseStandardHeight = true;

                // remove empty col B -> K
                worksheet.Columns["B:K"].Delete();
                worksheet.Range["B1"].Value = "TVA";
                worksheet.Columns["C:C"].Delete();
                // remove already known info from first sheet
                worksheet.Columns["D:H"].Delete();
                worksheet.Columns["E:H"].Delete();

                worksheet.Range["A1:AZ1"].Font.Bold = true;
                worksheet.Range["A1:AZ1"].HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;

                // supp magasin
                Excel.Range totalGeneralRow = worksheet.Columns[1].Find("Total général", Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlWhole, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext);

                // Walks upward so that a deletion cannot shift a row that has not been checked
                // yet. Rows with a blank TVA cell are removed, and the six rows just above the
                // total are left alone. For example, a total in row 40 checks rows 34 down to 1.
                for (int i = totalGeneralRow.Row - 6; i >= 1; i--)
                {
                    if (string.IsNullOrWhiteSpace(worksheet.Cells[i, 2].Value?.ToString()))
                    {
                        worksheet.Rows[i].Delete();
                    }
                }

                Excel.Range totalRayonsRow = worksheet.Columns[1].Find("Total rayons", Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlWhole, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext);

                // Fills blanks in column A from the row above, from row 2 through the "Total
                // rayons" row. Going top-down lets one value fill a whole run of blanks.
                for (int i = 2; i <= totalRayonsRow.Row; i++)
                {
                    if (string.IsNullOrWhiteSpace(worksheet.Cells[i, 1].Value?.ToString()))
                    {
                        worksheet.Cells[i, 1].Value = worksheet.Cells[i-1, 1].Value;
                    }
                }

                // The new column A receives the codes, which moves the labels to B and TVA to C.
                worksheet.Columns["A:A"].Insert();
                worksheet.Range["A1"].Value = "CODE";
                worksheet.Range["A1"].Font.Bold = true;
                // Splits each label into a code and a name. If the third character of the trimmed
                // text is a digit, the code is three characters and the name starts at index 4;
                // otherwise the code is two characters and the name starts at index 3. For
                // example, "123 FRUITS" gives "123" and "FRUITS".
                for (int i = 2; i <= totalRayonsRow.Row - 1; i++)
                {
                    int length = worksheet.Cells[i, 2].Value.Length;
                    if (char.IsDigit(worksheet.Cells[i,2].Value.ToString().Trim()[2]))
                    {
                        worksheet.Cells[i,1].Value = worksheet.Cells[i,2].Value.Substring(0, 3);
                        worksheet.Cells[i, 2].Value = worksheet.Cells[i, 2].Value.Substring(4, length - 4);
                    }
                    else
                    {
                        worksheet.Cells[i, 1].Value = worksheet.Cells[i, 2].Value.Substring(0, 2);
                        worksheet.Cells[i,2].Value = worksheet.Cells[i, 2].Value.Substring(3, length - 3);
                    }
                }

                // insert new empty line between code and total
                worksheet.Rows[$"{totalRayonsRow.Row}:{totalRayonsRow.Row}"].Insert();

                // After the column insert, "Total général" is found in column B, and the "Ecart"
                // row goes directly below it.
                Excel.Range lastRow = worksheet.Columns[2].Find("Total général", Excel.XlFindLookIn.xlValues, Excel.XlLookAt.xlWhole, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext);
                worksheet.Cells[lastRow.Row + 1, 2].Value = "Ecart :";
                // The formula is the total minus the sum of rows 1 to total−6, minus rows total−3
                // and total−2. For example, a total in row 50 gives =$D$50-SUM(D1:D44)-D47-D48.
                worksheet.Cells[lastRow.Row + 1, 4].Formula = $"={worksheet.Cells[lastRow.Row, 4].Address}-SUM(D1:D{lastRow.Row-6})-D{lastRow.Row-3}-D{lastRow.Row-2}";
                worksheet.Cells[lastRow.Row + 1, 5].Formula = $"={worksheet.Cells[lastRow.Row, 5].Address}-SUM(E1:E{lastRow.Row-6})-E{lastRow.Row-3}-E{lastRow.Row-2}";
                worksheet.Cells[lastRow.Row + 1, 6].Formula = $"={worksheet.Cells[lastRow.Row, 6].Address}-SUM(F1:F{lastRow.Row-6})-F{lastRow.Row-3}-F{lastRow.Row-2}";

                worksheet.Range[$"B{lastRow.Row + 1}:F{lastRow.Row + 1}"].Font.Color = Excel.XlRgbColor.rgbRed;
                // The format "0" shows the gaps as whole numbers.
                worksheet.Range[$"D{lastRow.Row + 1}:F{lastRow.Row + 1}"].NumberFormat = "0";

                worksheet.Columns["A:K"].EntireColumn.AutoFit();

                // add tva
                worksheet.Cells[lastRow.Row + 3, 2].Value = "TAUX";
                worksheet.Cells[lastRow.Row + 3, 3].Value = "CODES";
                worksheet.Cells[lastRow.Row + 4, 2].Value = 0;
                worksheet.Cells[lastRow.Row + 5, 2].Value = 2.1;
                worksheet.Cells[lastRow.Row + 6, 2].Value = 5.5;
                worksheet.Cells[lastRow.Row + 7, 2].Value = 10;
                worksheet.Cells[lastRow.Row + 8, 2].Value = 20;

                for (int i = lastRow.Row + 4; i <= lastRow.Row + 8; i++)
                {
                    // Joins with ";" the column A codes of rows 2 to total whose TVA (column C)
                    // equals this row's rate; TRUE skips the empty results of the IF. Formula2
                    // lets Excel evaluate the IF over the whole range as an array.
                    worksheet.Cells[i, 3].Formula2 = $"=TEXTJOIN(\";\",TRUE,IF($C$2:$C${lastRow.Row}={worksheet.Cells[i,2].Address},$A$2:$A${lastRow.Row},\"\"))";
                }


                // --- Recap Sheets
                Excel.Worksheet recapWorksheet = workbook.Worksheets["Temp"];
                Excel.Worksheet destinationSheet = workbook.Worksheets[sheetIndex];
                recapWorksheet.Cells.Copy();
                destinationSheet.Cells.PasteSpecial(Excel.XlPasteType.xlPasteAll);
                recapWorksheet.Delete();

                // Reselects the first sheet so that the workbook ends on it rather than on a
                // target sheet.
                workbook.Sheets[1].Select();
            }
            catch
            {
                // Le fichier source est refermé et la copie de travail retirée, pour ne pas gêner le traitement suivant.
                if (wb != null) { wb.Close(false); System.Runtime.InteropServices.Marshal.ReleaseComObject(wb); }
                // worksheet is still null if the failure happened before the copy was made.
                worksheet?.Delete();
                System.Windows.Forms.MessageBox.Show($"Erreur sur le traitement du document {Path.GetFileName(path)}.");
            }
            // A caught error also reaches this line, so Confirm_Click carries on with the next
            // file.
            return true;
        }

        private void ajustwindow()
        {
            // A chart sheet fails the cast and yields null; the window then keeps the layout from
            // its markup.
            Excel.Worksheet worksheet = Globals.ThisAddIn.Application.ActiveSheet as Excel.Worksheet;
            if (worksheet == null)
                return;

            Excel.Range driveCountCell = worksheet.Range["B3"];
            // A numeric cell holding 2 is read as a double and converts to "2", which matches the
            // cases below.
            string existingDrive = driveCountCell.Value2?.ToString() ?? "";
            switch (existingDrive)
            {
                // Each case shows that many drive pickers and sets the window height to match.
                case "0":
                    this.Drive1.Visibility = Visibility.Hidden;
                    this.Drive2.Visibility = Visibility.Hidden;
                    this.Drive3.Visibility = Visibility.Hidden;
                    this.Height = 280;
                    break;
                case "1":
                    this.Drive1.Visibility = Visibility.Visible;
                    this.Drive2.Visibility = Visibility.Hidden;
                    this.Drive3.Visibility = Visibility.Hidden;
                    this.Height = 380;
                    break;
                case "2":
                    this.Drive1.Visibility = Visibility.Visible;
                    this.Drive2.Visibility = Visibility.Visible;
                    this.Drive3.Visibility = Visibility.Hidden;
                    this.Height = 475;
                    break;
                case "3":
                    this.Drive1.Visibility = Visibility.Visible;
                    this.Drive2.Visibility = Visibility.Visible;
                    this.Drive3.Visibility = Visibility.Visible;
                    this.Height = 550;
                    break;
                // Any other value, including an empty cell, is taken to mean that the active sheet
                // is not the expected one.
                default:
                    System.Windows.Forms.MessageBox.Show("Matrice non trouvé, veuillez vous rendre sur la page principale de la matrice 'Contrôle CA'");
                    ResumeProcess = false;
                    // Appelée depuis le constructeur : une fenêtre WPF fermée avant d'être montrée ne peut plus l'être
                    // (ShowDialog lèverait), elle se ferme donc dès son chargement.
                    this.Loaded += (s, e) => this.Close();
                    break;
            }
        }
    }
}
