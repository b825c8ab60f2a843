using Outils_Excel___Zalteno.Fonctions;
using Outils_Excel___Zalteno.Fonctions.Undo;

namespace Outils_Excel___Zalteno
{
    public partial class ThisAddIn
    {
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            Raccourcis.MigrateV2IfNeeded();
            Raccourcis.ScInit();

            // Premier démarrage de cette version : installation du .xlam des macros.
            if (!VersionTracker.IsUpToDate())
            {
                VersionTracker.MarkAsRun();
                Raccourcis.LoadXlamAddIn();
            }
        }

        // Objet d'automatisation atteint par la macro 'Macros_COM.xlam'!UndoStack_Div.UndoFromCtrlZ.
        protected override object RequestComAddInAutomationService()
        {
            return new UndoAutomationService();
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon();
        }

        #region Code généré par VSTO

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
        }

        #endregion
    }
}
