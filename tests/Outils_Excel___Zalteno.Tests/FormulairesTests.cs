/*
 * Tests two Windows Forms windows built in code. EndingForm draws a list of RichSegment into a
 * single RichTextBox: a segment with NewLine starts a new line before its text, and a Bold segment
 * is set in bold. ColorForm makes one button per colour of the shortcuts of a given type; a click
 * stores the colour in the static ColorForm.htmlColor and hides the form.
 */
using Outils_Excel___Zalteno.WPF_UserForms;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Segment = Outils_Excel___Zalteno.WPF_UserForms.EndingForm.RichSegment;

namespace Outils_Excel___Zalteno.Tests
{
    // Les fenêtres Windows Forms : créées, montrées par Show() (jamais ShowDialog), pilotées par leurs contrôles.
    public class FormulairesTests
    {
        [Fact]
        public void EndingForm_AfficheLesSegmentsDeMAForm_GrasEtRetoursALaLigne()
        {
            // Comme MAForm.BuildAnomaliesRichSegments : en-tête, ligne vide, message aux identifiants en gras, écart en gras.
            var segments = new List<Segment>
            {
                new Segment { Text = "1 anomalie(s) détectée(s) :" },
                new Segment { Text = "", NewLine = true },
                new Segment { Text = "• Facture ", NewLine = true },
                new Segment { Text = "F-001", Bold = true },
                new Segment { Text = " non reversée" },
                new Segment { Text = "   Écart : ", NewLine = true },
                new Segment { Text = "12,50 €", Bold = true },
            };

            using (var form = new EndingForm("Contrôle de cohérence", segments, false))
            {
                var texte = form.Controls.OfType<RichTextBox>().Single();
                // A trace of the expected text: the header, then the empty NewLine segment gives
                // one "\n", then "• Facture " with NewLine gives a second one, hence "\n\n". "
                // Écart : " adds the last break.
                string attendu = "1 anomalie(s) détectée(s) :\n\n• Facture F-001 non reversée\n   Écart : 12,50 €";
                Assert.Equal(attendu, texte.Text);

                // Selects the fragment by its position in attendu, which works only because the
                // box's Text equals attendu, as the assertion above checks.
                bool Gras(string morceau)
                {
                    texte.Select(attendu.IndexOf(morceau), morceau.Length);
                    return texte.SelectionFont.Bold;
                }
                Assert.True(Gras("F-001"));
                Assert.True(Gras("12,50 €"));
                Assert.False(Gras("Facture"));
                Assert.False(Gras("Écart"));
            }
        }

        [Fact]
        public void ColorForm_ProposeLesCouleursDuFiltre_EtLeClicChoisit()
        {
            // Two INT entries and one POL entry; ColorForm("INT") must show only the INT colours,
            // in file order.
            Hote.EcrireRaccourcis(@"[
                { ""type"": ""INT"", ""keys"": ""^+r"", ""color"": ""#FF0000"" },
                { ""type"": ""POL"", ""keys"": ""^+b"", ""color"": ""#0000FF"" },
                { ""type"": ""INT"", ""keys"": ""^+g"", ""color"": ""#00FF00"" }
            ]");
            try
            {
                using (var form = new ColorForm("INT"))
                {
                    // htmlColor is static, so it starts empty and is reset in finally for the
                    // tests that follow.
                    Assert.Equal("", ColorForm.htmlColor);
                    var pastilles = form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().ToList();
                    Assert.Equal(new[] { "#FF0000", "#00FF00" }, pastilles.Select(p => $"#{p.BackColor.R:X2}{p.BackColor.G:X2}{p.BackColor.B:X2}"));

                    // The form is shown before the click; PerformClick needs a visible button.
                    form.Show();
                    pastilles[1].PerformClick();

                    Assert.Equal("#00FF00", ColorForm.htmlColor);
                    Assert.False(form.Visible);
                }
            }
            finally
            {
                ColorForm.htmlColor = string.Empty;
                // Empties the shortcut file so that later tests do not see these colours.
                Hote.EcrireRaccourcis("[]");
            }
        }
    }
}
