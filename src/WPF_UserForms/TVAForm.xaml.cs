/*
 * Fills a WPF dialog that either sends VAT return PDFs to Google Cloud Storage for remote
 * processing or fetches a processed JSON result and turns it into an Excel sheet. In send mode,
 * Button_Click1 picks the files and uploads them at once under a timestamped name. Confirm_Click
 * then checks the fields and passes the same object names, rebuilt by TransformFiles, to the
 * processing API. Cancel_Click rebuilds those names again to delete the uploads. In fetch mode,
 * DownloadFile saves the JSON to the temp folder, GenererTableauTVA copies the template sheets
 * into the active workbook, and WriteTVARow fills one row per period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    public partial class TVAForm : System.Windows.Window
    {
        /// <summary>
        /// Resolved against the add-in's base directory in GenererTableauTVA; a missing file there
        /// makes generation throw before Excel is touched.
        /// </summary>
        private const string TVA_TEMPLATE_FILE = "Tableau TVA v1.0.4.xlsx";
        /// <summary>
        /// First and last sheet rows that take a period. Their span, 23 - 6 + 1 = 18, matches the
        /// 18-record cap in GenererTableauTVA.
        /// </summary>
        private const int TVA_START_ROW = 6;
        private const int TVA_END_ROW = 23;
        /// <summary>
        /// Static, so the selection outlives a single dialog instance. Button_Click1 replaces it,
        /// and Confirm_Click, Cancel_Click and UploadTVAFiles all read it.
        /// </summary>
        public static List<string> selectedFilePaths = new List<string>();
        /// <summary>
        /// Only reset here, by Cancel_Click; nothing in this class sets it true.
        /// </summary>
        public static bool ResumeProcess = false;
        /// <summary>
        /// Set just before each upload and reused by TransformFiles and Cancel_Click to rebuild the
        /// same object names. It must not change between upload and confirm or cancel, or the names
        /// no longer match.
        /// </summary>
        public static DateTime Timestamp = new DateTime(2003, 12, 30, 11, 3, 0);
        /// <summary>
        /// Filled from the date field by Confirm_Click; its year and month start the subject sent
        /// to the processing API.
        /// </summary>
        public static DateTime ClotureDate = new DateTime(2003, 12, 30, 11, 3, 0);
        public string[] files;
        /// <summary>
        /// The Excel instance hosting the add-in; GenererTableauTVA writes into its active workbook
        /// and DownloadFile restores its display flags.
        /// </summary>
        private readonly ExcelApplication app = Globals.ThisAddIn.Application;

        /// <summary>
        /// Maps each JSON key of a result record to the sheet column it is written to. Columns not
        /// listed are never written, so they keep whatever the copied template holds.
        /// </summary>
        private static readonly (string Key, string Col)[] TVA_MAPPING = new (string, string)[]
        {
            ("periode",                                "A"),
            ("tva_0_export",                           "B"),
            ("tva_0",                                  "C"),
            ("tva_2_1",                                "D"),
            ("tva_5_5",                                "E"),
            ("tva_10",                                 "F"),
            ("tva_20",                                 "G"),
            ("intracom",                               "L"),
            ("tva_s_immobilisations",                  "Q"),
            ("tva_s_autres_biens_et_services",         "R"),
            ("credit_tva_anterieur",                   "U"),
            ("tva_pub",                                "Z"),
            ("tva_tvs",                                "AA"),
            ("tva_video",                              "AB"),
            ("solde_tva",                              "AC"),
        };

        /// <summary>
        /// Indexed by month minus one in FormatPeriodeFr, so it needs exactly twelve entries in
        /// calendar order.
        /// </summary>
        private static readonly string[] MOIS_FR_ABBREV = new string[]
            { "Janv", "Févr", "Mars", "Avr", "Mai", "Juin", "Juil", "Août", "Sept", "Oct", "Nov", "Déc" };

        public TVAForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the chosen paths, or an empty array when the user backs out. In fetch mode the
        /// list comes from the SelectGCPFile dialog through its static fields; in send mode it
        /// comes from a multi-select file dialog. The empty array is what tells Button_Click1 to
        /// leave the current selection as it is.
        /// </summary>
        private string[] SelectFiles()
        {
            if (RetrieveBtn.IsChecked == true)
            {
                // Static and set before the dialog is built, so the dialog sees which kind of
                // result to list.
                SelectGCPFile.TypeName = "CA3";
                SelectGCPFile fileForm = new SelectGCPFile();
                fileForm.ShowDialog();

                // The dialog reports through static fields, so they are read only after ShowDialog
                // returns.
                if (!SelectGCPFile.ResumeProcess)
                {
                    return Array.Empty<string>();
                }
                else
                {
                    return SelectGCPFile.ResultFileName;
                }
            } else if (RetrieveBtn.IsChecked == false)
            {
                // The PDF filter is only a default; "all files" stays available, which is why
                // Confirm_Click checks extensions again.
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "Sélectionner les déclarations de TVA",
                    Filter = "Fichiers PDF (*.pdf)|*.pdf|Tous les fichiers (*.*)|*.*",
                    Multiselect = true
                };

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return openFileDialog.FileNames;
                }
                else
                {
                    return Array.Empty<string>();
                }
            }
            // Reached when IsChecked is null, meaning neither mode is chosen.
            return Array.Empty<string>();
        }
        /// <summary>
        /// Picks files and, in send mode, uploads them right away. Confirm_Click then only has to
        /// hand their cloud names to the processing API.
        /// </summary>
        private async void Button_Click1(object sender, RoutedEventArgs e)
        {
            // checker si il y a une connexion internet
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                System.Windows.Forms.MessageBox.Show("Erreur : Votre connexion internet est inexistante ou instable, veuillez réessayer", "Aucune connexion", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            // An empty result leaves the previous selection, its label and the stored paths
            // untouched.
            files = SelectFiles();
            if (files.Length > 0)
            {
                Path1.Text = string.Empty;
                // Copies the array so later dialog results cannot alter the stored list.
                selectedFilePaths = [.. files];
                var fileNames = files.Select(f => System.IO.Path.GetFileName(f));
                BrushConverter converter = new();
                Path1.Foreground = (Brush)converter.ConvertFrom("#92D050");
                Path1.Text = "✔ " + String.Join(", ", fileNames);

                if (SendBtn.IsChecked == true)
                {
                    // A fresh timestamp per upload batch keeps object names apart between runs,
                    // since every name in a batch shares this prefix.
                    Timestamp = DateTime.Now;
                    try
                    {
                        // Exceptions from any single upload escape here, after UploadTVAFiles has
                        // closed its loading window.
                        await UploadTVAFiles();
                    }
                    catch (Exception ex)
                    {
                        // Envoi interrompu : la sélection est oubliée, pour que Valider ne demande pas le traitement de fichiers absents.
                        Path1.Text = "Aucun fichier sélectionné";
                        System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Validates the form, then either starts remote processing of the uploaded PDFs or
        /// downloads and lays out a result. Each failed check paints a border red and returns, so
        /// the dialog stays open for correction.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // checker si il y a une connexion internet
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                System.Windows.Forms.MessageBox.Show("Erreur : Votre connexion internet est inexistante ou instable, veuillez réessayer", "Aucune connexion", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            // MODULE : Envoyer des TVA
            if (SendBtn.IsChecked == true)
            {
                // The label text doubles as the "nothing selected" flag; it is also the state
                // Button_Click1 leaves after a failed upload.
                if (Path1.Text == "Aucun fichier sélectionné")
                {
                    BrushConverter converter = new();
                    Path1.Foreground = (Brush)converter.ConvertFrom("#FF2A00");
                    return;
                } else if (selectedFilePaths.Any(file => !System.IO.Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
                {
                    System.Windows.Forms.MessageBox.Show("Erreur : Seuls les fichiers .pdf peuvent être utilisés", "Format non autorisé", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                else if (EntTxtBox.Text == "Entreprise X" || string.IsNullOrWhiteSpace(EntTxtBox.Text))
                {
                    // The placeholder text counts as empty, the same way it does for the e-mail
                    // field below.
                    BorderEnt.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
                    return;
                }
                else if (DateTime.TryParse(DateTxtBox2.Text, out DateTime parsedDate))
                {
                    // DateTime.TryParse uses the current culture, so the accepted day and month
                    // order follows the user's regional settings.
                    ClotureDate = parsedDate;
                }
                else
                {
                    BorderDateTxtBox2.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
                    return;
                }

                if (EmailTxtBox.Text == "prenom.nom@societe.example" || string.IsNullOrWhiteSpace(EmailTxtBox.Text))
                {
                    BorderEmailTxtBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
                    return;
                }
                else
                {
                    try
                    {
                        // The subject is the closing year and month, the upper-cased company, then
                        // a fixed suffix. For example, company "x" with year-month "yyyy-MM" gives
                        // "yyyy-MM X - Récap déclarations CA3". GenererTableauTVA later cuts the
                        // text before " - Récap" out of the result file name for the sheet title.
                        await Fonctions.GoogleCloudStorageService.APIGCP(TransformFiles(selectedFilePaths.ToArray()), "TVA",
                            this.EmailTxtBox.Text, ClotureDate.ToString("yyyy") + "-" + ClotureDate.ToString("MM") + " " + this.EntTxtBox.Text.ToUpper() + " - Récap déclarations CA3");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
                        return;
                    }

                    // Shown only after the API call returned without throwing. A failure returns
                    // earlier, with the dialog still open.
                    using (EndingForm endingPopup = new EndingForm("Succès de la requête", "Vos fichiers sont en cours de traitement, vous receverez un mail lorsque celui ci est terminé !", true))
                    {
                        endingPopup.ShowDialog();
                    }
                }
            }

            // MODULE : Récupérer des TVA
            else if (RetrieveBtn.IsChecked == true)
            {
                // Vérifie qu’un fichier a été sélectionné
                if (Path1.Text != "Aucun fichier sélectionné")
                {
                    // Récupère le nom du fichier sans le chemin
                    string fileName = System.IO.Path.GetFileName(selectedFilePaths[0]);

                    // Téléchargement
                    await DownloadFile(fileName);
                }
            }
            // In fetch mode this runs even when nothing was selected or the download failed,
            // because DownloadFile reports its own errors.
            Close();
        }

        /// <summary>
        /// In send mode, deletes the objects already uploaded for the current selection before
        /// closing. Their names are rebuilt from the shared Timestamp exactly as UploadTVAFiles
        /// built them.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Suppression des fichiers importés
            if (SendBtn.IsChecked == true && Path1.Text != "Aucun fichier sélectionné")
            {
                foreach (var file in selectedFilePaths)
                {
                    // Must stay identical to the naming in UploadTVAFiles and TransformFiles, or
                    // the delete targets an object that was never written.
                    string gcpFilename = "API/Docs-TVA/" + Timestamp.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + System.IO.Path.GetFileName(file);

                    Storagedeletefile(gcpFilename);
                }
            }
            // Lets a caller that reads the static flag tell that the dialog was dismissed.
            ResumeProcess = false;
            Close();
        }

        private string[] TransformFiles(string[] inputFiles)
        {
            return inputFiles.Select(f => "gs://zalteno-extraction-ai-storage/API/Docs-TVA/" + Timestamp.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + System.IO.Path.GetFileName(f)).ToArray();
        }

        /// <summary>
        /// Uploads every selected file that exists locally while a loading window shows progress,
        /// then logs how many were sent. Exceptions from the storage service propagate to the
        /// caller once the window is closed.
        /// </summary>
        public static async Task UploadTVAFiles()
        {
            string bucketName = "zalteno-extraction-ai-storage";

            Fonctions.GoogleCloudStorageService storageService = new Fonctions.GoogleCloudStorageService(bucketName);

            int filenumber = 0;

            // Démarrer le formulaire dans un thread séparé
            LoadingForm? loadingForm = null;
            // The loading window gets its own STA thread and WinForms message loop, so it keeps
            // painting while this method awaits uploads.
            var thread = new System.Threading.Thread(() =>
            {
                loadingForm = new LoadingForm();
                System.Windows.Forms.Application.Run(loadingForm);
            });
            // WinForms forms need a single-threaded apartment. The background flag keeps the
            // thread from holding the process open.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // Polls every 50 ms until the form exists and has a window handle; before that,
            // UpdateStatus and Invoke on it cannot be used.
            while (loadingForm == null || !loadingForm.IsHandleCreated)
            {
                await System.Threading.Tasks.Task.Delay(50);
            }

            try
            {
                // Missing files are reported and skipped, so they are neither uploaded nor
                // counted.
                foreach (var localPath in selectedFilePaths)
                {
                    if (!System.IO.File.Exists(localPath))
                    {
                        System.Windows.Forms.MessageBox.Show("Le fichier " + localPath.ToString() + " spécifié n'existe pas localement.");
                        continue;
                    }
                    else
                    {
                        // Définir le fichier défini pour le frontend
                        string? filename = System.IO.Path.GetFileName(localPath)?.ToString();

                        // MAJ du status du loader
                        loadingForm.UpdateStatus("Chargement des fichiers", "Chargement de votre déclaration : " + filename);

                        // Define local path
                        string? localFilePath = localPath.ToString();

                        // Construire le nom GCP
                        string gcpFilename = "API/Docs-TVA/" + Timestamp.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + filename;

                        // Counts attempted uploads only, and that number is what goes to the
                        // telemetry call after the loop.
                        filenumber++;

                        // Upload
                        await storageService.UploadPdfOnlyAsync(localFilePath!, gcpFilename);
                    }
                }
                // Application Insight
                Fonctions.ApplicationInsights.ApplicationInsight("Automatisation_CA3", filenumber, true);
            }
            finally
            {
                // Fermer le formulaire
                if (loadingForm != null && !loadingForm.IsDisposed)
                {
                    // The form belongs to the other thread, so Close is marshalled onto it. Ending
                    // its message loop also ends that thread.
                    loadingForm.Invoke(new Action(() => { loadingForm.Close(); }));
                }
            }
        }

        /// <summary>
        /// Deletes one object from the bucket and shows any error in a message box instead of
        /// throwing. It is async void, so callers cannot await it or catch its errors.
        /// </summary>
        private async void Storagedeletefile(string filename)
        {
            try
            {
                string bucketName = "zalteno-extraction-ai-storage";

                Fonctions.GoogleCloudStorageService storageService = new Fonctions.GoogleCloudStorageService(bucketName);

                await storageService.DeleteFile(filename);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches a result JSON from the bucket's results folder into the temp directory, builds
        /// the VAT sheet from it, then deletes the temp copy. Every error, including a failed
        /// download or generation, ends in one message box.
        /// </summary>
        public async Task DownloadFile(string fileName)
        {
            try
            {
                string bucketName = "zalteno-extraction-ai-storage";
                string gcpFilename = "results/" + fileName; // Dossier source
                // GetFileName strips the folder part, so a name such as "results/a.json" lands as
                // "a.json" in the temp folder.
                string destinationPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(gcpFilename));

                Fonctions.GoogleCloudStorageService storageService = new Fonctions.GoogleCloudStorageService(bucketName);

                await storageService.DownloadFile(gcpFilename, destinationPath); // Téléchargement des JSON

                try
                {
                    // Nested so the temp JSON is deleted even when sheet generation throws; the
                    // outer catch still reports that error.
                    GenererTableauTVA(destinationPath);
                }
                finally
                {
                    System.IO.File.Delete(destinationPath); // Suppression du json
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
            }
            finally
            {
                // Repeats the restore done in GenererTableauTVA, so Excel is left updating the
                // screen and showing alerts even if generation never got that far.
                app.ScreenUpdating = true;
                app.DisplayAlerts = true;
            }
        }

        /// <summary>
        /// Copies the template sheets to the front of the active workbook and writes up to 18
        /// periods, oldest first, starting at row 6. Both the JSON and the template file must
        /// exist, otherwise it throws before touching Excel.
        /// </summary>
        public void GenererTableauTVA(string tvaJsonPath)
        {
            if (!System.IO.File.Exists(tvaJsonPath))
                throw new System.IO.FileNotFoundException("Fichier JSON TVA introuvable : " + tvaJsonPath);

            string templatePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TVA_TEMPLATE_FILE);
            if (!System.IO.File.Exists(templatePath))
                throw new System.IO.FileNotFoundException("Template TVA introuvable : " + templatePath);

            // --- Lecture + nettoyage JSON ---
            var documents = JsonConvert.DeserializeObject<List<JObject>>(System.IO.File.ReadAllText(tvaJsonPath)) ?? [];

            // Each JSON array element must hold a "result" object. Elements without one, or whose
            // "periode" does not parse, are dropped. The rest are sorted by date ascending.
            var tvaRecords = documents
                .Select(doc => doc["result"] as JObject)
                .Where(r => r != null)
                .ToList()
                .Select(e => new { Entry = e!, Date = ParsePeriode(e!["periode"]?.ToString()) })
                .Where(x => x.Date != null)
                .OrderBy(x => x.Date!.Value)
                .Select(x => x.Entry)
                .ToList();

            // Garder les 18 plus récentes (positions 6-23)
            if (tvaRecords.Count > 18)
                tvaRecords = tvaRecords.Skip(tvaRecords.Count - 18).ToList();

            // Declared outside the try so the finally block can release whichever COM objects were
            // acquired before a failure.
            Microsoft.Office.Interop.Excel.Workbook? tvaWorkbook = null;
            Microsoft.Office.Interop.Excel.Workbook? destWorkbook = null;
            Microsoft.Office.Interop.Excel.Worksheet? tvaSheet = null;
            Microsoft.Office.Interop.Excel.Sheets? destSheets = null;
            Microsoft.Office.Interop.Excel.Sheets? templateSheets = null;

            try
            {
                // Turned off to hide the copy and the cell writes. Both finally blocks turn them
                // back on.
                app.ScreenUpdating = false;
                app.DisplayAlerts = false;

                // Base workbook = l'utilisateur, on y copiera le template comme nouvelle feuille
                destWorkbook = app.ActiveWorkbook;
                if (destWorkbook == null)
                    throw new InvalidOperationException("Aucun classeur Excel actif.");

                // Ouvre le template comme source de copie
                tvaWorkbook = app.Workbooks.Open(
                    Filename: templatePath,
                    ReadOnly: true
                );

                // Kept in locals so these collection wrappers can be released explicitly in the
                // finally block.
                templateSheets = tvaWorkbook.Sheets;
                destSheets = destWorkbook.Sheets;

                // Copie les feuilles du template en première position du classeur destination.
                templateSheets.Copy(Before: destSheets[1]);

                // After the copy, position 1 holds the first template sheet, which is the one
                // filled below.
                tvaSheet = (Worksheet)destWorkbook.Sheets[1];

                // --- Écriture ---
                for (int i = 0; i < tvaRecords.Count; i++)
                {
                    // Record i goes to row 6 + i. With the 18-record cap, the last one lands on
                    // row 23.
                    int row = TVA_START_ROW + i;
                    WriteTVARow(tvaSheet, row, tvaRecords[i]);
                }

                // The sheet title comes from the JSON file's name, not from the data.
                var fileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(tvaJsonPath);
                if (!string.IsNullOrEmpty(fileNameWithoutExt))
                {
                    var recapIndex = fileNameWithoutExt.IndexOf("Récap", StringComparison.Ordinal);
                    // Needs at least three characters before "Récap" so the three-character
                    // separator can be cut off. For "X - Récap", recapIndex is 4 and the kept part
                    // is "X". A name without "Récap" leaves A1 unchanged.
                    if (recapIndex >= 3)
                    {
                        string magasin = fileNameWithoutExt.Substring(0, recapIndex - 3);
                        Range? cellA1 = null;
                        try
                        {
                            cellA1 = tvaSheet.Range["A1"];
                            // Only the placeholder token "20XX-XX MAGASIN" is replaced; the rest
                            // of the template title stays as it is, and an empty A1 stays empty.
                            string titreActuel = (cellA1.Value?.ToString() ?? string.Empty).Replace("20XX-XX MAGASIN", magasin);
                            cellA1.Value = titreActuel;
                        }
                        finally
                        {
                            if (cellA1 != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cellA1);
                        }
                    }
                }

                // Recalculates the sheet so template formulas reflect the values just written
                // while screen updating is off.
                tvaSheet.Calculate();

                // Fermer le template sans sauvegarder : on a juste copié la feuille dans l'autre classeur
                tvaWorkbook.Close(false);
                // Setting the variable to null stops the finally block from closing this workbook
                // a second time.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(tvaWorkbook);
                tvaWorkbook = null;
            }
            finally
            {
                // Releases each wrapper only if it was acquired. The template workbook is closed
                // here only when the try block ended before closing it.
                if (templateSheets != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(templateSheets);
                if (destSheets != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(destSheets);
                if (tvaSheet != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(tvaSheet);
                if (tvaWorkbook != null)
                {
                    try { tvaWorkbook.Close(SaveChanges: false); } catch { /* ignore */ }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tvaWorkbook);
                }
                app.ScreenUpdating = true;
                app.DisplayAlerts = true;
            }
        }

        /// <summary>
        /// Writes one record into one row following TVA_MAPPING. Each cell wrapper is released in
        /// its own finally, so a failing write does not leak the others.
        /// </summary>
        private static void WriteTVARow(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, JObject entry)
        {
            foreach (var (key, col) in TVA_MAPPING)
            {
                Range? cell = null;
                try
                {
                    // Builds the address from column and row; for example column "AC" and row 6
                    // give "AC6".
                    cell = sheet.Range[$"{col}{row}"];
                    var token = entry[key];

                    if (key == "periode")
                    {
                        var periode = token?.ToString();
                        var parsed = ParsePeriode(periode);
                        // Setting the text format before the value stops Excel from turning the
                        // label into a date.
                        cell.NumberFormat = "@"; // texte : on veut "Janv-26" tel quel, pas une date Excel
                        // Falls back to the raw text when the period cannot be parsed, or to an
                        // empty string when the key is missing.
                        cell.Value = parsed is not null ? FormatPeriodeFr(parsed.Value) : (periode ?? string.Empty);
                        continue;
                    }

                    // Absent keys and JSON null both write 0, so every mapped numeric cell gets a
                    // value.
                    double valeur = 0;
                    if (token is not null && token.Type != JTokenType.Null)
                    {
                        // Tokens that cannot be converted, such as an object or the string "n/a",
                        // also become 0 instead of stopping the row.
                        try { valeur = token.ToObject<double>(); }
                        catch { valeur = 0; }
                    }
                    cell.Value = valeur;
                }
                finally
                {
                    if (cell != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(cell);
                }
            }
        }

        /// <summary>
        /// Reads a "month-year" label into the first day of that month, or returns null for blank
        /// or unmatched text. Callers use null both to drop records and to keep the raw label.
        /// </summary>
        private static DateTime? ParsePeriode(string? periode)
        {
            if (string.IsNullOrWhiteSpace(periode)) return null;

            // Allows abbreviated or full month names, followed by a dash and a two- or four-digit
            // year.
            var formats = new[] { "MMM-yy", "MMMM-yy", "MMM-yyyy", "MMMM-yyyy" };
            var cultures = new[] { System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.CultureInfo.GetCultureInfo("fr-FR") };

            // English names are tried first, then French. The first culture that matches wins.
            foreach (var culture in cultures)
            {
                if (DateTime.TryParseExact(periode, formats, culture, System.Globalization.DateTimeStyles.None, out var d))
                    return d;
            }
            return null;
        }

        private static string FormatPeriodeFr(DateTime date)
        {
            // For example, a date in month 3 gives index 2, "Mars", then a dash and the two-digit
            // year.
            return $"{MOIS_FR_ABBREV[date.Month - 1]}-{date:yy}";
        }

        /// <summary>
        /// Clears the date placeholder on focus so typing starts on an empty field.
        /// </summary>
        private void DateFocus2(object sender, RoutedEventArgs e)
        {
            if (DateTxtBox2.Text == "JJ/MM/AAAA")
            {
                DateTxtBox2.Text = "";
            }
        }

        /// <summary>
        /// Puts the placeholder back when the field is left empty. DateTxtBox2_Change ignores that
        /// text, and Confirm_Click fails to parse it.
        /// </summary>
        private void DateLostFocus2(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(DateTxtBox2.Text))
            {
                DateTxtBox2.Text = "JJ/MM/AAAA";
            }
        }

        /// <summary>
        /// Inserts slashes as the user types a day, month and year. Any edit also resets the red
        /// error border.
        /// </summary>
        private void DateTxtBox2_Change(object sender, TextChangedEventArgs e)
        {
            // Resets the border to neutral grey on every change, clearing the red set by
            // Confirm_Click.
            BorderDateTxtBox2.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));

            // Ne rien faire si le texte est le placeholder ou vide
            if (DateTxtBox2.Text == "JJ/MM/AAAA") return;

            // Sauvegarder la position actuelle du curseur
            int caret = DateTxtBox2.CaretIndex;

            // Retirer les "/"
            string digits = DateTxtBox2.Text.Replace("/", "");

            // Stops on a field that held only slashes. Reformatting it would give the same empty
            // text.
            if (string.IsNullOrEmpty(digits)) return;

            // Reconstruire la chaîne avec les "/" automatiques
            // Format cible : "05/04/2026"
            string newText = digits;

            // Slashes go after the second and fourth digits. For example, "12345678" becomes
            // "12/34/5678", and "1234" becomes "12/34".
            if (digits.Length > 2)
                newText = newText.Insert(2, "/");

            if (digits.Length > 4)
                newText = newText.Insert(5, "/");

            // Repositionner le curseur intelligemment
            // = si l'utilisateur vient de taper près d'un "/",
            // avancer le curseur pour tolérer la saisie
            int newCaret = caret;

            // When the caret sits where a slash is being added and the old text had none, it moves
            // past the new slash.
            if (caret == 2 || caret == 5)
            {
                if (!DateTxtBox2.Text.Contains("/"))
                    newCaret++;
            }

            // The caret also moves forward by one when it sits just after a slash position.
            if (caret == 3 || caret == 6)
            {
                newCaret++;
            }

            // Appliquer (10 caractères max : JJ/MM/AAAA)
            DateTxtBox2.TextChanged -= DateTxtBox2_Change;
            // The handler is detached first because setting Text raises TextChanged again and
            // would re-enter this method. Text is cut at 10 characters.
            DateTxtBox2.Text = newText.Length > 10 ? newText.Substring(0, 10) : newText;
            // Clamped because the rebuilt text can be shorter than the old caret position.
            DateTxtBox2.CaretIndex = Math.Min(newCaret, DateTxtBox2.Text.Length);
            DateTxtBox2.TextChanged += DateTxtBox2_Change;
        }

        private void EmailFocus(object sender, RoutedEventArgs e)
        {
            BorderEmailTxtBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));
            if (EmailTxtBox.Text == "prenom.nom@societe.example")
            {
                EmailTxtBox.Text = "";
            }
        }

        private void EmailLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EmailTxtBox.Text))
            {
                EmailTxtBox.Text = "prenom.nom@societe.example";
            }
        }

        private void EntFocus(object sender, RoutedEventArgs e)
        {
            BorderEnt.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));
            if (EntTxtBox.Text == "Entreprise X")
            {
                EntTxtBox.Text = "";
            }
        }

        private void EntLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EntTxtBox.Text))
            {
                EntTxtBox.Text = "Entreprise X";
            }
        }

        /// <summary>
        /// Switches to send mode: shows the company, date and e-mail fields, enlarges the window
        /// and relabels the file button. The current selection is kept.
        /// </summary>
        private void SendToggle_Click(object sender, RoutedEventArgs e)
        {
            SendBtn.IsChecked = true;
            RetrieveBtn.IsChecked = false;
            FieldPanel.Visibility = Visibility.Visible; // affiche les champs
            this.Height = 400;
            FindFileBtn.Content = "📂 Importer";
        }
        /// <summary>
        /// Switches to fetch mode: hides the send-only fields and shrinks the window. Confirm_Click
        /// then follows its download branch.
        /// </summary>
        private void ChangeToggle_Click(object sender, RoutedEventArgs e)
        {
            SendBtn.IsChecked = false;
            RetrieveBtn.IsChecked = true;
            FieldPanel.Visibility = Visibility.Collapsed; // cache les champs
            this.Height = 300;
            FindFileBtn.Content = "📂 Sélectionner";
        }
    }
}
