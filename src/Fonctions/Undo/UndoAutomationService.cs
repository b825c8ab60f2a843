/*
 * Exposes undo operations to COM clients, forwarding each call to UndoManager.
 */
using System.Runtime.InteropServices;

namespace Outils_Excel___Zalteno.Fonctions.Undo
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class UndoAutomationService
    {
        public bool PopAndRestoreFromCtrlZ()
        {
            string unusedError;
            // The error text is discarded, so COM callers only see success or failure.
            return UndoManager.PopAndRestore(out unusedError);
        }

        public int RemainingCount() => UndoManager.Count;
    }
}
