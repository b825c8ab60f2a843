/*
 * Provides a WPF dialog that gathers a closing date and up to three Excel ranges, then hands them
 * to the caller through static fields that stay readable after the window closes. Confirm_Click
 * parses the date box and sets ResumeProcess to true only when parsing succeeds, while
 * Cancel_Click sets it to false. Each range button hides the dialog, asks Excel for a cell
 * selection, shows the dialog again and stores the chosen Range. The date box puts "JJ/MM/AAAA"
 * back as a placeholder when left empty and inserts slashes while the user types.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = Microsoft.Office.Interop.Excel.Application;
using MessageBox = System.Windows.MessageBox;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    /// <summary>
    /// Logique d'interaction pour OpenSheet.xaml
    /// </summary>
    public partial class OpenSheet : System.Windows.Window
    {
        /// <summary>
        /// Read by the caller after the dialog closes: true only after a date parsed successfully
        /// in Confirm_Click. Being static, these fields are not reset by the constructor, so values
        /// from an earlier dialog stay until overwritten.
        /// </summary>
        public static bool ResumeProcess = false;
        public static DateTime ClotureDate;
        public static Microsoft.Office.Interop.Excel.Range Plage1 = null;
        public static Microsoft.Office.Interop.Excel.Range Plage2 = null;
        public static Microsoft.Office.Interop.Excel.Range Plage3 = null;

        public OpenSheet()
        {
            InitializeComponent();
        }

        // ================= COLLECTION DES CONTROLS =================

        // OptionnalSetting
        private void ToggleOptionnalSettings_Click(object sender, RoutedEventArgs e)
        {
            if (OptionnalSetting.Visibility == Visibility.Collapsed)
            {
                OptionnalSetting.Visibility = Visibility.Visible;
                // The arrow glyph lives inside the button's control template, so it must be looked
                // up through the template rather than by a field name.
                var arrowTextBlock = Arrow.Template.FindName("TextBlock", Arrow) as TextBlock;
                arrowTextBlock.Text = "▲";
                // 425 leaves room for the optional section, and 275 fits the window once it is
                // collapsed again.
                Height = 425;
            }
            else
            {
                OptionnalSetting.Visibility = Visibility.Collapsed;
                var arrowTextBlock = Arrow.Template.FindName("TextBlock", Arrow) as TextBlock;
                arrowTextBlock.Text = "▼";
                Height = 275;
            }
        }

        // ================= FONCTIONS BTN =================
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ResumeProcess = false;
            Close();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DateTime validDate;

            // TryParse follows the current culture, so whether "15/03/2024" is read as day/month
            // depends on the machine's settings.
            if (DateTime.TryParse(DateTxtBox.Text, out validDate))
            {
                ClotureDate = validDate;
            }
            else
            {
                // A red border flags the bad date, and returning here keeps the window open with
                // ResumeProcess unchanged.
                BorderDateTxtBox.BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#FF2A00"));
                return;
            }

            ResumeProcess = true;
            Close();
        }

        private void Plage1_Click(object sender, RoutedEventArgs e)
        {
            Application excelApp = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Excel.Range plage1Range = null;
            // The dialog is hidden so the user can click cells in the workbook behind it.
            Hide();

            try
            {
                // Type 8 makes Excel's InputBox return a Range. On cancel it returns a boolean,
                // which the "as" cast turns into null.
                plage1Range = excelApp.InputBox(
                    "Séléctionnez une plage de cellules :",
                    "Choisir une plage",
                    Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing,
                    Type.Missing, 8
                ) as Microsoft.Office.Interop.Excel.Range;
            }
            catch { Show(); return; }

            // The dialog is shown again on every path, so a cancel or an exception never leaves it
            // hidden.
            if (plage1Range == null) { Show(); return; } // Null the choose was canceled

            Show();
            BorderAddPlage1.Visibility = Visibility.Visible;
            // Non-absolute A1 style gives text such as "B2:D10" rather than "$B$2:$D$10".
            AddPlage1.Text = plage1Range.get_Address(false, false, XlReferenceStyle.xlA1);

            Plage1 = plage1Range;
        }
        private void Plage2_Click(object sender, RoutedEventArgs e)
        {
            Application excelApp = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Excel.Range plage2Range = null;
            Hide();

            try
            {
                plage2Range = excelApp.InputBox(
                    "Séléctionnez une plage de cellules :",
                    "Choisir une plage",
                    Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing,
                    Type.Missing, 8
                ) as Microsoft.Office.Interop.Excel.Range;
            }
            catch { Show(); return; }

            if (plage2Range == null) { Show(); return; } // Null the choose was canceled

            Show();
            BorderAddPlage2.Visibility = Visibility.Visible;
            AddPlage2.Text = plage2Range.get_Address(false, false, XlReferenceStyle.xlA1);

            Plage2 = plage2Range;
        }
        private void Plage3_Click(object sender, RoutedEventArgs e)
        {
            Application excelApp = Globals.ThisAddIn.Application;
            Microsoft.Office.Interop.Excel.Range plage3Range = null;
            Hide();

            try
            {
                plage3Range = excelApp.InputBox(
                    "Séléctionnez une plage de cellules :",
                    "Choisir une plage",
                    Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing,
                    Type.Missing, 8
                ) as Microsoft.Office.Interop.Excel.Range;
            }
            catch { Show(); return; }

            if (plage3Range == null) { Show(); return; } // Null the choose was canceled

            Show();
            BorderAddPlage3.Visibility = Visibility.Visible;
            AddPlage3.Text = plage3Range.get_Address(false, false, XlReferenceStyle.xlA1);

            Plage3 = plage3Range;
        }

        // ================= FOCUS FIELDS EVENT =================

        private void DateFocus(object sender, RoutedEventArgs e)
        {
            // Clears the placeholder on focus so that it never reaches the slash-formatting logic
            // as real input.
            if (DateTxtBox.Text == "JJ/MM/AAAA")
                DateTxtBox.Text = "";
        }

        private void DateLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(DateTxtBox.Text))
                DateTxtBox.Text = "JJ/MM/AAAA";
        }

        // ================= ADD / verif Event Field =================

        private void DateTxtBox_Change(object sender, TextChangedEventArgs e)
        {
            // Setting the placeholder back in DateLostFocus raises TextChanged, and this early
            // return leaves that text unformatted.
            if (DateTxtBox.Text == "JJ/MM/AAAA")
                return;

            BorderDateTxtBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));
            int caretIndex = DateTxtBox.CaretIndex; // garde la position du curseur

            // Slashes are stripped and then reinserted at fixed positions, so text that is typed,
            // deleted or pasted ends up in the same DD/MM/YYYY shape.
            string rawText = DateTxtBox.Text.Replace("/", "");

            if (string.IsNullOrEmpty(rawText))
            {
                return;
            }

            string formatted = rawText;
            if (rawText.Length > 2)
                formatted = formatted.Insert(2, "/");

            // The index is 5 because the first inserted slash has already shifted the text. For
            // example, "15032024" becomes "15/032024" and then "15/03/2024".
            if (rawText.Length > 4)
                formatted = formatted.Insert(5, "/");

            // --- Calcul de la nouvelle position du curseur ---
            int newCaretIndex = caretIndex;

            // Si on vient d'ajouter un `/` automatiquement
            if ((caretIndex == 2 || caretIndex == 5) && !DateTxtBox.Text.Contains("/"))
                newCaretIndex += 1;

            // Toujours avancer le curseur après un slash pour qu’il ne reste pas bloqué
            if (caretIndex == 3 || caretIndex == 6)
                newCaretIndex += 1;

            // Assigning Text would raise TextChanged again and re-enter this handler, so the
            // handler is detached while the text is written. Example: typing "123" with the caret
            // at 3 gives "12/3", and the caret moves from 3 to 4, behind the new slash.
            DateTxtBox.TextChanged -= DateTxtBox_Change;
            DateTxtBox.Text = formatted.Length > 10 ? formatted.Substring(0, 10) : formatted;
            // The clamp keeps the caret inside the text after truncation to 10 characters or after
            // a shorter result.
            DateTxtBox.CaretIndex = Math.Min(newCaretIndex, DateTxtBox.Text.Length);
            DateTxtBox.TextChanged += DateTxtBox_Change;
        }
    }
}
