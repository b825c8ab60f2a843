// Hôte d'exemple : tient le rôle d'Excel pour le complément, avec le stand-in d'Excel et de VSTO (stubs/Excel).
// Il crée un classeur vide, charge le complément et le démarre, affiche les touches liées et les boutons du ruban,
// clique sur le bouton dont l'id est donné en argument, sert les messages de son fil d'interface jusqu'à la fin du
// travail asynchrone du bouton, comme Excel, puis ferme le complément.
// Comme Excel, il signale une erreur levée par le complément et continue.
using Microsoft.Office.Core;
using Outils_Excel___Zalteno;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using WinForms = System.Windows.Forms;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Les rappels asynchrones du complément reviennent ici, comme sur le fil d'interface d'Excel.
        var contexte = new ContexteHote();
        SynchronizationContext.SetSynchronizationContext(contexte);

        var excel = new Excel.Application();
        excel.Workbooks.Add();
        var complement = new ThisAddIn(excel);
        Executer("démarrage", complement.RaiseStartup);

        Console.WriteLine("Touches liées par le complément :");
        foreach (var touche in excel.OnKeyTable.OrderBy(t => t.Key))
            Console.WriteLine($"  {touche.Key} → {touche.Value}");

        IRibbonExtensibility ruban = complement.GetRibbon();
        XElement[] boutons = XDocument.Parse(ruban.GetCustomUI("Microsoft.Excel.Workbook"))
            .Descendants().Where(e => e.Name.LocalName == "button").ToArray();

        Console.WriteLine("Boutons du ruban :");
        foreach (XElement bouton in boutons)
        {
            bool actif = (bool)Rappel(ruban, bouton, "getEnabled");
            Console.WriteLine($"  {bouton.Attribute("id")?.Value} « {bouton.Attribute("label")?.Value} » → {bouton.Attribute("onAction")?.Value}{(actif ? "" : " (désactivé)")}");
        }

        int code = 0;
        if (args.Length > 0)
        {
            XElement bouton = boutons.FirstOrDefault(b => b.Attribute("id")?.Value == args[0]);
            if (bouton == null)
            {
                Console.Error.WriteLine($"Bouton inconnu : {args[0]}");
                code = 2;
            }
            else
            {
                Console.WriteLine($"Clic sur {args[0]} → {bouton.Attribute("onAction").Value}");
                Executer(args[0], () => Rappel(ruban, bouton, "onAction"));
                if (contexte.EnCours > 0) WinForms.Application.Run(contexte.Boucle);
            }
        }

        Executer("fermeture", complement.RaiseShutdown);
        return code;
    }

    // Appelle le rappel que le XML du ruban nomme pour ce bouton, comme Excel.
    private static object Rappel(IRibbonExtensibility ruban, XElement bouton, string attribut)
    {
        MethodInfo methode = ruban.GetType().GetMethod(bouton.Attribute(attribut).Value);
        try { return methode.Invoke(ruban, new object[] { new Controle(bouton.Attribute("id").Value) }); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    private static void Executer(string quoi, Action action)
    {
        try { action(); }
        catch (Exception ex) { Console.Error.WriteLine($"Erreur du complément ({quoi}) : {ex.GetType().Name} : {ex.Message}"); }
    }

    private sealed class Controle : IRibbonControl
    {
        public Controle(string id) { Id = id; }
        public string Id { get; }
        public object Context => null;
        public string Tag => null;
    }

    // Un rappel async void annonce son début et sa fin au contexte où il commence. Dès le début, ses suites passent,
    // comme dans Excel, par la file de messages Windows Forms du fil d'interface, que l'hôte sert jusqu'à sa fin.
    private sealed class ContexteHote : SynchronizationContext
    {
        public readonly WinForms.ApplicationContext Boucle = new WinForms.ApplicationContext();
        public int EnCours;
        public override void Post(SendOrPostCallback d, object state) => Executer("rappel", () => d(state));

        public override void OperationStarted()
        {
            if (EnCours++ == 0) SetSynchronizationContext(new WinForms.WindowsFormsSynchronizationContext());
        }

        public override void OperationCompleted()
        {
            if (--EnCours == 0) Boucle.ExitThread();
        }
    }
}
