/*
 * Shows TVAForm modally and checks its static ResumeProcess flag afterwards. Two private helpers
 * query the "API/" prefix of a Cloud Storage bucket through GoogleCloudStorageService: one reports
 * the first file name in a message box, the other writes two of the listed URLs into cell A1.
 * Every error in the helpers is shown as a message box rather than thrown.
 */
using Microsoft.Office.Interop.Excel;
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Application = Microsoft.Office.Interop.Excel.Application;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Outils_Excel___Zalteno.Fonctions
{
    internal class TVA_CA3
    {

        /// <summary>
        /// Taken from the running add-in when the instance is created.
        /// </summary>
        private readonly Application app = Globals.ThisAddIn.Application;

        public void RunCA3()
        {
            TVAForm form = new TVAForm();
            form.ShowDialog();

            if (!TVAForm.ResumeProcess) return;
        }

        /// <summary>
        /// Shows only the first name returned; an empty listing produces no message at all.
        /// </summary>
        private void Storagefilename()
        {
            try
            {
                string bucketName = "zalteno-extraction-ai-storage";
                string folderName = "API/";
                GoogleCloudStorageService gcsService = new GoogleCloudStorageService(bucketName);
                List<string> fileNames = gcsService.GetFileNames(folderName);
                if (fileNames.Count > 0)
                {
                    MessageBox.Show($"{fileNames[0]} à été trouvé dans {folderName}");
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show("Erreur critique : " + ex.Message);
            }
        }

        /// <summary>
        /// Needs at least three URLs and writes the second and third (indices 1 and 2), joined by "
        /// - ", into A1 of the active sheet, since app.Range resolves against the active sheet.
        /// </summary>
        private void Storagefileurl()
        {
            try
            {
                string bucketName = "zalteno-extraction-ai-storage";
                string folderName = "API/";
                GoogleCloudStorageService gcsService = new GoogleCloudStorageService(bucketName);
                List<string> fileURL = gcsService.GetFileURL(folderName);
                if (fileURL.Count > 2)
                {

                    app.Range["A1"].Value = $"{fileURL[1]} - {fileURL[2]}";

                }
            }

            catch (Exception ex)
            {
                MessageBox.Show("Erreur critique : " + ex.Message);
            }
        }




    }
}
