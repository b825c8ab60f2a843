/*
 * Takes the add-in's ribbon from `Hote.Complement.GetRibbon`, parses its XML for button elements,
 * and calls each button's named callbacks by reflection. The calls pass a fake control that
 * carries only the button id. The tests check that every onAction is a public void method taking
 * `IRibbonControl`. They also check that getEnabled answers true normally and false while
 * `Ribbon._isBusy` is set.
 */
using Microsoft.Office.Core;
using System;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    public class RubanTests
    {
        /// <summary>
        /// Only `Id` is set, so callbacks see null `Context` and `Tag`.
        /// </summary>
        private sealed class Bouton : IRibbonControl
        {
            public string Id { get; set; }
            public object Context => null;
            public string Tag => null;
        }

        // Le ruban que le complément donne à l'hôte, et les boutons de son XML.
        private static (IRibbonExtensibility ruban, XElement[] boutons) Ruban()
        {
            IRibbonExtensibility ruban = Hote.Complement.GetRibbon();
            var xml = XDocument.Parse(ruban.GetCustomUI("Microsoft.Excel.Workbook"));
            // Matching on `LocalName` ignores the customUI namespace.
            return (ruban, xml.Descendants().Where(e => e.Name.LocalName == "button").ToArray());
        }

        /// <summary>
        /// An unknown name makes `GetMethod` return null, and the test then fails on `Invoke`. The
        /// boxed result is compared with `true`/`false`.
        /// </summary>
        private static object Rappel(object ruban, string nom, string id) =>
            ruban.GetType().GetMethod(nom, new[] { typeof(IRibbonControl) }).Invoke(ruban, new object[] { new Bouton { Id = id } });

        [Fact]
        public void Ruban_ChaqueRappelDuXmlExiste_EtLesBoutonsSontActifs()
        {
            var (ruban, boutons) = Ruban();
            Assert.NotEmpty(boutons);

            foreach (var b in boutons)
            {
                MethodInfo action = ruban.GetType().GetMethod((string)b.Attribute("onAction"), new[] { typeof(IRibbonControl) });
                Assert.True(action != null && action.IsPublic, "onAction absent : " + b.Attribute("onAction"));
                Assert.Equal(typeof(void), action.ReturnType);
                Assert.Equal(true, Rappel(ruban, (string)b.Attribute("getEnabled"), (string)b.Attribute("id")));
            }
        }

        [Fact]
        public void Ruban_BoutonsDesactivesPendantIsBusy()
        {
            var (ruban, boutons) = Ruban();
            try
            {
                // A static flag shared by all tests; `finally` resets it so a failed assert can't
                // leave every button disabled.
                Ribbon._isBusy = true;
                foreach (var b in boutons)
                    Assert.Equal(false, Rappel(ruban, (string)b.Attribute("getEnabled"), (string)b.Attribute("id")));
            }
            finally
            {
                Ribbon._isBusy = false;
            }
        }
    }
}
