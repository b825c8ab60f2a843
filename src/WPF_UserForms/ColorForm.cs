/*
 * Builds a dialog with one square button per user colour whose type starts with the filter. The
 * choice is handed back through the static htmlColor field, which the constructor clears first.
 * After the form closes, htmlColor holds the clicked colour, or stays empty when the window was
 * closed without a click.
 */
using Outils_Excel___Zalteno.Fonctions.JSON;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    /// <summary>
    /// Choix d'une couleur parmi celles des raccourcis de l'utilisateur ("INT" : remplissage, "POL" : police).
    /// Un clic sur une pastille met sa couleur (#RRGGBB) dans htmlColor et ferme la fenêtre.
    /// </summary>
    public class ColorForm : Form
    {
        public static string htmlColor = string.Empty;

        public ColorForm(string filter)
        {
            // One static field is shared by every instance, so the most recent construction or
            // click decides its value.
            htmlColor = string.Empty;

            this.Text = "Choisir une couleur";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Width = 320;
            this.Height = 200;
            this.BackColor = Color.White;

            FlowLayoutPanel pastilles = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                AutoScroll = true
            };
            this.Controls.Add(pastilles);

            foreach (var (type, color) in JsonReader.GetTypeAndColor())
            {
                // Prefix match ignoring case: filter "INT" keeps "INT" and "int1" but drops "POL".
                // A null filter becomes "", which keeps every colour.
                if (!type.StartsWith(filter ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    continue;

                Button pastille = new Button
                {
                    Width = 40,
                    Height = 40,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = ColorTranslator.FromHtml(color)
                };
                pastille.Click += (s, e) =>
                {
                    // Each lambda captures its own iteration's colour, because a foreach variable
                    // is fresh on each pass.
                    htmlColor = color;
                    this.Close();
                };
                pastilles.Controls.Add(pastille);
            }
        }
    }
}
