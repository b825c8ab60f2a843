// Stand-in for VSTO's add-in runtime (Microsoft.Office.Tools) and Office's ribbon interfaces (Microsoft.Office.Core):
// what Excel does with an add-in, the host program does through the public members below.
using System;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }
}

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected virtual object RequestComAddInAutomationService() => null;
        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        // Côté hôte : ce qu'Excel appelle au chargement et à la fermeture du complément.
        public void RaiseStartup() => Startup?.Invoke(this, EventArgs.Empty);
        public void RaiseShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
        public object GetAutomationObject() => RequestComAddInAutomationService();
        public Microsoft.Office.Core.IRibbonExtensibility GetRibbon() => CreateRibbonExtensibilityObject();
    }
}
