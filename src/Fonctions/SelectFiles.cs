/*
 * Lets the user pick one or more PDF files and runs OCR on them one after another while a progress
 * form is shown. The form runs its own message loop on a dedicated STA background thread, so it
 * keeps responding while this method awaits each OCR call; the method polls until the form's
 * handle exists before sending it status updates. The result is published through the static
 * IsSuccess flag: true when every file went through, false on cancel or at the first failure,
 * which also clears the temporary data and stops the batch.
 */
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Action = System.Action;
using Cursors = System.Windows.Forms.Cursors;
using WinFormsApplication = System.Windows.Forms.Application;


namespace Outils_Excel___Zalteno.Fonctions
{
    internal class SelectFiles
    {
        /// <summary>
        /// Static and shared by all callers, who read it after awaiting PdfstoOCR; it is not reset
        /// when a run starts.
        /// </summary>
        public static bool IsSuccess = false;

        public static async Task PdfstoOCR()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Sélectionnez un/des fichier(s) PDF";
            openFileDialog.Filter = "Fichiers PDF (*.pdf)|*.pdf";
            openFileDialog.Multiselect = true;
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                string[] cheminsPDF = openFileDialog.FileNames;

                // Le LoadingForm doit vivre dans un thread STA dédié, non bloqué
                // par le travail async qui vient.
                LoadingForm loadingForm = null;
                // The lambda assigns loadingForm on the new thread, and the polling loop below
                // reads it from this method, which is why the method waits for both a non-null
                // form and a created handle.
                Thread uiThread = new Thread(() =>
                {
                    loadingForm = new LoadingForm();
                    WinFormsApplication.Run(loadingForm);
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                // As a background thread it cannot keep the process alive if the form is never
                // closed.
                uiThread.IsBackground = true;
                uiThread.Start();

                // Attendre que le LoadingForm soit créé (~quelques ms).
                while (loadingForm == null || !loadingForm.IsHandleCreated)
                    await Task.Delay(50);

                try
                {
                    foreach (string cheminPDF in cheminsPDF)
                    {
                        string nomFichier = Path.GetFileName(cheminPDF);
                        loadingForm.UpdateStatus("Traitement OCR en cours...",
                          "OCR en cours sur vos documents : " + nomFichier);

                        try
                        {
                            // Files are processed in sequence, and the next file starts only after
                            // the previous OCR call completes.
                            await Applications_IA.MistralOCR.RunOCR(cheminPDF);
                        }
                        catch (Exception ex)
                        {
                            IsSuccess = false;
                            System.Windows.Forms.MessageBox.Show(
                                $"Erreur survenue lors de l'appel API. Erreur : {ex}");

                            // Returning here still runs the finally below, so the form is closed;
                            // the remaining files are not processed and IsSuccess stays false.
                            Applications_IA.TempManager.Clear();
                            return;
                        }
                    }
                }
                finally
                {
                    // Fermer le LoadingForm du thread UI dédié.
                    if (loadingForm != null && !loadingForm.IsDisposed)
                        loadingForm.Invoke(new Action(() => loadingForm.Close()));
                }

                // Reached only when every selected file finished without an exception.
                IsSuccess = true;
            }
            else
            {
                IsSuccess = false;
            }
        }
    }
}
