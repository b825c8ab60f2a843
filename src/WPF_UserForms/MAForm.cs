using Newtonsoft.Json;
using Outils_Excel___Zalteno.Fonctions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Excel = Microsoft.Office.Interop.Excel;


namespace Outils_Excel___Zalteno.WPF_UserForms
{
    public partial class MAForm : Window
    {
        /// <summary>
        /// Static, so its value outlives the window instance; Cancel_Click resets it to false
        /// before closing.
        /// </summary>
        public static bool ResumeProcess = false;
        /// <summary>
        /// Set by ControlToggle_Click just before the window closes; being static, it can still be
        /// read once the instance is gone.
        /// </summary>
        public static bool OpenControlRequested = false;

        /// <summary>
        /// Static because the static UploadMAFiles reads it; Button_Click1 replaces it on every
        /// selection, and Confirm_Click and Cancel_Click read the same list.
        /// </summary>
        public static List<string> selectedFilePaths = new List<string>();
        public static DateTime Timestamp = DateTime.ParseExact("30/12/2003-11:03:00", "dd/MM/yyyy-HH:mm:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Overwritten by Confirm_Click when the date box parses; its year and month start the
        /// request title passed to APIGCP.
        /// </summary>
        public static DateTime ClotureDate = DateTime.ParseExact("30/12/2003-11:03:00", "dd/MM/yyyy-HH:mm:ss", CultureInfo.InvariantCulture);
        /// <summary>
        /// Raw result of the last SelectFiles call; selectedFilePaths holds the same paths as a
        /// list.
        /// </summary>
        public string[] files;

        public MAForm()
        {
            InitializeComponent();
        }

        // Chemin par défaut du JSON des reversements marges arrières
        // (utilisé quand RemplirTableauReversement est appelé sans chemin explicite)
        private const string DefaultMAReversementJsonPath =
            @"C:\Users\utilisateur\Documents\donnees_marges_arrieres.json";

        // =========================================================================
        // REMPLISSAGE DU TABLEAU "Reversements marges arrières"
        // -------------------------------------------------------------------------
        // Deux templates, placés à côté de l'exécutable. Le template utilisé dépend de
        // l'option "Avec Détail" cochée au moment de la récupération :
        //   • coché   → "Tableau Reversement.xlsx" (avec le détail par catégorie)
        //   • décoché → "Tableau Reversement_ssdetail.xlsx" (variante sans détail)
        private const string MA_TEMPLATE_FILE = "Tableau Reversement.xlsx";
        private const string MA_TEMPLATE_FILE_SS_DETAIL = "Tableau Reversement_ssdetail.xlsx";

        // Nom de la feuille de travail qui contient les cellules à remplir, dans les deux templates
        private const string TemplateSheetName = "Reversements marges arrières";

        // ---------------------------------------------------------------------
        // Layout du tableau rempli
        // ---------------------------------------------------------------------

        // Variante AVEC DÉTAIL
        private const int FirstDataCol = 1;         // A : Date du Décompte
        /// <summary>
        /// Columns 142 and 143 lie between the contiguous block and the total and are never written
        /// by the fill, so they keep whatever the template holds.
        /// </summary>
        private const int LastDataCol = 144;        // Total décompte (dernière colonne écrite à part)
        private const int LastMappedContigCol = 141; // dernière colonne de données contiguës
        // Variante SANS détail (template "_ssdetail")
        private const int LastDataColSsDetail = 65;          // total, écrit à part
        /// <summary>
        /// Columns 63 and 64 lie between the data block and the total at 65 and are likewise left
        /// as the template has them.
        /// </summary>
        private const int LastMappedContigColSsDetail = 62;  // dernière colonne de données contiguës

        // Lignes de données : un document toutes les deux lignes, de la ligne 10 à la ligne 34.
        private const int FirstDataRow = 10;
        private const int LastDataRow = 34;
        private const int RowStride = 2;
        /// <summary>
        /// 13 = (34 − 10) / 2 + 1 slots: document i (0-based) goes to row 10 + 2·i, so the 13th
        /// lands on row 34. RemplirTableauReversement rejects a larger list before it touches the
        /// workbook.
        /// </summary>
        private const int MaxDocumentsRemplissage = 13;

        // Colonnes insérées du template (variante avec détail) : jamais écrites par le remplissage.
        private static readonly int[] InsertionsDebut = { 20, 83 };             // T (20) et CE (83)
        /// <summary>
        /// Each Debut/Fin pair is an inclusive range (20–26 and 83–89). EstColonneInseree reads the
        /// two arrays pairwise, so they must keep the same length and order.
        /// </summary>
        private static readonly int[] InsertionsFin = { 26, 89 };               // Z (26) et CK (89)

        // =========================================================================
        // CONTROLE DE COHERENCE
        // -------------------------------------------------------------------------
        // Plafond de l'écart toléré pour ne pas flaguer des arrondis.
        // =========================================================================
        private static readonly decimal MontantTolerance = 0.01m;

        // Regex qui compresse les espaces multiples dans NormaliserClef.
        private static readonly Regex SpaceCollapseRegex = new Regex(@"\s+", RegexOptions.Compiled);

        /// <summary>
        /// Captured once from the add-in at construction; every workbook call here goes through it,
        /// and several methods switch its ScreenUpdating and DisplayAlerts off and back on.
        /// </summary>
        private readonly Excel.Application app = Globals.ThisAddIn.Application;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws when the left button is no longer down; the empty catch drops
                // that case.
                try { DragMove(); }
                catch { /* no-op if mouse up occurs before move */ }
            }
        }

        /// <summary>
        /// Returns the paths for the mode whose toggle is checked, or an empty array when the user
        /// cancels or no mode is checked. Callers test Length == 0, never null.
        /// </summary>
        private string[] SelectFiles()
        {
            if (RetrieveBtn.IsChecked == true)
            {
                // Static setting on the picker dialog, assigned before the dialog is created and
                // shown.
                SelectGCPFile.TypeName = "marges arrières";
                SelectGCPFile selectGCPFile = new SelectGCPFile
                {
                    Owner = this
                };
                selectGCPFile.ShowDialog();

                // The picker reports back through statics: ResultFileName is used only when its
                // own ResumeProcess flag is set; otherwise the selection counts as cancelled.
                if (SelectGCPFile.ResumeProcess) { return SelectGCPFile.ResultFileName; }
                else { return Array.Empty<string>(); }
            }
            else if (SendBtn.IsChecked == true)
            {
                // WinForms dialog used from WPF; the using block disposes it on both outcomes.
                using (var dialog = new System.Windows.Forms.OpenFileDialog())
                {
                    dialog.Title = "Sélectionner les reversements de marges arrières";
                    dialog.Filter = "Fichiers PDF (*.pdf)|*.pdf|Tous les fichiers (*.*)|*.*";
                    dialog.Multiselect = true;

                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        return dialog.FileNames;
                    }
                    else
                    {
                        return Array.Empty<string>();
                    }
                }
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Picks files for the current mode and lists their names in Path1. In send mode it uploads
        /// them at once, so by the time Confirm is clicked the PDFs are already in the bucket under
        /// their Timestamp-prefixed names.
        /// </summary>
        private async void Button_Click1(object sender, RoutedEventArgs e) // Bouton de récupération de nom de fichier et importation aux GCP
        {
            // GetIsNetworkAvailable only reports whether some network interface is up; it does not
            // probe the storage service.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) // Test de la connection internet
            {
                System.Windows.Forms.MessageBox.Show("Erreur : Votre connexion internet est inexistante ou instable, veuillez réessayer", "Aucune connexion", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            files = SelectFiles();
            // Cancelling the picker returns here and leaves Path1 and the previous selection
            // untouched.
            if (files.Length == 0)
            {
                return;
            }

            Path1.Text = string.Empty;


            // Replaces the shared static list that UploadMAFiles, Confirm_Click and Cancel_Click
            // read.
            selectedFilePaths = files.ToList();

            IEnumerable<string> fileNames = files.Select(f => Path.GetFileName(f));
            BrushConverter bc = new BrushConverter();
            // Green text with a check mark shows a successful selection; Confirm_Click only
            // compares the text with the placeholder.
            Path1.Foreground = (Brush)bc.ConvertFrom("#92D050");
            Path1.Text = "✔ " + string.Join(", ", fileNames);

            if (SendBtn.IsChecked == true)
            {
                try
                {
                    // Awaiting keeps the UI thread free while the loading window runs on its own
                    // thread.
                    await UploadMAFiles();
                }
                catch (System.Exception ex)
                {
                    // Envoi interrompu : la sélection est oubliée, pour que Valider ne demande pas le traitement de fichiers absents.
                    Path1.Text = "Aucun fichier sélectionné";
                    System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks the send form in a fixed order (selection, .pdf extension, entity, date, email)
        /// and stops at the first failure with the window still open. The window closes after a
        /// completed send, after a retrieve, and after a retrieve with nothing selected; a failed
        /// APIGCP call returns before the close.
        /// </summary>
        private async void Confirm_Click(object sender, RoutedEventArgs e) // Bouton d'import et de téléchargement à confirmer
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) // Test de la connection internet
            {
                System.Windows.Forms.MessageBox.Show("Erreur : Votre connexion internet est inexistante ou instable, veuillez réessayer", "Aucune connexion", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (SendBtn.IsChecked == true)
            {
                // The placeholder text doubles as the "nothing selected" state and is also
                // restored after a failed upload. It is painted red instead of raising a message.
                if (Path1.Text == "Aucun fichier sélectionné")
                {
                    BrushConverter bc = new BrushConverter();
                    Path1.Foreground = (Brush)bc.ConvertFrom("#FF2A00");
                    return;
                }
                else if (selectedFilePaths.Any(file => !Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase)))
                {
                    // The picker's all-files filter lets other extensions through, so they are
                    // refused here; the comparison ignores case, so ".PDF" passes.
                    System.Windows.Forms.MessageBox.Show("Erreur : Seuls les fichiers .pdf peuvent être utilisés", "Format non autorisé", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                else if (EntTxtBox.Text == "Entreprise X" || string.IsNullOrWhiteSpace(EntTxtBox.Text))
                {
                    // The placeholder or a blank entity gets a red border, which EntFocus resets
                    // to grey when the box is focused again.
                    BorderEnt.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
                    return;
                }
                else if (DateTime.TryParse(DateTxtBox2.Text, out DateTime date))
                {
                    // DateTime.TryParse uses the current culture, unlike the exact dd/MM/yyyy of
                    // ParseDateDocument. The placeholder JJ/MM/AAAA fails here and goes to the
                    // red-border branch.
                    ClotureDate = date;
                }
                else
                {
                    BorderDateTxtBox2.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
                    return;
                }
                // Only the placeholder or a blank value is rejected; the shape of the address is
                // not checked.
                if (EmailTxtBox.Text == "prenom.nom@entreprise.example" || string.IsNullOrWhiteSpace(EmailTxtBox.Text))
                {
                    BorderEmailTxtBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF2A00"));
                    return;
                }

                try
                {
                    await GoogleCloudStorageService.APIGCP(TransformFiles(selectedFilePaths.ToArray()), "Marges arrières", EmailTxtBox.Text, ClotureDate.ToString("yyyy") + "-" + ClotureDate.ToString("MM") + " " + EntTxtBox.Text.ToUpper() + " - Récap marges arrières");
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
                    return;
                }

                // Reached only when APIGCP returned without throwing.
                using (EndingForm form = new EndingForm("Succès de la requête", "Vos fichiers sont en cours de traitement, vous receverez un mail lorsque celui ci est terminé !", isSuccess: true))
                {
                    form.ShowDialog();
                }
            }
            else if (RetrieveBtn.IsChecked == true)
            {
                // Le résultat est nommé d'après le premier fichier sélectionné.
                if (Path1.Text != "Aucun fichier sélectionné")
                {
                    // Only the first selected name is used. DownloadFile looks it up under
                    // results/ in the bucket and names the temp copy after it.
                    string selectedFile = Path.GetFileName(selectedFilePaths[0]);

                    // Le template (avec/sans détail) suit l'option cochée.
                    bool avecDetail = WithDetailCheckBox.IsChecked == true;
                    await DownloadFile(selectedFile, avecDetail);
                }
            }

            // Also reached after a retrieve whose DownloadFile failed, since that method reports
            // its own error and returns normally.
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) // Bouton d'annulation
        {
            // In send mode, the objects uploaded by Button_Click1 are removed by rebuilding their
            // names the way UploadMAFiles did. Each deletion is started without being awaited, so
            // the window closes while they run.
            if (SendBtn.IsChecked == true && Path1.Text != "Aucun fichier sélectionné")
            {
                foreach (var filePath in selectedFilePaths)
                {
                    string outputGCPFilePath = "API/Docs-MA/" + Timestamp.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + Path.GetFileName(filePath);
                    Storagedeletefile(outputGCPFilePath);
                }
            }
            ResumeProcess = false;
            this.Close();
        }

        // Chemins gs:// des fichiers envoyés, tels qu'ils sont nommés dans le bucket.
        private string[] TransformFiles(string[] inputFiles)
        {
            return inputFiles
                .Select(f => "gs://zalteno-extraction-ai-storage/" + "API/Docs-MA/" + Timestamp.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + Path.GetFileName(f))
                .ToArray();
        }

        // Envoie tous les PDF sélectionnés vers le bucket de stockage.
        public static async Task UploadMAFiles()
        {
            // Static because it uses only statics: it walks selectedFilePaths and uploads each
            // existing file under API/Docs-MA/ with the Timestamp prefix, while a loading window
            // shows the current file name.
            var storageService = new GoogleCloudStorageService("zalteno-extraction-ai-storage");
            // Counts only files that exist locally and were handed to the upload; the total goes
            // to the telemetry call after the loop.
            int filenumber = 0;

            // Open LoadingForm in a separate STA thread so the UI stays responsive during uploads
            LoadingForm loadingForm = null;
            // A separate STA thread runs its own WinForms message loop for the loading window, so
            // it keeps repainting while this method awaits the uploads.
            var loadingThread = new System.Threading.Thread(() =>
            {
                loadingForm = new LoadingForm();
                System.Windows.Forms.Application.Run(loadingForm);
            });
            loadingThread.SetApartmentState(System.Threading.ApartmentState.STA);
            // As a background thread it does not keep the process alive if its message loop is
            // still running at shutdown.
            loadingThread.IsBackground = true;
            loadingThread.Start();

            // Wait until the form handle is created
            while (loadingForm == null || !loadingForm.IsHandleCreated)
            { await System.Threading.Tasks.Task.Delay(50); }

            // The loop above polls every 50 ms until the form exists and has a handle, because the
            // Invoke in the finally block needs a created handle.
            try
            {
                foreach (string filePath in selectedFilePaths)
                {
                    // A missing file is reported and skipped; the remaining files are still
                    // uploaded.
                    if (!File.Exists(filePath))
                    {
                        System.Windows.Forms.MessageBox.Show("Le fichier " + filePath + " spécifié n'existe pas localement.");
                        continue;
                    }

                    string inputFileName = Path.GetFileName(filePath);

                    loadingForm.UpdateStatus("Chargement des fichiers", "Chargement de votre versement : " + inputFileName);

                    string outputGCPFilePath = "API/Docs-MA/" + Timestamp.ToString("yyyy-MM-dd_HH-mm-ss") + "-" + inputFileName;
                    filenumber++;

                    await storageService.UploadPdfOnlyAsync(filePath, outputGCPFilePath);
                }

                // Reached only if every upload returned. An exception skips the telemetry call,
                // but the finally block still closes the loading window.
                ApplicationInsights.ApplicationInsight("Automatisation_MA", filenumber, true);
            }
            finally
            {
                // Close LoadingForm from its own STA thread
                if (loadingForm != null && !loadingForm.IsDisposed)
                {
                    // Invoke runs Close on the loading thread; closing the form passed to
                    // Application.Run ends that thread's message loop and lets the thread finish.
                    loadingForm.Invoke(new Action(() => loadingForm.Close()));
                }
            }
        }

        // Télécharge le résultat JSON depuis le stockage, lance le contrôle et le remplissage, puis supprime le fichier temporaire.
        // avecDetail : option cochée — choisit le template (avec/sans détail) du tableau rempli.
        public async Task DownloadFile(string Filename, bool avecDetail)
        {
            // Download, check and fill errors are all caught below and shown in a single message
            // box, so Confirm_Click always goes on to close the window.
            try
            {
                string GoogleCloudBucket = "zalteno-extraction-ai-storage";

                string outputGCPFilePath = "results/" + Filename;
                // The local copy sits in the user's temp folder under the object's file name.
                string outputLocalFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(outputGCPFilePath));
                GoogleCloudStorageService storageService = new GoogleCloudStorageService(GoogleCloudBucket);
                await storageService.DownloadFile(outputGCPFilePath, outputLocalFilePath);

                try
                {
                    RunCoherenceCheckAndExport(outputLocalFilePath, avecDetail);
                }
                finally
                {
                    // Deleted even when the check or the fill throws; the exception then reaches
                    // the outer catch.
                    File.Delete(outputLocalFilePath);
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
            }
            finally
            {
                // Forces both settings on, whatever they were before the call.
                app.ScreenUpdating = true;
                app.DisplayAlerts = true;
            }
            return;
        }

        /// <summary>
        /// async void: the caller gets control back at the first await and cannot observe
        /// completion; failures surface only as a message box.
        /// </summary>
        private async void Storagedeletefile(string filename)
        {
            try
            {
                string GoogleCloudBucket = "zalteno-extraction-ai-storage";
                GoogleCloudStorageService storageService = new GoogleCloudStorageService(GoogleCloudBucket);
                await storageService.DeleteFile(filename);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Erreur critique : " + ex.Message);
            }
        }

        // ---------- UI: Date ----------------------------------------------
        private void DateFocus2(object sender, RoutedEventArgs e)
        {
            // Clears the JJ/MM/AAAA placeholder on focus; DateLostFocus2 puts it back when the box
            // is left blank.
            if (DateTxtBox2.Text == "JJ/MM/AAAA")
                DateTxtBox2.Text = "";
        }

        private void DateLostFocus2(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(DateTxtBox2.Text))
                DateTxtBox2.Text = "JJ/MM/AAAA";
        }

        private void DateTxtBox2_Change(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the red border Confirm_Click may have set.
            BorderDateTxtBox2.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));

            if (DateTxtBox2.Text == "JJ/MM/AAAA") return;

            // Reformats as dd/MM/yyyy while typing: slashes are stripped, then put back after the
            // 2nd and 4th characters, so "12345678" becomes "12/34/5678".
            int caretPos = DateTxtBox2.CaretIndex;
            string rawText = DateTxtBox2.Text.Replace("/", "");

            if (string.IsNullOrEmpty(rawText)) return;

            string formattedText = rawText;

            // Application des slashs
            if (rawText.Length > 2) formattedText = formattedText.Insert(2, "/");
            // Index 5 because the first slash has already shifted the text by one.
            if (rawText.Length > 4) formattedText = formattedText.Insert(5, "/");

            // Calcul de la position du curseur
            int newCaretPos = caretPos;
            // When the 3rd character is typed the caret is at 3 and moves to 4, behind the new
            // slash ("123" → "12/3"). The 2-or-5 case applies only when the text had no slash
            // before this edit, and Math.Min below keeps the caret inside the text.
            if ((caretPos == 2 || caretPos == 5) && !DateTxtBox2.Text.Contains("/")) newCaretPos++;
            if (caretPos == 3 || caretPos == 6) newCaretPos++;

            // The handler detaches itself before setting Text; otherwise the assignment would
            // raise TextChanged and re-enter this method.
            DateTxtBox2.TextChanged -= DateTxtBox2_Change;
            // Capped at 10 characters, the length of dd/MM/yyyy; further characters are dropped.
            DateTxtBox2.Text = formattedText.Length > 10 ? formattedText.Substring(0, 10) : formattedText;
            DateTxtBox2.CaretIndex = Math.Min(newCaretPos, DateTxtBox2.Text.Length);
            DateTxtBox2.TextChanged += DateTxtBox2_Change;
        }

        // ---------- UI: Email ----------------------------------------------
        private void EmailFocus(object sender, RoutedEventArgs e)
        {
            // Focus clears the red border from a failed Confirm and removes the placeholder.
            BorderEmailTxtBox.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));
            if (EmailTxtBox.Text == "prenom.nom@entreprise.example")
                EmailTxtBox.Text = "";
        }

        private void EmailLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EmailTxtBox.Text))
                EmailTxtBox.Text = "prenom.nom@entreprise.example";
        }

        // ---------- UI: Entité ----------------------------------------------
        private void EntFocus(object sender, RoutedEventArgs e)
        {
            BorderEnt.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D0D0"));
            if (EntTxtBox.Text == "Entreprise X")
                EntTxtBox.Text = "";
        }

        private void EntLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(EntTxtBox.Text))
                EntTxtBox.Text = "Entreprise X";
        }

        // ---------- UI: Send / Retrieve toggles ----------------------------

        private void SendToggle_Click(object sender, RoutedEventArgs e)
        {
            // Send mode: the three toggles act as one exclusive choice, the entity, date and email
            // fields appear, and the detail option is hidden, since only the retrieve path reads
            // it.
            SendBtn.IsChecked = true;
            RetrieveBtn.IsChecked = false;
            ControlBtn.IsChecked = false;
            FilePickerBorder.Visibility = Visibility.Visible;
            FieldPanel.Visibility = Visibility.Visible;
            WithDetailCheckBox.Visibility = Visibility.Hidden;
            ConfirmBtn.Visibility = Visibility.Visible;
            CancelBtn.Content = "ANNULER";
            this.Height = 400;
            FindFileBtn.Content = "📂 Importer";
        }

        private void ChangeToggle_Click(object sender, RoutedEventArgs e)
        {
            SendBtn.IsChecked = false;
            // Retrieve mode: hides the send fields, shows the detail option that Confirm_Click
            // uses to choose the template, and shrinks the window.
            RetrieveBtn.IsChecked = true;
            ControlBtn.IsChecked = false;
            FilePickerBorder.Visibility = Visibility.Visible;
            FieldPanel.Visibility = Visibility.Hidden;
            WithDetailCheckBox.Visibility = Visibility.Visible;
            ConfirmBtn.Visibility = Visibility.Visible;
            CancelBtn.Content = "ANNULER";
            this.Height = 330;
            FindFileBtn.Content = "📂 Sélectionner";
        }

        private void ControlToggle_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the request in the static flag and closes the window without any other
            // action.
            OpenControlRequested = true;
            this.Close();
        }

        // =========================================================================
        // CONTROLE DE COHERENCE
        // =========================================================================
        // Construit l'affichage du dernier contrôle de cohérence enregistré.
        // Relit le snapshot persisté à chaque appel ; si aucun contrôle n'a encore
        // été enregistré, un message l'indique.
        // =========================================================================
        internal static FlowDocument BuildDernierControleDocument(out string headerText)
        {
            // Returns the header text through headerText and the body as a FlowDocument. Anomalies
            // are sorted by parsed date with undated ones last, each followed by its gap line, and
            // a month total follows each month's last dated item. The layout matches
            // BuildAnomaliesRichSegments, which builds the popup.
            headerText = "Dernier contrôle";
            var doc = new FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13,
                PagePadding = new Thickness(0)
            };

            var snapshot = LireDernierControle();
            if (snapshot == null)
            {
                headerText = "Aucun contrôle de cohérence enregistré";
                var vide = new Paragraph(new Run("Lancez une importation pour générer un contrôle de cohérence."));
                vide.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Gray);
                doc.Blocks.Add(vide);
                return doc;
            }

            // The snapshot time is the local time at which PersisterDernierControle ran.
            headerText = $"Dernier contrôle du {snapshot.Timestamp:dd/MM/yyyy à HH:mm}";

            // An empty anomaly list is still a saved check, so it shows as a success rather than
            // as "no check".
            if (snapshot.Anomalies == null || snapshot.Anomalies.Count == 0)
            {
                var ok = new Paragraph(new Run("Aucune anomalie détectée."));
                ok.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                ok.FontWeight = FontWeights.SemiBold;
                doc.Blocks.Add(ok);
                return doc;
            }

            var header = new Paragraph(new Run($"{snapshot.Anomalies.Count} anomalie(s) détectée(s) :"));
            header.FontWeight = FontWeights.SemiBold;
            doc.Blocks.Add(header);

            // OrderBy is stable, so anomalies of the same day keep the order in which the checks
            // added them.
            var ordonnees = snapshot.Anomalies
                .OrderBy(a => ParseDateDocument(a.Date) ?? DateTime.MaxValue)
                .ToList();

            // Totals are computed up front so each can be printed after its month's last item. The
            // key year·100 + month sorts months in order (month 12 of one year stays below month 1
            // of the next), and anomalies without a gap or a parseable date add nothing.
            var totauxParMois = new Dictionary<int, decimal>();
            foreach (var anomalie in ordonnees)
            {
                if (!anomalie.Ecart.HasValue) continue;
                var date = ParseDateDocument(anomalie.Date);
                if (!date.HasValue) continue;

                int monthKey = date.Value.Year * 100 + date.Value.Month;
                totauxParMois.TryGetValue(monthKey, out decimal prev);
                totauxParMois[monthKey] = prev + anomalie.Ecart.Value;
            }

            var ci = CultureInfo.GetCultureInfo("fr-FR");

            // Writes nothing for the -1 "undated" key or for a month whose anomalies all lack a
            // gap; the month name is fr-FR with its first letter upper-cased.
            void FlushTotalMois(int monthKey)
            {
                if (monthKey == -1) return;
                if (!totauxParMois.TryGetValue(monthKey, out decimal total)) return;

                int year = monthKey / 100;
                int month = monthKey % 100;
                string mois = ci.DateTimeFormat.GetMonthName(month);
                if (!string.IsNullOrEmpty(mois))
                    mois = char.ToUpper(mois[0], ci) + mois.Substring(1);

                var ligneTotal = new Paragraph();
                ligneTotal.Margin = new Thickness(15, 0, 0, 0);
                ligneTotal.Inlines.Add(new Run($"Total {mois} {year} : "));
                ligneTotal.Inlines.Add(new Run(FormatEcart(total)) { FontWeight = FontWeights.Bold });
                doc.Blocks.Add(ligneTotal);
            }

            // -1 means both "no month yet" and "undated". Because undated anomalies sort last,
            // crossing into them flushes the last dated month once, and later undated items
            // trigger nothing.
            int moisCourant = -1;
            foreach (var a in ordonnees)
            {
                var date = ParseDateDocument(a.Date);
                int monthKey = date.HasValue ? date.Value.Year * 100 + date.Value.Month : -1;

                if (moisCourant != -1 && monthKey != moisCourant)
                    FlushTotalMois(moisCourant);

                // The identifier, date and extra terms are bolded wherever they occur in the
                // message; blank ones are left out.
                var bolds = new List<string>();
                if (!string.IsNullOrWhiteSpace(a.Identifiant)) bolds.Add(a.Identifiant);
                if (!string.IsNullOrWhiteSpace(a.Date)) bolds.Add(a.Date);
                if (a.TermesGrasSupplementaires != null)
                    foreach (var extra in a.TermesGrasSupplementaires)
                        if (!string.IsNullOrWhiteSpace(extra)) bolds.Add(extra);
                var p = new Paragraph();
                p.Margin = new Thickness(0, 6, 0, 0);
                AppendMessageWithBoldWpf(p, "• " + (a.Message ?? string.Empty), bolds);
                doc.Blocks.Add(p);

                if (a.Ecart.HasValue)
                {
                    var ligneEcart = new Paragraph();
                    ligneEcart.Margin = new Thickness(15, 0, 0, 0);
                    ligneEcart.Inlines.Add(new Run("Écart : "));
                    ligneEcart.Inlines.Add(new Run(FormatEcart(a.Ecart.Value))
                    {
                        FontWeight = FontWeights.Bold
                    });
                    doc.Blocks.Add(ligneEcart);
                }

                moisCourant = monthKey;
            }

            // Flushes the final month; if the list ended on undated items, this call writes
            // nothing.
            FlushTotalMois(moisCourant);

            return doc;
        }

        /// <summary>
        /// Scans left to right, each time taking the earliest occurrence of any term (ordinal,
        /// case-sensitive); on a tie the term listed first wins. Example: "• x 312 y" with {"312"}
        /// gives runs "• x ", bold "312", " y". Each term must be non-empty so the cursor advances;
        /// callers drop blank terms.
        /// </summary>
        private static void AppendMessageWithBoldWpf(Paragraph p, string message, List<string> boldTerms)
        {
            if (string.IsNullOrEmpty(message)) return;
            // A null list means nothing is bolded, and the whole message goes out as one run.
            if (boldTerms == null) boldTerms = new List<string>();

            int i = 0;
            while (i < message.Length)
            {
                int index = -1;
                string matchedTerm = null;
                foreach (var term in boldTerms)
                {
                    int found = message.IndexOf(term, i, StringComparison.Ordinal);
                    if (found >= 0 && (index < 0 || found < index))
                    {
                        index = found;
                        matchedTerm = term;
                    }
                }

                if (index < 0)
                {
                    p.Inlines.Add(new Run(message.Substring(i)));
                    break;
                }

                if (index > i)
                    p.Inlines.Add(new Run(message.Substring(i, index - i)));

                p.Inlines.Add(new Run(matchedTerm) { FontWeight = FontWeights.Bold });
                i = index + matchedTerm.Length;
            }
        }

        /// <summary>
        /// Full retrieve pipeline on a local JSON file: parse, per-document checks, fill (which
        /// adds its own anomalies), save the snapshot, then the conditional recap. A parse error or
        /// an empty list stops before the workbook and the snapshot are touched. An exception from
        /// the fill propagates to the caller and also leaves the previous snapshot in place.
        /// </summary>
        public void RunCoherenceCheckAndExport(string MAJsonPath, bool avecDetail)
        {
            List<MADocument> documents;
            try
            {
                string rawJson = File.ReadAllText(MAJsonPath);
                // A JSON literal null deserializes to null and is handled like an empty list
                // below.
                documents = JsonConvert.DeserializeObject<List<MADocument>>(rawJson);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Erreur lors de la lecture ou du parsing du JSON : {ex.Message}", "Erreur",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            if (documents == null || documents.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Aucun document trouvé dans le JSON.", "Information",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var anomalies = new List<MAAnomalie>();

            var documentsTotauxInvalides = new HashSet<string>();

            foreach (var doc in documents)
            {
                // Un document dont la synthèse ne correspond pas aux lignes de virement
                // n'est pas contrôlé plus loin.
                if (ValidateSyntheseEtLignesVirement(doc, anomalies))
                {
                    documentsTotauxInvalides.Add(doc.Id);
                }
                else
                {
                    // The three remaining checks run only on documents whose total agrees with the
                    // sum of their lines, in this order, so each document's anomalies are grouped
                    // by check until the displays sort them by date.
                    ValidateLignesVirementVsBordereau(doc, anomalies);
                    // The no-detail variant skips BDX statements made only of "Div Contrats -
                    // Ristournes" lines; its fill places those amounts in column Z and in the two
                    // Div Contrats columns.
                    ValidateBordereauHtVsVersements(doc, anomalies, excludeDivContrats: !avecDetail);
                    ValidateFacturesReddition(doc, anomalies);
                }
            }

            // Passing the same list means amounts the fill cannot place by year join the check's
            // anomalies in the snapshot and the recap.
            RemplirTableauReversement(MAJsonPath, anomalies, avecDetail);

            // Saved whether or not the recap is shown below, so BuildDernierControleDocument can
            // display it later.
            PersisterDernierControle(anomalies);

            // Le récap n'est affiché que lorsque l'écart final du tableau n'est pas nul
            // ("EO36" pour la variante avec détail, "BN36" pour la variante sans détail).
            if (LireEcartFinalNonNul(avecDetail))
            {
                // Shows every collected anomaly, including those added by the fill, read after the
                // fill has recalculated the sheet.
                AfficherRecapAnomalies(anomalies);
            }
        }

        /// <summary>
        /// Layout of the saved snapshot file. The anomalies keep MAAnomalie's own property names,
        /// since that class has no JsonProperty attributes.
        /// </summary>
        private sealed class DernierControleSnapshot
        {
            [JsonProperty("timestamp")]
            public DateTime Timestamp { get; set; }

            [JsonProperty("anomalies")]
            public List<MAAnomalie> Anomalies { get; set; }
        }

        /// <summary>
        /// Creates the folder on every call so that both the reader and the writer can assume it
        /// exists; CreateDirectory does nothing when it is already there.
        /// </summary>
        private static string GetDernierControlePath()
        {
            // Sous %AppData%\Cogeparc\OutilsExcel
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Zalteno",
                "OutilsExcel");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "dernier_controle_MA.json");
        }

        /// <summary>
        /// DateTime.Now stamps the save, and a null list is stored as empty, so a later read can
        /// tell "no anomaly" from "never saved".
        /// </summary>
        private static void PersisterDernierControle(List<MAAnomalie> anomalies)
        {
            try
            {
                var snapshot = new DernierControleSnapshot
                {
                    Timestamp = DateTime.Now,
                    Anomalies = anomalies ?? new List<MAAnomalie>()
                };
                string json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
                File.WriteAllText(GetDernierControlePath(), json);
            }
            catch
            {
                // Best-effort : un échec d'écriture du snapshot ne doit pas casser le contrôle.
            }
        }

        /// <summary>
        /// Returns null for a missing file and also for one that cannot be read or parsed, so a
        /// corrupt snapshot displays as "no check yet".
        /// </summary>
        private static DernierControleSnapshot LireDernierControle()
        {
            try
            {
                string path = GetDernierControlePath();
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<DernierControleSnapshot>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One finding. Document, Tableau, Champ and Valeur hold technical detail that is saved in
        /// the snapshot but not printed by the two displays. Message is the displayed text, and
        /// Ecart feeds the gap line and the monthly totals.
        /// </summary>
        private class MAAnomalie
        {
            public string Document { get; set; }
            public string Tableau { get; set; }
            public string Champ { get; set; }
            public string Valeur { get; set; }
            public string Message { get; set; }
            public string Identifiant { get; set; }
            public string Date { get; set; }          // Date du document — sert au tri chronologique + total mensuel dans le récap
            public decimal? Ecart { get; set; }       // nul si purement informative
            public List<string> TermesGrasSupplementaires { get; set; }  // termes mis en gras dans le récap en plus de Identifiant/Date
        }

        /// <summary>
        /// One entry of the result JSON array; the checks, the fill and the exports read only Id
        /// and Result.
        /// </summary>
        private class MADocument
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("file_url")]
            public string FileUrl { get; set; }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("public_url")]
            public string PublicUrl { get; set; }

            [JsonProperty("result")]
            public MAResult Result { get; set; }
        }

        /// <summary>
        /// Any list may be missing from the JSON and stay null; every method in this class that
        /// reads one either tests for null or substitutes an empty list.
        /// </summary>
        private class MAResult
        {
            [JsonProperty("metadata")]
            public MAMetadata Metadata { get; set; }

            [JsonProperty("versements")]
            public List<MAVersement> Versements { get; set; }

            [JsonProperty("bordereau_versement")]
            public List<MABordereau> BordereauVersement { get; set; }

            [JsonProperty("synthese_globale")]
            public MASynthese SyntheseGlobale { get; set; }

            [JsonProperty("lignes_virement")]
            public List<MALigneVirement> LignesVirement { get; set; }

            [JsonProperty("factures_reddition")]
            public List<MAFactureReddition> FacturesReddition { get; set; }
        }

        /// <summary>
        /// ParseDateDocument accepts only exact dd/MM/yyyy; any other form sorts last in the fill
        /// and in the displays and gets no monthly total.
        /// </summary>
        private class MAMetadata
        {
            // Date du document (dd/MM/yyyy)
            [JsonProperty("date_document")]
            public string DateDocument { get; set; }
        }

        /// <summary>
        /// Annee is an int, so a missing year becomes 0: it is reported as "année non renseignée"
        /// unless a year header cell of the sheet also parsed to 0 and matches it.
        /// </summary>
        private class MAVersement
        {
            [JsonProperty("annee")]
            public int Annee { get; set; }

            [JsonProperty("nom_categorie")]
            public string NomCategorie { get; set; }

            [JsonProperty("numero_de_piece")]
            public string NumeroDePiece { get; set; }

            [JsonProperty("details")]
            public List<object> Details { get; set; }

            [JsonProperty("montant_total")]
            public decimal MontantTotal { get; set; }
        }

        /// <summary>
        /// NumeroDocument must equal "3" + numero_bordereau of a transfer line, ignoring case, for
        /// that line to find these rows.
        /// </summary>
        private class MABordereau
        {
            [JsonProperty("numero_document")]
            public string NumeroDocument { get; set; }

            [JsonProperty("date_versement")]
            public string DateVersement { get; set; }

            [JsonProperty("nature_lue")]
            public string NatureLue { get; set; }

            [JsonProperty("montant_ht")]
            public decimal MontantHt { get; set; }

            [JsonProperty("montant_tva")]
            public decimal MontantTva { get; set; }

            [JsonProperty("taux_tva")]
            public decimal TauxTva { get; set; }
        }

        /// <summary>
        /// A missing amount deserializes to 0, which the first check then compares against the sum
        /// of the transfer lines.
        /// </summary>
        private class MASynthese
        {
            [JsonProperty("montant_total_virement")]
            public decimal MontantTotalVirement { get; set; }
        }

        /// <summary>
        /// The libellé drives routing: lines containing BDX are tied to bordereau rows, lines
        /// containing COOP to reddition invoices, and specific wordings feed fixed columns in the
        /// fill.
        /// </summary>
        private class MALigneVirement
        {
            [JsonProperty("montant")]
            public decimal Montant { get; set; }

            [JsonProperty("date_echeance")]
            public string DateEcheance { get; set; }

            [JsonProperty("date")]
            public string Date { get; set; }

            [JsonProperty("libelle")]
            public string Libelle { get; set; }

            [JsonProperty("numero_facture_avoir")]
            public string NumeroFactureAvoir { get; set; }

            [JsonProperty("numero_bordereau")]
            public string NumeroBordereau { get; set; }
        }

        /// <summary>
        /// Entite picks the entity block in the fill, AnneeCompetence the year column, and
        /// NumeroReversement is copied to the row below when EstReversementReportable accepts it.
        /// </summary>
        private class MAFactureReddition
        {
            [JsonProperty("numero_reversement")]
            public string NumeroReversement { get; set; }

            [JsonProperty("annee_competence")]
            public int AnneeCompetence { get; set; }

            [JsonProperty("montant_ht")]
            public decimal MontantHt { get; set; }

            [JsonProperty("montant_tva")]
            public decimal MontantTva { get; set; }

            [JsonProperty("entite")]
            public string Entite { get; set; }
        }

        // Compare le montant total de la synthèse à la somme des lignes de virement.
        // Renvoie true (et signale une anomalie critique) si l'écart dépasse la tolérance.
        private bool ValidateSyntheseEtLignesVirement(MADocument doc, List<MAAnomalie> anomalies)
        {
            // A document missing its result, synthesis or lines is not flagged here and so still
            // goes through the other checks.
            if (doc?.Result == null) return false;
            if (doc.Result.SyntheseGlobale == null) return false;
            if (doc.Result.LignesVirement == null) return false;

            decimal totalLignes = doc.Result.LignesVirement.Sum(l => l.Montant);
            decimal attendu = doc.Result.SyntheseGlobale.MontantTotalVirement;
            decimal ecart = totalLignes - attendu;

            if (Math.Abs(ecart) > MontantTolerance)
            {
                // This anomaly has no identifier, date or gap, so both displays list it after
                // every dated item and leave it out of the monthly totals.
                anomalies.Add(new MAAnomalie
                {
                    Document = doc.Id,
                    Tableau = "synthese_globale / lignes_virement",
                    Champ = "montant_total_virement vs Σ(lignes_virement.montant)",
                    Valeur = $"attendu = {attendu:0.00} ; calculé = {totalLignes:0.00} ; écart = {ecart:0.00}",
                    Message = "Erreur critique, la page permettant le contrôle du document est indisponible ou illisible, remplissage impossible"
                });
                return true;
            }
            return false;
        }

        // ---------- Helpers d'extraction par catégorie ---------------------

        // Regroupe les lignes de bordereau par numéro de document (insensible à la casse).
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MABordereau>> IndexBordereauxParNumero(MADocument doc)
        {
            // Keys ignore case; rows with a blank number are left out, and rows sharing a number
            // are grouped into one list.
            var index = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MABordereau>>(System.StringComparer.OrdinalIgnoreCase);
            if (doc?.Result?.BordereauVersement == null) return index;

            foreach (var b in doc.Result.BordereauVersement)
            {
                if (string.IsNullOrWhiteSpace(b.NumeroDocument)) continue;
                if (!index.TryGetValue(b.NumeroDocument, out var liste))
                {
                    liste = new System.Collections.Generic.List<MABordereau>();
                    index[b.NumeroDocument] = liste;
                }
                liste.Add(b);
            }
            return index;
        }

        /// <summary>
        /// For each transfer line whose libellé contains BDX (any case), finds the bordereau rows
        /// numbered "3" + numero_bordereau. Unlike the HT check below, keys are not de-duplicated,
        /// so two lines citing the same statement are each compared with its full total.
        /// </summary>
        private void ValidateLignesVirementVsBordereau(MADocument doc, List<MAAnomalie> anomalies)
        {
            if (doc?.Result == null) return;
            if (doc.Result.LignesVirement == null) return;
            if (doc.Result.BordereauVersement == null) return;

            var indexNumeroDocument = IndexBordereauxParNumero(doc);

            foreach (var ligne in doc.Result.LignesVirement)
            {
                if (string.IsNullOrEmpty(ligne.Libelle) || ligne.Libelle.IndexOf("BDX", StringComparison.OrdinalIgnoreCase) < 0) continue;

                // Example: numero_bordereau "12345" gives "312345"; a null number gives "3", which
                // matches only a bordereau numbered exactly "3".
                string cle = "3" + (ligne.NumeroBordereau ?? string.Empty);

                if (!indexNumeroDocument.TryGetValue(cle, out var correspondants))
                {
                    // The date text "date inconnue" fails ParseDateDocument, so this anomaly sorts
                    // last, and having no gap it adds to no total.
                    anomalies.Add(new MAAnomalie
                    {
                        Document = doc.Id,
                        Tableau = "lignes_virement → bordereau_versement",
                        Champ = $"numero_bordereau (préfixé '3') = {cle}",
                        Valeur = $"introuvable dans bordereau_versement (libellé ligne : \"{ligne.Libelle}\")",
                        Message = $"Problème sur le bordereau {cle} du date inconnue vérifier les lignes correspondantes.",
                        Identifiant = cle,
                        Date = "date inconnue"
                    });
                    continue;
                }

                // Plusieurs extractions par décompte BDX : on vérifie l'agrégé
                // (ΣHT + ΣTVA) contre la ligne de virement.
                decimal ht = correspondants.Sum(b => b.MontantHt);
                decimal tva = correspondants.Sum(b => b.MontantTva);
                decimal totalTtc = ht + tva;
                // Example: two extractions with HT 100.00 + 50.00 and TVA 20.00 + 10.00 give
                // 180.00; a line of 180.50 leaves 0.50 > 0.01 and is reported with the first
                // extraction's date.
                decimal ecartBordereau = ligne.Montant - totalTtc;

                if (Math.Abs(ecartBordereau) > MontantTolerance)
                {
                    var premier = correspondants.First();
                    string dateCorrespondante = premier.DateVersement;
                    string detail = correspondants.Count > 1
                        ? $"{correspondants.Count} extractions sommées : ΣHT {ht:0.00} + ΣTVA {tva:0.00}"
                        : $"HT {ht:0.00} + TVA {tva:0.00}";
                    anomalies.Add(new MAAnomalie
                    {
                        Document = doc.Id,
                        Tableau = "lignes_virement / bordereau_versement",
                        Champ = $"montant (ligne) vs montant_ht + montant_tva (bordereau {cle})",
                        Valeur = $"ligne = {ligne.Montant:0.00} ; bordereau ({detail}) = {totalTtc:0.00} ; écart = {ecartBordereau:0.00}",
                        Message = $"Problème sur le bordereau {cle} du {dateCorrespondante} vérifier les lignes correspondantes.",
                        Identifiant = cle,
                        Date = dateCorrespondante,
                        Ecart = ecartBordereau
                    });
                }
            }
        }

        // Pour chaque décompte BDX cité par une ligne de virement (numéro = "3" + numero_bordereau,
        // traité une seule fois), compare la somme HT du bordereau à la somme des versements de
        // même numéro de pièce. Quand excludeDivContrats est actif, un décompte composé uniquement
        // de lignes "Div Contrats - Ristournes" est ignoré.
        private void ValidateBordereauHtVsVersements(MADocument doc, List<MAAnomalie> anomalies, bool excludeDivContrats)
        {
            // All three lists are required; a document without versements is not checked here at
            // all.
            if (doc?.Result == null) return;
            if (doc.Result.LignesVirement == null) return;
            if (doc.Result.BordereauVersement == null) return;
            if (doc.Result.Versements == null) return;

            var indexNumeroDocument = IndexBordereauxParNumero(doc);

            // Versements are grouped by numero_de_piece, ignoring case, which must equal the
            // "3"-prefixed bordereau key; blank pieces are left out.
            var indexVersementsParNumero = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MAVersement>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var v in doc.Result.Versements)
            {
                if (string.IsNullOrWhiteSpace(v.NumeroDePiece)) continue;
                if (!indexVersementsParNumero.TryGetValue(v.NumeroDePiece, out var liste))
                {
                    liste = new System.Collections.Generic.List<MAVersement>();
                    indexVersementsParNumero[v.NumeroDePiece] = liste;
                }
                liste.Add(v);
            }

            var clesVues = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var ligne in doc.Result.LignesVirement)
            {
                if (string.IsNullOrEmpty(ligne.Libelle) || ligne.Libelle.IndexOf("BDX", StringComparison.OrdinalIgnoreCase) < 0) continue;

                string cle = "3" + (ligne.NumeroBordereau ?? string.Empty);
                // Each statement is compared once, even when several transfer lines cite it.
                if (!clesVues.Add(cle)) continue;
                // Statements not found are skipped here; ValidateLignesVirementVsBordereau, which
                // runs first on the same lines, has already reported them.
                if (!indexNumeroDocument.TryGetValue(cle, out var correspondants)) continue;

                // A statement is skipped only when every one of its extractions reads "Div
                // Contrats - Ristournes"; a mixed statement is still compared in full.
                if (excludeDivContrats && correspondants.All(b => ContientNorm(b.NatureLue, "Div Contrats - Ristournes")))
                    continue;

                decimal totalBordereau = correspondants.Sum(b => b.MontantHt);

                // With no versement of this piece number the total stays 0, so the whole HT sum
                // becomes the écart.
                decimal totalVersements = 0;
                if (indexVersementsParNumero.TryGetValue(cle, out var verses))
                    totalVersements = verses.Sum(v => v.MontantTotal);

                // Example: HT 250.00 against versements 200.00 + 49.00 gives 1.00 > 0.01,
                // reported; 249.995 would give 0.005 and pass.
                decimal ecart = totalBordereau - totalVersements;

                if (Math.Abs(ecart) > MontantTolerance)
                {
                    var premier = correspondants.First();
                    string dateCorrespondante = premier.DateVersement;
                    // verses is null when no versement matched the key, which reads as 0 lines.
                    int nbVersements = verses?.Count ?? 0;
                    // Natures lues des extractions, sans doublons ("Mandats / Ristournes").
                    string naturesLues = string.Join(" / ", correspondants
                        .Select(b => b?.NatureLue)
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Distinct(StringComparer.OrdinalIgnoreCase));
                    // The leading space separates the natures from the key in the message; with
                    // none, the message reads straight from the key to the date.
                    string extraction = string.IsNullOrEmpty(naturesLues) ? string.Empty : $" {naturesLues}";
                    anomalies.Add(new MAAnomalie
                    {
                        Document = doc.Id,
                        Tableau = "bordereau_versement / versements",
                        Champ = $"Σ(montant_ht bordereau {cle}) vs Σ(versements.montant_total) sur numero_de_piece={cle}",
                        Valeur = $"bordereau (ΣHT, {correspondants.Count} extr.) = {totalBordereau:0.00} ; versements ({nbVersements} lignes) = {totalVersements:0.00} ; écart = {ecart:0.00}",
                        Message = $"Problème sur le bordereau {cle}{extraction} du {dateCorrespondante} vérifier les lignes correspondantes.",
                        Identifiant = cle,
                        Date = dateCorrespondante,
                        Ecart = ecart,
                        TermesGrasSupplementaires = string.IsNullOrEmpty(naturesLues)
                            ? null
                            : new List<string> { naturesLues }
                    });
                }
            }
        }

        // ---------------------------------------------------------------
        // Pour chaque ligne de virement dont le libellé mentionne "COOP", vérifie
        // qu'il existe dans factures_reddition une facture dont (montant_ht + montant_tva)
        // correspond au montant de la ligne. Sinon signale un reversement Coopernic / Coopelec manquant.
        // ---------------------------------------------------------------
        private void ValidateFacturesReddition(MADocument doc, List<MAAnomalie> anomalies)
        {
            // Each COOP line is tested with Any against the whole invoice list, so one invoice can
            // satisfy several lines. Example: a line of 1200.00 matches HT 1000.00 + TVA 200.00;
            // with TVA 199.98 the gap of 0.02 exceeds the tolerance and the line is reported with
            // its full amount as écart.
            if (doc?.Result == null) return;
            if (doc.Result.FacturesReddition == null) return;
            if (doc.Result.LignesVirement == null) return;
            // The document date, not a line date, is used for sorting and for the monthly total.
            string dateDocument = doc.Result.Metadata?.DateDocument ?? "date inconnue";
            foreach (var ligne in doc.Result.LignesVirement)
            {
                if (string.IsNullOrEmpty(ligne?.Libelle) || ligne.Libelle.IndexOf("COOP", StringComparison.OrdinalIgnoreCase) < 0) continue;

                bool correspondance = doc.Result.FacturesReddition.Any(f =>
                    Math.Abs((f.MontantHt + f.MontantTva) - ligne.Montant) <= MontantTolerance);

                if (!correspondance)
                {
                    // fr-FR "N2" plus €; the same text goes into the bold terms so the amount
                    // stands out in the message.
                    string montantFmt = ligne.Montant.ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " €";
                    anomalies.Add(new MAAnomalie
                    {
                        Document = doc.Id,
                        Tableau = "lignes_virement → factures_reddition",
                        Champ = $"montant (ligne Coop \"{ligne.Libelle}\")",
                        Valeur = $"{ligne.Montant:0.00} — aucun (montant_ht + montant_tva) correspondant dans factures_reddition",
                        Message = $"Un reversement Coopernic / Coopelec semble manquant dans les reversements du {dateDocument} (ligne \"{ligne.Libelle}\", montant {montantFmt}).",
                        Identifiant = ligne.Libelle,
                        Date = dateDocument,
                        Ecart = ligne.Montant,
                        TermesGrasSupplementaires = new List<string> { montantFmt }
                    });
                }
            }
        }

        // ---------------------------------------------------------------
        // Popup récap — une ligne par anomalie (triée par date croissante,
        // avec sous-total mensuel des écarts).
        // ---------------------------------------------------------------
        private void AfficherRecapAnomalies(List<MAAnomalie> anomalies)
        {
            // An empty list still opens a success popup; RunCoherenceCheckAndExport calls this
            // whenever the final gap is non-zero, even when no check found anything.
            if (anomalies == null || anomalies.Count == 0)
            {
                using (var form = new EndingForm("Contrôle de cohérence", "Aucune anomalie détectée.", isSuccess: true))
                {
                    form.ShowDialog();
                }
                return;
            }

            // Tri chronologique ascendant par date du document ; date absente/non
            // parseable → en fin de liste. Tri stable (OrderBy), donc l'ordre
            // d'insertion est conservé pour les anomalies de même jour.
            var anomaliesOrdonnees = anomalies
                .OrderBy(a => ParseDateDocument(a.Date) ?? DateTime.MaxValue)
                .ToList();

            var segments = BuildAnomaliesRichSegments(anomaliesOrdonnees, includeHeaderCount: true);

            using (var form = new EndingForm("Contrôle de cohérence — Anomalies détectées", segments, isSuccess: false))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Produces the same layout as BuildDernierControleDocument as EndingForm segments: an
        /// optional count header, then for each anomaly a blank separator, the message with bold
        /// terms, an indented gap line, and a month total after each month's last anomaly. The
        /// input must already be sorted by date for the totals to follow their month.
        /// </summary>
        private static List<EndingForm.RichSegment> BuildAnomaliesRichSegments(List<MAAnomalie> anomalies, bool includeHeaderCount)
        {
            var segments = new List<EndingForm.RichSegment>();

            if (includeHeaderCount)
            {
                segments.Add(new EndingForm.RichSegment { Text = $"{anomalies.Count} anomalie(s) détectée(s) :" });
                segments.Add(new EndingForm.RichSegment { Text = "", NewLine = true });
            }

            // On pré-calcule pour chaque mois le total des écarts : on le
            // met en gras à la fin du bloc mensuel.
            var totauxParMois = new System.Collections.Generic.Dictionary<int, decimal>();
            foreach (var anomalie in anomalies)
            {
                if (!anomalie.Ecart.HasValue) continue;
                var date = ParseDateDocument(anomalie.Date);
                if (!date.HasValue) continue;

                int monthKey = date.Value.Year * 100 + date.Value.Month; // clé chronologique unique
                totauxParMois.TryGetValue(monthKey, out decimal prev);
                totauxParMois[monthKey] = prev + anomalie.Ecart.Value;
            }

            // Culture FR pour le libellé du mois
            var ci = CultureInfo.GetCultureInfo("fr-FR");

            void FlushTotalMois(int monthKey)
            {
                if (monthKey == -1) return;
                if (!totauxParMois.TryGetValue(monthKey, out decimal total)) return;

                int year = monthKey / 100;
                int month = monthKey % 100;
                string mois = ci.DateTimeFormat.GetMonthName(month);
                if (!string.IsNullOrEmpty(mois))
                    mois = char.ToUpper(mois[0], ci) + mois.Substring(1);

                segments.Add(new EndingForm.RichSegment { Text = $"   Total {mois} {year} : ", NewLine = true });
                segments.Add(new EndingForm.RichSegment { Text = FormatEcart(total), Bold = true });
            }

            // With a header, the first anomaly also gets a blank separator after it; without one,
            // the list starts directly on the first message.
            bool premiereAnomalie = !includeHeaderCount;
            int moisCourant = -1;
            foreach (var a in anomalies)
            {
                var date = ParseDateDocument(a.Date);
                int monthKey = date.HasValue ? date.Value.Year * 100 + date.Value.Month : -1;

                // Changement de mois → on flush le bloc précédent
                if (moisCourant != -1 && monthKey != moisCourant)
                    FlushTotalMois(moisCourant);

                if (!premiereAnomalie)
                    segments.Add(new EndingForm.RichSegment { Text = "", NewLine = true });
                premiereAnomalie = false;

                // Identifiant, date et termes supplémentaires mis en gras dans le message.
                var extrasBold = new List<string>();
                if (!string.IsNullOrWhiteSpace(a.Identifiant)) extrasBold.Add(a.Identifiant);
                if (!string.IsNullOrWhiteSpace(a.Date)) extrasBold.Add(a.Date);
                if (a.TermesGrasSupplementaires != null)
                    foreach (var extra in a.TermesGrasSupplementaires)
                        if (!string.IsNullOrWhiteSpace(extra)) extrasBold.Add(extra);
                AppendMessageWithBold(segments, "• " + (a.Message ?? string.Empty), extrasBold);

                if (a.Ecart.HasValue)
                {
                    segments.Add(new EndingForm.RichSegment { Text = "   Écart : ", NewLine = true });
                    segments.Add(new EndingForm.RichSegment
                    {
                        Text = FormatEcart(a.Ecart.Value),
                        Bold = true
                    });
                }

                moisCourant = monthKey;
            }

            // Dernier mois
            FlushTotalMois(moisCourant);

            return segments;
        }

        // Ajoute `message` à `segments` en mettant en gras les `boldTerms` trouvés ;
        // le premier segment du message commence une nouvelle ligne.
        private static void AppendMessageWithBold(List<EndingForm.RichSegment> segments, string message, List<string> boldTerms)
        {
            // Segments after the first continue on the same line. Example: "• abc 312 def" with
            // term "312" gives "• abc " on a new line, bold "312", then " def".
            if (string.IsNullOrEmpty(message))
            {
                // An empty message still opens a line, so the gap line that follows stays separate
                // from the previous anomaly.
                segments.Add(new EndingForm.RichSegment { Text = string.Empty, NewLine = true });
                return;
            }

            if (boldTerms == null) boldTerms = new List<string>();

            bool premierSegment = true;
            int cursor = 0;
            while (cursor < message.Length)
            {
                int idx = -1;
                string foundTerm = null;
                foreach (var term in boldTerms)
                {
                    int found = message.IndexOf(term, cursor, StringComparison.Ordinal);
                    if (found >= 0 && (idx < 0 || found < idx))
                    {
                        idx = found;
                        foundTerm = term;
                    }
                }

                if (idx < 0)
                {
                    segments.Add(new EndingForm.RichSegment { Text = message.Substring(cursor), NewLine = premierSegment });
                    break;
                }

                if (idx > cursor)
                {
                    segments.Add(new EndingForm.RichSegment { Text = message.Substring(cursor, idx - cursor), NewLine = premierSegment });
                    premierSegment = false;
                }

                // When the message starts with a term, the bold segment itself opens the new line.
                segments.Add(new EndingForm.RichSegment { Text = foundTerm, Bold = true, NewLine = premierSegment });
                premierSegment = false;
                cursor = idx + foundTerm.Length;
            }
        }

        /// <summary>
        /// Example: −1234.5 becomes "-1 234,50 €" using the fr-FR group and decimal separators.
        /// </summary>
        private static string FormatEcart(decimal ecart)
        {
            var ci = CultureInfo.GetCultureInfo("fr-FR");
            return ecart.ToString("N2", ci) + " €";
        }

        // ---------------------------------------------------------------
        // Export : écrit les 4 tableaux extraits du JSON dans des onglets Excel
        // (versements / bordereau_versement / lignes_virement / factures_reddition)
        // du classeur actif. Un onglet existant est vidé avant réécriture.
        // ---------------------------------------------------------------
        private void ExportMAToExcel(List<MADocument> documents)
        {
            // Writes the four raw tables of all documents, one sheet each, with a source_document
            // column so every row can be traced to its document. Redraw and alerts are suspended,
            // then restored to their previous values even if a write throws.
            Excel.Workbook wb = app.ActiveWorkbook;
            if (wb == null)
            {
                System.Windows.Forms.MessageBox.Show("Aucun classeur Excel actif. Export annulé.",
                    "Export impossible", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            bool screenUpdating = app.ScreenUpdating;
            bool displayAlerts = app.DisplayAlerts;
            app.ScreenUpdating = false;
            app.DisplayAlerts = false;

            try
            {
                ExportVersements(wb, documents);
                ExportBordereau(wb, documents);
                ExportLignesVirement(wb, documents);
                ExportFacturesReddition(wb, documents);
            }
            finally
            {
                app.ScreenUpdating = screenUpdating;
                app.DisplayAlerts = displayAlerts;
            }
        }

        /// <summary>
        /// The name match ignores case; a found sheet has all its cells cleared, and a missing one
        /// is appended after the last sheet.
        /// </summary>
        private Excel.Worksheet GetOrCreateSheet(Excel.Workbook wb, string sheetName)
        {
            Excel.Worksheet ws = null;
            foreach (Excel.Worksheet s in wb.Sheets)
            {
                if (string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase))
                { ws = s; break; }
            }

            if (ws == null)
            {
                ws = (Excel.Worksheet)wb.Sheets.Add(After: wb.Sheets[wb.Sheets.Count]);
                ws.Name = sheetName;
            }
            else
            {
                ws.Cells.Clear();
            }

            return ws;
        }

        // Écrit d'un seul coup une grille [en-têtes + lignes] dans la feuille, première ligne en gras.
        private void WriteGrid(Excel.Worksheet ws, string[] headers, List<object[]> rows)
        {
            // One COM write for the whole grid instead of one per cell. Every row array must hold
            // at least headers.Length items or the copy throws; with no rows, only the header line
            // is written.
            int colCount = headers.Length;
            int totalRows = rows.Count + 1;
            var data = new object[totalRows, colCount];

            for (int c = 0; c < colCount; c++)
                data[0, c] = headers[c];

            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < colCount; c++)
                    data[r + 1, c] = rows[r][c];

            Excel.Range target = ws.Range[ws.Cells[1, 1], ws.Cells[totalRows, colCount]];
            target.Value2 = data;

            // Gras sur la ligne d'en-têtes
            Excel.Range headerRange = ws.Range[ws.Cells[1, 1], ws.Cells[1, colCount]];
            headerRange.Font.Bold = true;

            // Releases the COM range references right away instead of waiting for garbage
            // collection.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(headerRange);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(target);
        }

        private void ExportVersements(Excel.Workbook wb, List<MADocument> documents)
        {
            // Documents without versements add no rows; years and amounts go in as numbers.
            Excel.Worksheet ws = GetOrCreateSheet(wb, "versements");

            string[] headers = { "source_document", "annee", "nom_categorie", "numero_de_piece", "montant_total" };
            var rows = new List<object[]>();

            foreach (var doc in documents)
            {
                if (doc.Result?.Versements == null) continue;
                foreach (var v in doc.Result.Versements)
                {
                    rows.Add(new object[]
                    {
                        doc.Id,
                        v.Annee,
                        v.NomCategorie,
                        v.NumeroDePiece,
                        v.MontantTotal
                    });
                }
            }

            WriteGrid(ws, headers, rows);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
        }

        private void ExportBordereau(Excel.Workbook wb, List<MADocument> documents)
        {
            Excel.Worksheet ws = GetOrCreateSheet(wb, "bordereau_versement");

            string[] headers = { "source_document", "numero_document", "date_versement", "nature_lue", "montant_ht", "montant_tva", "taux_tva" };
            var rows = new List<object[]>();

            foreach (var doc in documents)
            {
                if (doc.Result?.BordereauVersement == null) continue;
                foreach (var b in doc.Result.BordereauVersement)
                {
                    rows.Add(new object[]
                    {
                        doc.Id,
                        b.NumeroDocument,
                        b.DateVersement,
                        b.NatureLue,
                        b.MontantHt,
                        b.MontantTva,
                        b.TauxTva
                    });
                }
            }

            WriteGrid(ws, headers, rows);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
        }

        private void ExportLignesVirement(Excel.Workbook wb, List<MADocument> documents)
        {
            Excel.Worksheet ws = GetOrCreateSheet(wb, "lignes_virement");

            string[] headers = { "source_document", "montant", "date_echeance", "date", "libelle", "numero_facture_avoir", "numero_bordereau", "montant_total_virement" };
            var rows = new List<object[]>();

            foreach (var doc in documents)
            {
                if (doc.Result?.LignesVirement == null) continue;
                // montant_total_virement est porté par le document — on le
                // répète sur chaque ligne de virement pour ne rien perdre
                object montantTotal = doc.Result.SyntheseGlobale != null
                    ? (object)doc.Result.SyntheseGlobale.MontantTotalVirement
                    : null;

                foreach (var l in doc.Result.LignesVirement)
                {
                    rows.Add(new object[]
                    {
                        doc.Id,
                        l.Montant,
                        l.DateEcheance,
                        l.Date,
                        l.Libelle,
                        l.NumeroFactureAvoir,
                        l.NumeroBordereau,
                        montantTotal
                    });
                }
            }

            WriteGrid(ws, headers, rows);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
        }

        private void ExportFacturesReddition(Excel.Workbook wb, List<MADocument> documents)
        {
            Excel.Worksheet ws = GetOrCreateSheet(wb, "factures_reddition");

            string[] headers = { "source_document", "numero_reversement", "annee_competence", "montant_ht", "montant_tva", "entite" };
            var rows = new List<object[]>();

            foreach (var doc in documents)
            {
                if (doc.Result?.FacturesReddition == null) continue;
                foreach (var f in doc.Result.FacturesReddition)
                {
                    rows.Add(new object[]
                    {
                        doc.Id,
                        f.NumeroReversement,
                        f.AnneeCompetence,
                        f.MontantHt,
                        f.MontantTva,
                        f.Entite
                    });
                }
            }

            WriteGrid(ws, headers, rows);
            System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
        }

        // =========================================================================
        // REMPLISSAGE DU TABLEAU : "Reversements marges arrières"
        // -------------------------------------------------------------------------
        // Chaque document du JSON occupe une ligne de données (suivie d'une ligne
        // portant les numéros de reversement) dans la feuille copiée du template.
        // =========================================================================

        private static bool EstColonneInseree(int col)
        {
            // Example: 20, 23 and 89 are inserted columns; 19, 27 and 90 are not.
            for (int k = 0; k < InsertionsDebut.Length; k++)
                if (col >= InsertionsDebut[k] && col <= InsertionsFin[k]) return true;
            return false;
        }

        /// <summary>
        /// Remplit le tableau avec le template avec détail, sans collecte d'anomalies.
        /// </summary>
        /// <param name="cheminJson">
        /// Chemin du JSON de résultats. Passer null/vide utilise le chemin par défaut (DefaultMAReversementJsonPath).
        /// </param>
        public void RemplirTableauReversement(string cheminJson)
        {
            // Entry without an anomaly list: SignalerAnneeNonReportee does nothing when the list
            // is null, so amounts that cannot be placed by year are left out without a trace.
            RemplirTableauReversement(cheminJson, null, avecDetail: true);
        }

        /// <summary>Remplit le tableau avec le template choisi via `avecDetail` — avec ou sans le détail
        /// par catégorie — copié en tête du classeur actif. Les montants non reportés sont ajoutés à
        /// `anomaliesRemplissage`.</summary>
        private void RemplirTableauReversement(string cheminJson, List<MAAnomalie> anomaliesRemplissage, bool avecDetail)
        {
            // Inputs are checked before Excel is touched. A missing JSON or template throws
            // FileNotFoundException, and zero or more than 13 documents throws
            // InvalidOperationException; callers receive these exceptions.
            if (string.IsNullOrWhiteSpace(cheminJson))
                cheminJson = DefaultMAReversementJsonPath;

            if (!File.Exists(cheminJson))
                throw new FileNotFoundException("Fichier JSON introuvable : " + cheminJson);

            string nomTemplate = avecDetail ? MA_TEMPLATE_FILE : MA_TEMPLATE_FILE_SS_DETAIL;
            // The template must sit in the application's base directory.
            string cheminTemplate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nomTemplate);
            if (!File.Exists(cheminTemplate))
                throw new FileNotFoundException("Template introuvable : " + cheminTemplate);

            List<MADocument> documents = JsonConvert.DeserializeObject<List<MADocument>>(File.ReadAllText(cheminJson)) ?? new List<MADocument>();
            if (documents.Count == 0) throw new InvalidOperationException("Le JSON ne contient aucun document.");
            if (documents.Count > MaxDocumentsRemplissage)
                throw new InvalidOperationException(
                    $"Trop de documents à reporter : {documents.Count} > {MaxDocumentsRemplissage} emplacements disponibles (lignes {FirstDataRow}-{LastDataRow}).");

            // Tri chronologique des documents avant écriture en lignes
            // successives (FirstDataRow, FirstDataRow+2, …).
            // Date illisible : clé MaxValue → fin du tableau.
            documents = documents
                .Select(d => new { Doc = d, Date = ParseDateDocument(d?.Result?.Metadata?.DateDocument) })
                .OrderBy(x => x.Date ?? DateTime.MaxValue)
                .Select(x => x.Doc)
                .ToList();

            Excel.Workbook templateWb = null;
            Excel.Workbook classeurActuel = null;
            Excel.Worksheet templateWs = null;
            Excel.Worksheet ws = null;
            Excel.Sheets classeurSheetsToReleaseLater = null;
            // Saved here and restored in the finally block whatever happens in between.
            bool screenUpdating = app.ScreenUpdating;
            bool displayAlerts = app.DisplayAlerts;

            try
            {
                app.ScreenUpdating = false;
                app.DisplayAlerts = false;

                classeurActuel = app.ActiveWorkbook;
                if (classeurActuel == null)
                    throw new InvalidOperationException("Aucun classeur Excel actif.");

                // Template ouvert en lecture seule, sa feuille est copiée avant la première
                // feuille du classeur utilisateur.
                templateWb = app.Workbooks.Open(cheminTemplate, Type.Missing, true); // true = ReadOnly
                // Indexing Sheets by name throws when the template lacks this sheet; the finally
                // block still closes the read-only template.
                templateWs = templateWb.Sheets[TemplateSheetName];
                classeurSheetsToReleaseLater = classeurActuel.Sheets;
                // Copy inserts before the current first sheet, so Sheets[1] is the new copy. Each
                // run adds another copy at the front, and LireEcartFinalNonNul relies on the
                // newest one being first.
                templateWs.Copy(Before: classeurSheetsToReleaseLater[1]);
                ws = (Excel.Worksheet)classeurActuel.Sheets[1];

                // Années de compétence lues depuis la ligne 8 du tableau copié.
                int[] anneesBG = LireAnneesBG(ws);
                // The three-column year block at column 33 exists only in the detailed template,
                // so the no-detail path passes null.
                int[] anneesScamark = avecDetail ? LireAnneesScamark(ws) : null;

                for (int i = 0; i < documents.Count; i++)
                {
                    // Example: i = 0 → row 10, i = 3 → row 16; the odd row after each one receives
                    // the reversement numbers.
                    int rowCible = FirstDataRow + RowStride * i;
                    if (avecDetail)
                        EcrireLigneDocument(ws, rowCible, documents[i], anneesBG, anneesScamark, anomaliesRemplissage);
                    else
                        EcrireLigneDocumentSsDetail(ws, rowCible, documents[i], anneesBG, anomaliesRemplissage);
                }

                // Force le recalcul des formules Excel.
                ws.Calculate();

                // Ferme le template sans sauvegarder.
                templateWb.Close(false);
                // Set to null once closed, so the finally block does not close it a second time.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(templateWb);
                templateWb = null;
            }
            finally
            {
                // Runs on success and on failure, releasing every COM reference taken above.
                if (templateWs != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(templateWs);
                if (classeurSheetsToReleaseLater != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(classeurSheetsToReleaseLater);
                if (ws != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
                if (templateWb != null)
                {
                    try { templateWb.Close(false); } catch { /* déjà fermé */ }
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(templateWb);
                }

                app.ScreenUpdating = screenUpdating;
                app.DisplayAlerts = displayAlerts;
            }
        }

        // Lit les années de compétence en B8:G8. anneesBG[0] = -1 (B8), anneesBG[1..5] = années de C8..G8.
        private static int[] LireAnneesBG(Excel.Worksheet ws)
        {
            // Une seule lecture COM de la plage d'en-tête.
            var range = ws.Range["B8:G8"];
            // Value2 of a multi-cell range is a 1-based object[,]: values[1,1] is B8, and
            // values[1,2..6] are C8..G8, stored in years[1..5]. years[0] = −1 gives each block's
            // first column no positive year, so it takes amounts through the catch-all in
            // DistribuerParAnnee.
            try
            {
                var values = range.Value2 as object[,];
                var years = new int[6];
                years[0] = -1;
                for (int c = 2; c <= 6; c++)
                    years[c - 1] = ParseAnneeFromCell(values?[1, c]);
                return years;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
            }
        }

        // Lit les années des colonnes du bloc Scamark (avec détail) en AG8:AI8.
        private static int[] LireAnneesScamark(Excel.Worksheet ws)
        {
            // values[1,1..3] are AG8..AI8, the three columns of the block written from colStart
            // 33.
            var range = ws.Range["AG8:AI8"];
            try
            {
                var values = range.Value2 as object[,];
                var years = new int[3];
                for (int a = 33; a <= 35; a++)
                    years[a - 33] = ParseAnneeFromCell(values?[1, a - 32]);
                return years;
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
            }
        }

        // Lit l'écart final du tableau rempli (EO36 avec détail, BN36 sans détail) sur la
        // première feuille du classeur actif. Renvoie true si le récap doit être affiché.
        private bool LireEcartFinalNonNul(bool avecDetail)
        {
            Excel.Workbook wbActif = app.ActiveWorkbook;
            if (wbActif == null) return true;

            Excel.Worksheet ws = null;
            Excel.Range rngEcart = null;
            try
            {
                ws = (Excel.Worksheet)wbActif.Sheets[1];
                string celluleEcart = avecDetail ? "EO36" : "BN36";
                rngEcart = ws.Range[celluleEcart];
                object val = rngEcart.Value2;

                // Cellule vide → pas d'affichage ; valeur non convertible → affichage.
                if (val == null) return false;
                double d = Convert.ToDouble(val, CultureInfo.InvariantCulture);
                return Math.Abs(d) > 0; // ≠ 0
            }
            catch
            {
                return true;
            }
            finally
            {
                if (rngEcart != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(rngEcart);
                if (ws != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(ws);
            }
        }

        /// <summary>
        /// Value2 returns numbers as double, so a numeric year header takes the first branch and is
        /// truncated; text that parses as an integer is used, and anything else, including an empty
        /// cell, gives 0.
        /// </summary>
        private static int ParseAnneeFromCell(object cell)
        {
            if (cell == null) return 0;
            if (cell is double d) return (int)d;
            if (cell is int i) return i;
            return int.TryParse(cell.ToString(), out int parsed) ? parsed : 0;
        }

        // Parse une date de document (dd/MM/yyyy exact). Retourne null si absente ou invalide.
        private static DateTime? ParseDateDocument(string s)
        {
            // The text is trimmed, and the day and month need two digits and the year four, so
            // "5/1/…" or a trailing time gives null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (DateTime.TryParseExact(s.Trim(), "dd/MM/yyyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
            return null;
        }

        // Écrit la ligne d'un document dans le tableau avec détail.
        private void EcrireLigneDocument(Excel.Worksheet ws, int row, MADocument doc, int[] anneesBG, int[] anneesScamark, List<MAAnomalie> anomalies)
        {
            // Builds the whole 144-column row in memory (index = column − 1) and writes it in a
            // few contiguous COM ranges; coopRows gathers the reversement numbers for the row
            // below.
            var rowData = new object[1, LastDataCol];
            var coopRows = new object[1, LastDataCol];

            // Colonnes de données mises à zéro, hors colonnes insérées.
            for (int c = 2; c <= LastMappedContigCol; c++)
                if (!EstColonneInseree(c)) rowData[0, c - 1] = 0.0;

            // Index 143 is column 144, the total, preset to 0 for a document without a synthesis.
            rowData[0, 143] = 0.0;

            // Date du Décompte (col A, dd/MM/yyyy)
            string dateStr = doc?.Result?.Metadata?.DateDocument ?? string.Empty;
            // Kept as the raw string; the cell is given text format before the write so Excel does
            // not turn it into a date serial.
            rowData[0, 0] = dateStr;

            var r = doc?.Result;
            var versements = r?.Versements ?? new List<MAVersement>();
            var lignes = r?.LignesVirement ?? new List<MALigneVirement>();
            var bordereaux = r?.BordereauVersement ?? new List<MABordereau>();
            // Null lists become empty, so every category below writes 0 instead of throwing.
            // Matching is by normalized substring, so a versement whose name contains several
            // needles is counted in each of those columns.
            var factures = r?.FacturesReddition ?? new List<MAFactureReddition>();

            // Vrai si la pièce du versement correspond à une ligne de bordereau portant de la TVA.
            bool PieceFactureeAvecTva(MAVersement v)
            {
                // Compares normalized piece numbers with every bordereau row of the document, not
                // only BDX-linked ones. The result splits several categories between their
                // "without TVA" columns (36–41, 52, 53) and their "with TVA" columns (132–134).
                if (v == null || string.IsNullOrWhiteSpace(v.NumeroDePiece)) return false;
                string piece = NormaliserClef(v.NumeroDePiece);
                foreach (var b in bordereaux)
                {
                    if (!string.IsNullOrWhiteSpace(b?.NumeroDocument) && NormaliserClef(b.NumeroDocument) == piece && b.MontantTva != 0m)
                        return true;
                }
                return false;
            }

            // TEL
            DistribuerParAnnee(
                rowData,
                colStart: 2,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "TEL")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "TEL");

            // Internet (BRII)
            DistribuerParAnnee(
                rowData,
                colStart: 8,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "52 BRII")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "BRII");

            // Ristournes CRPN
            DistribuerParAnnee(
                rowData,
                colStart: 14,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "3 Risto")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Ristournes CRPN");

            // Ristournes RCD
            DistribuerParAnnee(
                rowData,
                colStart: 27,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "Ristourne RCD")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Ristournes RCD");

            // Scamark (sans fourre-tout : anomalie si année inconnue)
            DistribuerParAnnee(
                rowData,
                colStart: 33,
                anneesScamark, hasCatchAll: false,
                versements.Where(v =>
                    ContientNorm(v.NomCategorie, "Scamark"))
                    .Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Scamark");

            // Ristournes ARC non facturées avec TVA
            DistribuerParAnnee(
                rowData,
                colStart: 36,
                anneesBG, hasCatchAll: true,
                versements.Where(v => EstRistourneArc(v.NomCategorie) && !PieceFactureeAvecTva(v))
                    .Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Ristournes ARC (sans TVA)");

            // Ristourne Connaissance Clients
            DistribuerParAnnee(
                rowData,
                colStart: 42,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "Ristourne Connaissance Clients")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Ristourne Connaissance Clients");

            // Siplec
            rowData[0, 47] = SommeOuFormule(versements.Where(v => ContientNorm(v.NomCategorie, "Siplec")).Select(v => v.MontantTotal));

            // Produits financiers
            rowData[0, 48] = SommeOuFormule(versements.Where(v => ContientNormApprox(v.NomCategorie, "Produits financiers Galec", 1)).Select(v => v.MontantTotal));

            // Mandats
            rowData[0, 49] = SommeOuFormule(versements.Where(v => ContientNorm(v.NomCategorie, "Mandats BRII")).Select(v => v.MontantTotal));
            // The two mandate columns sum their category with no split by year; SommeOuFormule
            // leaves 0 when nothing matches.
            rowData[0, 50] = SommeOuFormule(versements.Where(v => ContientNorm(v.NomCategorie, "Mandats TL")).Select(v => v.MontantTotal));

            // Versements sans facture avec TVA
            rowData[0, 51] = SommeOuFormule(versements.Where(v => ContientNorm(v.NomCategorie, "Contrats Trade Parcours Gagnants") && !PieceFactureeAvecTva(v)).Select(v => v.MontantTotal));
            // Column 53: "Ristournes diverses" within one edit whose piece carries no TVA, plus
            // any category containing the "Produits activité d'intermédiaire" wording, whatever
            // its TVA.
            rowData[0, 52] = SommeOuFormule(versements.Where(v => (EgaleNormApprox(v.NomCategorie, "Ristournes diverses", 1) && !PieceFactureeAvecTva(v)) || ContientNorm(v.NomCategorie, "Produits activité d'intermédiaire Coopelec")).Select(v => v.MontantTotal));

            // Column 54 is fed by transfer lines matched on their libellé, not by versements.
            rowData[0, 53] = SommeOuFormule(lignes.Where(l => ContientNorm(l.Libelle, "RISTOURNE SCABEL")).Select(l => l.Montant));

            // Coopernic — HT par année, numéros de reversement sur la ligne inférieure, puis TVA
            DistribuerParAnneeAvecReversement(
                rowData, coopRows,
                colStart: 55,
                anneesBG, hasCatchAll: true,
                factures.Where(f => ContientNorm(f.Entite, "COOPERNIC")),
                anomalies, doc, "Coopernic");
            // Column 61 sums the entity's invoice TVA with no split by year; its HT went to 55–60
            // above, with reversement numbers for 56–60.
            rowData[0, 60] = SommeOuFormule(factures.Where(f => ContientNorm(f.Entite, "COOPERNIC")).Select(f => f.MontantTva));

            // Coopelec — même principe
            DistribuerParAnneeAvecReversement(
                rowData, coopRows,
                colStart: 62,
                anneesBG, hasCatchAll: true,
                factures.Where(f => ContientNorm(f.Entite, "COOPELEC")),
                anomalies, doc, "Coopelec");
            // The second entity mirrors the first: HT by year in 62–67 and TVA in 68.
            rowData[0, 67] = SommeOuFormule(factures.Where(f => ContientNorm(f.Entite, "COOPELEC")).Select(f => f.MontantTva));

            // Couverture Frais de gestion + TVA
            DistribuerParAnnee(
                rowData,
                colStart: 69,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "54 Couv. Frais gestion")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Couv. Frais gestion");
            // Column 75 takes the TVA from bordereau rows whose nature reads "Frais de Gestion",
            // not from the versements distributed just above.
            rowData[0, 74] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Frais de Gestion")).Select(b => b.MontantTva));

            // Contrat Région + TVA
            DistribuerParAnnee(
                rowData,
                colStart: 76,
                anneesBG, hasCatchAll: true,
                versements.Where(v => ContientNorm(v.NomCategorie, "12 Contrat Région")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)),
                anomalies, doc, "Contrat Région.");
            // Column 82 takes the TVA from bordereau rows whose nature reads "Contrat Région".
            rowData[0, 81] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Contrat Région")).Select(b => b.MontantTva));

            // Contrats d'application et autres catégories ventilées par année
            DistribuerParAnnee(rowData, 90, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Contrats d'application trade marketing", 1)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Contrats d'application trade marketing");
            // These blocks use whole-name approximate equality: "Contrats d'application" is far
            // more than one edit away from its longer variants, so each versement lands in a
            // single block.
            DistribuerParAnnee(rowData, 96, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Contrats d'application", 1)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Contrats d'application");
            DistribuerParAnnee(rowData, 102, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Contrats d'application prest.service", 1)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Contrats d'application prest.service");
            DistribuerParAnnee(rowData, 108, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Contrats d'application prest.techniques", 1)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Contrats d'application prest.techniques");
            DistribuerParAnnee(rowData, 114, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Contrats Salon", 1)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Contrats Salon");
            // Two edits allowed here; "Mise en œuvre op coll com" is within two of the needle,
            // because œ has no FormD decomposition and "oe" → "œ" costs one substitution and one
            // deletion.
            DistribuerParAnnee(rowData, 120, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Mise en oeuvre op coll com", 2)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Mise en oeuvre op coll com");
            // Versements named "Frais de Gestion" are split by year here, separate from the
            // bordereau TVA written to column 75.
            DistribuerParAnnee(rowData, 126, anneesBG, true, versements.Where(v => EgaleNormApprox(v.NomCategorie, "Frais de Gestion", 1)).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Frais de Gestion");

            // Versements facturés avec TVA
            rowData[0, 131] = SommeOuFormule(versements.Where(v => ContientNorm(v.NomCategorie, "Contrats Trade Parcours Gagnants") && PieceFactureeAvecTva(v)).Select(v => v.MontantTotal));
            // The "with TVA" counterparts of columns 52, 37–42 and 53: the same category tests
            // with PieceFactureeAvecTva true, so each versement goes to one side only.
            rowData[0, 132] = SommeOuFormule(versements.Where(v => EstRistourneArc(v.NomCategorie) && PieceFactureeAvecTva(v)).Select(v => v.MontantTotal));
            rowData[0, 133] = SommeOuFormule(versements.Where(v => (EgaleNormApprox(v.NomCategorie, "Ristournes diverses", 1) && PieceFactureeAvecTva(v)) || ContientNorm(v.NomCategorie, "Gestion Flux Données")).Select(v => v.MontantTotal));
            rowData[0, 134] = SommeOuFormule(versements.Where(v => EgaleNormApprox(v.NomCategorie, "Guide du Bazardier", 1)).Select(v => v.MontantTotal));
            // Column 136 is the TVA of "Div Contrats - Ristournes" bordereau rows.
            rowData[0, 135] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Div Contrats - Ristournes")).Select(b => b.MontantTva));
            // Transfer-line amounts divided by 1.2 inside the formula: lines of 120 and 60 give
            // "=(120+60)/1.2".
            rowData[0, 136] = SommeOuFormuleDivisee(lignes.Where(l => ContientNorm(l.Libelle, "SIPLEC SAV")).Select(l => l.Montant), 1.2m);
            rowData[0, 137] = SommeOuFormule(lignes.Where(l => ContientNorm(l.Libelle, "AVANCES")).Select(l => l.Montant));
            rowData[0, 138] = SommeOuFormuleDivisee(lignes.Where(l => ContientNorm(l.Libelle, "SINERGY") || ContientNorm(l.Libelle, "UNILEC")).Select(l => l.Montant), 1.2m);
            rowData[0, 139] = SommeOuFormule(lignes.Where(l => ContientNorm(l.Libelle, "PENALITES")).Select(l => l.Montant));
            rowData[0, 140] = SommeOuFormuleDivisee(lignes.Where(l => ContientNorm(l.Libelle, "SOLDE COTISATION")).Select(l => l.Montant), 1.2m);


            // Synthèse globale
            rowData[0, 143] = r?.SyntheseGlobale != null
                ? SommeOuFormule(new[] { r.SyntheseGlobale.MontantTotalVirement })
                : 0.0;

            // Date écrite comme texte.
            Excel.Range dateCell = ws.Range["A" + row.ToString()];
            // Text format must be set before EcrireSousBloc writes the date string.
            try { dateCell.NumberFormat = "@"; }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(dateCell); }

            // Écriture par sous-blocs contigus, en sautant les colonnes insérées.
            int debutSousBloc = FirstDataCol;
            // Example: at c = 20 columns 1..19 are written and the block restarts at 21; c =
            // 21..26 give empty ranges (first > last) while the start moves to 27; at c = 83
            // columns 27..82 are written, and after 89 the block restarts at 90.
            for (int c = 2; c <= LastMappedContigCol; c++)
            {
                if (EstColonneInseree(c))
                {
                    EcrireSousBloc(ws, row, rowData, debutSousBloc, c - 1);
                    debutSousBloc = c + 1;
                }
            }
            // Writes the last block, 90..141.
            if (debutSousBloc <= LastMappedContigCol)
                EcrireSousBloc(ws, row, rowData, debutSousBloc, LastMappedContigCol);

            // Colonne du total, écrite à part.
            EcrireSousBloc(ws, row, rowData, LastDataCol, LastDataCol);

            // Numéros de reversement Coopernic / Coopelec sur la ligne inférieure.
            int rowInf = row + 1;
            // Columns 56–60 are the entity block's columns after its first;
            // DistribuerParAnneeAvecReversement never records numbers for the first column, so 55
            // is not read.
            EcrireReversementsLigneInferieure(ws, rowInf, coopRows, 56, 60);  // BD:BH
            EcrireReversementsLigneInferieure(ws, rowInf, coopRows, 63, 67);  // BK:BO
        }

        // Version "sans détail" : tableau plus étroit (template _ssdetail).
        private void EcrireLigneDocumentSsDetail(Excel.Worksheet ws, int row, MADocument doc, int[] anneesBG, List<MAAnomalie> anomalies)
        {
            // Same approach on a 65-column row with no inserted columns: TEL, BRII, CRPN and RCD
            // by year from 2, 8, 14 and 20, column Z as a formula, then the entity, fee and region
            // blocks, and the Div Contrats HT/TVA split taken from bordereau TVA.
            var rowData = new object[1, LastDataColSsDetail];
            var coopRows = new object[1, LastDataColSsDetail];

            // Colonnes de données mises à zéro.
            for (int c = 2; c <= LastMappedContigColSsDetail; c++)
                rowData[0, c - 1] = 0.0;

            rowData[0, 64] = 0.0; // Total

            string dateStr = doc?.Result?.Metadata?.DateDocument ?? string.Empty;
            rowData[0, 0] = dateStr; // A : Date du Décompte

            var r = doc?.Result;
            var versements = r?.Versements ?? new List<MAVersement>();
            var lignes = r?.LignesVirement ?? new List<MALigneVirement>();
            var bordereaux = r?.BordereauVersement ?? new List<MABordereau>();
            var factures = r?.FacturesReddition ?? new List<MAFactureReddition>();
            // Only bordereau rows tied to BDX transfer lines feed column Z, while columns 56–57
            // below use every bordereau row.
            var bordereauxVerifies = GetBordereauxVerifiesParLignesVirement(doc);

            // Colonnes annuelles, années absentes → fourre-tout (hasCatchAll).
            DistribuerParAnnee(rowData, 2, anneesBG, true, versements.Where(v => ContientNorm(v.NomCategorie, "TEL")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "TEL");
            DistribuerParAnnee(rowData, 8, anneesBG, true, versements.Where(v => ContientNorm(v.NomCategorie, "52 BRII")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "BRII");
            DistribuerParAnnee(rowData, 14, anneesBG, true, versements.Where(v => ContientNorm(v.NomCategorie, "3 Risto")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Ristournes CRPN");
            DistribuerParAnnee(rowData, 20, anneesBG, true, versements.Where(v => ContientNorm(v.NomCategorie, "Ristourne RCD")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Ristournes RCD");

            // Colonne Z : opposé de la somme T:Y, plus le HT des lignes "Div Contrats - Ristournes"
            // sans TVA des bordereaux cités par les lignes de virement.
            var divContratsSansTva = bordereauxVerifies
                .Where(b => ContientNorm(b.NatureLue, "Div Contrats - Ristournes") && b.MontantTva == 0m)
                .Select(b => b.MontantHt)
                .Where(m => m != 0m)
                .ToList();
            var inv = CultureInfo.InvariantCulture;
            // Example for row 10 with HT values 100.5 and −20: "=-SUM(T10:Y10)+100.5+(-20)".
            var formuleZ = new StringBuilder(string.Format("=-SUM(T{0}:Y{1})", row, row));
            foreach (decimal m in divContratsSansTva)
            {
                formuleZ.Append('+');
                // Negative amounts go in parentheses so the sign follows the "+" cleanly.
                if (m < 0m) formuleZ.Append('(').Append(m.ToString(inv)).Append(')');
                else formuleZ.Append(m.ToString(inv));
            }
            // Index 25 is column 26, Z.
            rowData[0, 25] = formuleZ.ToString();

            // Column 27 (AA), from transfer lines, as column 54 in the detailed layout.
            rowData[0, 26] = SommeOuFormule(lignes.Where(l => ContientNorm(l.Libelle, "RISTOURNE SCABEL")).Select(l => l.Montant));

            // Coopernic / Coopelec — HT par année + TVA
            DistribuerParAnneeAvecReversement(rowData, coopRows, 28, anneesBG, true, factures.Where(f => ContientNorm(f.Entite, "COOPERNIC")), anomalies, doc, "Coopernic");
            rowData[0, 33] = SommeOuFormule(factures.Where(f => ContientNorm(f.Entite, "COOPERNIC")).Select(f => f.MontantTva));
            DistribuerParAnneeAvecReversement(rowData, coopRows, 35, anneesBG, true, factures.Where(f => ContientNorm(f.Entite, "COOPELEC")), anomalies, doc, "Coopelec");
            rowData[0, 40] = SommeOuFormule(factures.Where(f => ContientNorm(f.Entite, "COOPELEC")).Select(f => f.MontantTva));

            // Couverture Frais de gestion + TVA
            DistribuerParAnnee(rowData, 42, anneesBG, true, versements.Where(v => ContientNorm(v.NomCategorie, "54 Couv. Frais gestion")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Couv. Frais gestion");
            rowData[0, 47] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Frais de Gestion")).Select(b => b.MontantTva));

            // Contrat Région + TVA
            DistribuerParAnnee(rowData, 49, anneesBG, true, versements.Where(v => ContientNorm(v.NomCategorie, "12 Contrat Région")).Select(v => new KeyValuePair<int, decimal>(v.Annee, v.MontantTotal)), anomalies, doc, "Contrat Région.");
            rowData[0, 54] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Contrat Région")).Select(b => b.MontantTva));

            // Div Contrats - Ristournes : HT des lignes avec TVA, puis TVA
            rowData[0, 55] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Div Contrats - Ristournes") && b.MontantTva != 0m).Select(b => b.MontantHt));
            rowData[0, 56] = SommeOuFormule(bordereaux.Where(b => ContientNorm(b.NatureLue, "Div Contrats - Ristournes")).Select(b => b.MontantTva));

            // Columns 58–62 repeat the detailed layout's 137–141, including the division by 1.2.
            rowData[0, 57] = SommeOuFormuleDivisee(lignes.Where(l => ContientNorm(l.Libelle, "SIPLEC SAV")).Select(l => l.Montant), 1.2m);
            rowData[0, 58] = SommeOuFormule(lignes.Where(l => ContientNorm(l.Libelle, "AVANCES")).Select(l => l.Montant));
            rowData[0, 59] = SommeOuFormuleDivisee(lignes.Where(l => ContientNorm(l.Libelle, "SINERGY") || ContientNorm(l.Libelle, "UNILEC")).Select(l => l.Montant), 1.2m);
            rowData[0, 60] = SommeOuFormule(lignes.Where(l => ContientNorm(l.Libelle, "PENALITES")).Select(l => l.Montant));
            rowData[0, 61] = SommeOuFormuleDivisee(lignes.Where(l => ContientNorm(l.Libelle, "SOLDE COTISATION")).Select(l => l.Montant), 1.2m);

            // Synthèse globale
            rowData[0, 64] = r?.SyntheseGlobale != null
                ? SommeOuFormule(new[] { r.SyntheseGlobale.MontantTotalVirement })
                : 0.0;

            Excel.Range dateCell = ws.Range["A" + row.ToString()];
            try { dateCell.NumberFormat = "@"; }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(dateCell); }
            // No inserted columns in this template, so 1..62 goes out in one write.
            EcrireSousBloc(ws, row, rowData, FirstDataCol, LastMappedContigColSsDetail);
            EcrireSousBloc(ws, row, rowData, LastDataColSsDetail, LastDataColSsDetail); // Total, écrit à part

            int rowInf = row + 1;
            // AC:AG is 29–33 and AJ:AN is 36–40, each entity block minus its first column.
            EcrireReversementsLigneInferieure(ws, rowInf, coopRows, 29, 33); // AC:AG
            EcrireReversementsLigneInferieure(ws, rowInf, coopRows, 36, 40); // AJ:AN
        }

        // Lignes de bordereau des décomptes BDX cités par les lignes de virement
        // (numéro = "3" + numero_bordereau, chaque décompte pris une seule fois).
        private System.Collections.Generic.List<MABordereau> GetBordereauxVerifiesParLignesVirement(MADocument doc)
        {
            // Same selection as ValidateBordereauHtVsVersements: BDX lines, key "3" + number, each
            // key taken once; repeated keys add nothing and unknown keys are ignored.
            var verifies = new System.Collections.Generic.List<MABordereau>();
            if (doc?.Result?.LignesVirement == null || doc.Result.BordereauVersement == null) return verifies;

            var indexNumeroDocument = IndexBordereauxParNumero(doc);
            var clesVues = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var ligne in doc.Result.LignesVirement)
            {
                if (string.IsNullOrEmpty(ligne.Libelle) || ligne.Libelle.IndexOf("BDX", StringComparison.OrdinalIgnoreCase) < 0) continue;
                string cle = "3" + (ligne.NumeroBordereau ?? string.Empty);
                if (clesVues.Add(cle) && indexNumeroDocument.TryGetValue(cle, out var correspondants))
                    verifies.AddRange(correspondants);
            }

            return verifies;
        }

        // Écrit les colonnes first..last (1-based) de rowData sur la ligne `row`, en formules.
        private static void EcrireSousBloc(Excel.Worksheet ws, int row, object[,] rowData, int first, int last)
        {
            // Assigning Formula with an object[,] enters each value as if typed: "=…" strings
            // become formulas, doubles numbers, and other strings text. n ≤ 0, the empty range
            // between adjacent inserted columns, writes nothing.
            int n = last - first + 1;
            if (n <= 0) return;
            var data = new object[1, n];
            for (int i = 0; i < n; i++)
                data[0, i] = rowData[0, first - 1 + i];
            Excel.Range range = ws.Range[ws.Cells[row, first], ws.Cells[row, last]];
            try { range.Formula = data; }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(range); }
        }

        // Écrit en texte les numéros de reversement non vides des colonnes firstCol..lastCol sur la ligne `row`.
        private static void EcrireReversementsLigneInferieure(Excel.Worksheet ws, int row, object[,] belowData, int firstCol, int lastCol)
        {
            // Only non-empty strings are written, one cell at a time; text format first so a
            // number such as "12" stays text instead of becoming a number.
            for (int c = firstCol; c <= lastCol; c++)
            {
                string t = belowData[0, c - 1] as string;
                if (!string.IsNullOrEmpty(t))
                {
                    Excel.Range cell = ws.Cells[row, c];
                    try
                    {
                        cell.NumberFormat = "@";
                        cell.Value2 = t;
                    }
                    finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(cell); }
                }
            }
        }

        // Signale un montant non nul qui n'a pu être reporté faute de colonne pour son année de compétence.
        private static void SignalerAnneeNonReportee(List<MAAnomalie> anomalies, MADocument doc, string libelleColonne, int annee, decimal montant)
        {
            // A null list or a zero amount records nothing. Year 0 gives "année non renseignée",
            // and a positive year absent from row 8 gives "année N absente du tableau"; the full
            // amount becomes the gap, so it counts in the month's total.
            if (anomalies == null || montant == 0m) return;
            string dateDocument = doc?.Result?.Metadata?.DateDocument ?? "date inconnue";
            string montantFmt = montant.ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " €";
            string cause = annee > 0 ? $"année {annee} absente du tableau" : "année non renseignée";
            anomalies.Add(new MAAnomalie
            {
                Document = doc?.Id,
                Tableau = "remplissage → ventilation par année",
                Champ = $"{libelleColonne} ({cause})",
                Valeur = $"montant {montantFmt} non reporté ({cause})",
                Message = $"Le reversement « {libelleColonne} » du {dateDocument} n'a pas pu être reporté dans le tableau ({montantFmt}) : {cause}.",
                Identifiant = libelleColonne,
                Date = dateDocument,
                Ecart = montant,
                TermesGrasSupplementaires = new List<string> { montantFmt }
            });
        }

        // Ventile les montants d'une catégorie dans les colonnes colStart.. selon l'année de compétence
        // (anneesColonnes[i] = année de la colonne colStart + i). Plusieurs montants d'une même année
        // s'additionnent. Avec hasCatchAll, une année antérieure à la plus petite année connue va
        // dans la première colonne ; sinon le montant est signalé comme non reporté.
        private static void DistribuerParAnnee(object[,] rowData, int colStart, int[] anneesColonnes, bool hasCatchAll, IEnumerable<KeyValuePair<int, decimal>> items, List<MAAnomalie> anomalies = null, MADocument doc = null, string libelleColonne = null)
        {
            // Example with headers {−1, 5, 6, 7, 8, 9} and a catch-all: minYear is 5 (−1 is
            // ignored); year 7 goes to colStart + 3, year 3 to colStart, and years 12 and 0 are
            // reported. With no positive header, minYear stays int.MaxValue and every positive
            // unmatched year goes to the catch-all.
            int n = anneesColonnes.Length;
            var montants = new List<decimal>[n];
            for (int i = 0; i < n; i++) montants[i] = new List<decimal>(); // par colonne

            int minYear = int.MaxValue;
            for (int i = 0; i < n; i++)
                if (anneesColonnes[i] > 0 && anneesColonnes[i] < minYear) minYear = anneesColonnes[i];

            foreach (var item in items)
            {
                int annee = item.Key;
                decimal montant = item.Value;

                int index = -1;
                // The first column whose header equals the year wins; a repeated header year
                // leaves the later column empty.
                for (int i = 0; i < n; i++)
                    if (anneesColonnes[i] == annee) { index = i; break; }

                if (index >= 0)
                    montants[index].Add(montant);
                else if (hasCatchAll && annee > 0 && annee < minYear)
                    montants[0].Add(montant);
                else
                    SignalerAnneeNonReportee(anomalies, doc, libelleColonne, annee, montant);
            }

            // Every column of the block is written, 0.0 when empty, replacing the zero fill.
            for (int i = 0; i < n; i++)
                rowData[0, colStart - 1 + i] = SommeOuFormule(montants[i]);
        }

        // Comme DistribuerParAnnee pour les factures de reversement (montant HT), et reporte en plus
        // dans belowData les numéros de reversement de chaque colonne (hors première), joints par "+".
        private static void DistribuerParAnneeAvecReversement(object[,] rowData, object[,] belowData, int colStart, int[] anneesColonnes, bool hasCatchAll, IEnumerable<MAFactureReddition> factures, List<MAAnomalie> anomalies = null, MADocument doc = null, string libelleColonne = null)
        {
            // Zero HT amounts and numbers that are not reportable add to the sum but not to the
            // list below. Catch-all amounts never record numbers, in line with the first column
            // being excluded from belowData. Example: two invoices of one year numbered "R1" and
            // "R2" give "=a+b" above and "R1+R2" below.
            int n = anneesColonnes.Length;
            var montants = new List<decimal>[n];
            var reversements = new List<string>[n];
            for (int i = 0; i < n; i++) { montants[i] = new List<decimal>(); reversements[i] = new List<string>(); }

            int minYear = int.MaxValue;
            for (int i = 0; i < n; i++)
                if (anneesColonnes[i] > 0 && anneesColonnes[i] < minYear) minYear = anneesColonnes[i];

            foreach (var f in factures)
            {
                // Null invoices are skipped; the other sums and lists are unaffected.
                if (f == null) continue;
                int annee = f.AnneeCompetence;
                decimal montant = f.MontantHt;

                int index = -1;
                for (int i = 0; i < n; i++)
                    if (anneesColonnes[i] == annee) { index = i; break; }

                if (index >= 0)
                {
                    montants[index].Add(montant);
                    if (index > 0 && montant != 0m && EstReversementReportable(f.NumeroReversement))
                        reversements[index].Add(f.NumeroReversement.Trim());
                }
                else if (hasCatchAll && annee > 0 && annee < minYear)
                    montants[0].Add(montant);
                else
                    SignalerAnneeNonReportee(anomalies, doc, libelleColonne, annee, montant);
            }

            for (int i = 0; i < n; i++)
            {
                rowData[0, colStart - 1 + i] = SommeOuFormule(montants[i]);
                if (i > 0 && reversements[i].Count > 0)
                    belowData[0, colStart - 1 + i] = string.Join("+", reversements[i]);
            }
        }

        // Faux si le numéro est vide ou composé uniquement de chiffres (plus de deux).
        private static bool EstReversementReportable(string numeroReversement)
        {
            // Example: "R-12" and "12" are reportable; "123" is not.
            if (string.IsNullOrWhiteSpace(numeroReversement)) return false;
            string trim = numeroReversement.Trim();
            if (trim.Length > 2 && trim.All(char.IsDigit)) return false;
            return true;
        }

        // Construit le contenu d'une cellule : 0 si aucun montant non nul, sinon la formule "=a+b+c".
        private static object SommeOuFormule(IEnumerable<decimal> montants)
        {
            // Zero amounts are dropped first, so a sum of only zeros is the number 0.0, not a
            // formula. Example: {12.5, 0, −3} gives "=12.5+(-3)", leaving each component visible
            // in the cell.
            var liste = new List<decimal>();
            foreach (var m in montants) if (m != 0m) liste.Add(m);
            if (liste.Count == 0) return 0.0;

            // Culture invariante : le séparateur décimal d'une formule Excel est le point.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("=");
            for (int i = 0; i < liste.Count; i++)
            {
                if (i > 0) sb.Append('+');
                decimal m = liste[i];
                // Montants négatifs entre parenthèses
                if (m < 0m) sb.Append('(').Append(m.ToString(inv)).Append(')');
                else sb.Append(m.ToString(inv));
            }
            return sb.ToString();
        }

        // Comme SommeOuFormule mais divise la somme par `diviseur` : "=(a+b+c)/1.2".
        private static object SommeOuFormuleDivisee(IEnumerable<decimal> montants, decimal diviseur)
        {
            // Without any non-zero amount the result is 0.0, and no division is written.
            var liste = new List<decimal>();
            foreach (var m in montants) if (m != 0m) liste.Add(m);
            if (liste.Count == 0) return 0.0;

            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("=(");
            for (int i = 0; i < liste.Count; i++)
            {
                if (i > 0) sb.Append('+');
                decimal m = liste[i];
                if (m < 0m) sb.Append('(').Append(m.ToString(inv)).Append(')');
                else sb.Append(m.ToString(inv));
            }
            sb.Append(")/").Append(diviseur.ToString(inv));
            return sb.ToString();
        }

        // Normalise une chaîne pour comparaison : minuscules, accents retirés, espaces multiples réduits à un seul.
        private static string NormaliserClef(string s)
        {
            // Example: "  Contrat   Région " becomes "contrat region". FormD splits é into e plus
            // a combining accent, which is dropped; characters without a decomposition, such as œ,
            // stay.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var normalized = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(normalized.Length);
            foreach (var c in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            string noAccents = sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant().Trim();
            return SpaceCollapseRegex.Replace(noAccents, " ");
        }

        // Contient sur clé normalisée
        private static bool ContientNorm(string source, string needle)
        {
            // An empty needle always matches; a null source matches only an empty needle.
            return NormaliserClef(source ?? string.Empty).Contains(NormaliserClef(needle ?? string.Empty));
        }

        // Comme ContientNorm mais tolère jusqu'à maxDistance modifications (distance d'édition de la
        // sous-chaîne la plus proche).
        private static bool ContientNormApprox(string source, string needle, int maxDistance)
        {
            // Approximate substring search: the cheapest edit count that turns some substring of
            // the normalized source into the needle. Example: "Produit financiers galec divers"
            // holds "produit financiers galec", one insertion away from the needle, so it matches
            // with maxDistance 1.
            string s = NormaliserClef(source ?? string.Empty);
            string n = NormaliserClef(needle ?? string.Empty);
            if (n.Length == 0) return true;
            // With an empty source the whole needle would have to be inserted, so it matches only
            // if it is no longer than maxDistance.
            if (s.Length == 0) return n.Length <= maxDistance;
            if (s.Contains(n)) return true;

            int lenN = n.Length, lenS = s.Length;
            var prev = new int[lenS + 1];
            var curr = new int[lenS + 1];
            // A first row of zeros lets the match start anywhere in the source at no cost;
            // Levenshtein starts that row at j instead.
            for (int j = 0; j <= lenS; j++) prev[j] = 0;

            for (int i = 1; i <= lenN; i++)
            {
                curr[0] = i;
                for (int j = 1; j <= lenS; j++)
                {
                    int cost = n[i - 1] == s[j - 1] ? 0 : 1;
                    curr[j] = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1), prev[j - 1] + cost);
                }
                var swap = prev; prev = curr; curr = swap;
            }

            // Meilleure distance sur toutes les positions de fin possibles.
            int best = int.MaxValue;
            // Taking the minimum over the last row lets the match end anywhere in the source.
            for (int j = 0; j <= lenS; j++) if (prev[j] < best) best = prev[j];
            return best <= maxDistance;
        }

        // StartsWith sur valeurs normalisées.
        private static bool CommenceParNorm(string source, string prefix)
        {
            // Ordinal StartsWith after normalization, so case, accents and repeated spaces do not
            // matter.
            return NormaliserClef(source ?? string.Empty).StartsWith(NormaliserClef(prefix ?? string.Empty), StringComparison.Ordinal);
        }

        // Catégorie "Ristournes ARC" (approchée) ou commençant par "Ristournes ARG".
        private static bool EstRistourneArc(string nomCategorie)
        {
            // Example: "Ristourne ARC" is one edit from "Ristournes ARC" and matches; "Ristournes
            // ARG …" matches through the prefix test, whatever follows.
            return EgaleNormApprox(nomCategorie, "Ristournes ARC", 1) || CommenceParNorm(nomCategorie, "Ristournes ARG");
        }

        // Distance de Levenshtein entre 2 chaînes
        private static int Levenshtein(string a, string b)
        {
            // Classic edit distance kept in two rows of length lenB + 1; an empty side costs the
            // other side's length.
            if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? 0 : b.Length;
            if (string.IsNullOrEmpty(b)) return a.Length;

            int lenA = a.Length, lenB = b.Length;
            var prev = new int[lenB + 1];
            var curr = new int[lenB + 1];
            for (int j = 0; j <= lenB; j++) prev[j] = j;
            for (int i = 1; i <= lenA; i++)
            {
                curr[0] = i;
                for (int j = 1; j <= lenB; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    curr[j] = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1), prev[j - 1] + cost);
                }
                // After the swap prev holds the row just computed, which is why the result is read
                // from prev.
                var swap = prev; prev = curr; curr = swap;
            }
            return prev[lenB];
        }

        // Égalité sur clés normalisées, tolérant jusqu'à maxDistance modifications.
        private static bool EgaleNormApprox(string source, string needle, int maxDistance)
        {
            // Unequal lengths beyond maxDistance are rejected without running Levenshtein.
            // Example: "ristournes diverses" vs "ristourne diverses" differ by one character and
            // match with maxDistance 1.
            string s = NormaliserClef(source ?? string.Empty);
            string n = NormaliserClef(needle ?? string.Empty);
            if (s == n) return true;
            if (Math.Abs(s.Length - n.Length) > maxDistance) return false;
            return Levenshtein(s, n) <= maxDistance;
        }
    }

}
