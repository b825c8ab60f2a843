/*
 * Gives Excel the ribbon XML, read from an embedded resource, and the callbacks that launch each
 * tool. GetEnabled answers from the static _isBusy flag. The action callbacks run their tool on
 * the calling thread. OnOCR returns to Excel at its first await and finishes afterwards.
 */
using Outils_Excel___Zalteno.Applications_IA;
using Outils_Excel___Zalteno.Fonctions;
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using Office = Microsoft.Office.Core;

namespace Outils_Excel___Zalteno
{
    [ComVisible(true)]
    public class Ribbon : Office.IRibbonExtensibility
    {
        // Vrai quand les outils ne doivent pas être lancés (le .xlam des macros n'a pas pu être installé).
        internal static bool _isBusy;

        #region Membres IRibbonExtensibility

        public string GetCustomUI(string ribbonID)
        {
            // ribbonID is ignored, so every ribbon ID gets the same XML.
            return GetResourceText("Outils_Excel___Zalteno.Ribbon.Ribbon.xml");
        }

        #endregion

        #region Rappels du ruban

        public bool GetEnabled(Office.IRibbonControl control) => !_isBusy;

        public void OnRaccourcis(Office.IRibbonControl control) => Raccourcis.RunRaccourcis();

        public void OnIndex(Office.IRibbonControl control) => Raccourcis.RunIndex();

        public void OnTVA(Office.IRibbonControl control) => new TVA_CA3().RunCA3();

        public void OnMargesArrieres(Office.IRibbonControl control)
        {
            // The static flag is reset before the dialog opens, so a value left by an earlier run
            // cannot open the control window.
            MAForm.OpenControlRequested = false;
            MAForm form = new MAForm();
            form.ShowDialog();

            // The control window opens only when the form set the flag while it was shown.
            if (!MAForm.OpenControlRequested) return;

            var document = MAForm.BuildDernierControleDocument(out string titre);
            var fenetre = new System.Windows.Window
            {
                Title = titre,
                Width = 640,
                Height = 520,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Content = new FlowDocumentScrollViewer { Document = document }
            };
            fenetre.ShowDialog();
        }

        public void OnRapproCA(Office.IRibbonControl control) => new Fonctions.Rappro_CA().RunRapproCA();

        /// <summary>
        /// As async void, an exception thrown after the first await does not reach the caller; it
        /// is raised on the synchronization context that was current when the callback started.
        /// </summary>
        public async void OnOCR(Office.IRibbonControl control)
        {
            await SelectFiles.PdfstoOCR();
            // When SelectFiles reports no success, no closing window is shown.
            if (!SelectFiles.IsSuccess) return;

            using (EndingForm fin = new EndingForm("OCR terminé", "Les textes de vos PDF sont enregistrés dans : " + TempManager.Dossier, true))
            {
                fin.ShowDialog();
            }
        }

        public void OnOuvertureFT(Office.IRibbonControl control) => new OuvertureFT().RunOuvertureFT();

        #endregion

        #region Programmes d'assistance

        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // A resource name that does not match an embedded resource gives a null stream, and
            // the StreamReader constructor then throws ArgumentNullException.
            using (Stream flux = asm.GetManifestResourceStream(resourceName))
            using (StreamReader lecteur = new StreamReader(flux))
            {
                return lecteur.ReadToEnd();
            }
        }

        #endregion
    }
}
