using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    /// <summary>
    /// Fenêtre de fin de traitement : un bandeau vert (succès) ou rouge (échec), le message et un bouton OK.
    /// Le message peut être fait de segments, en gras ou commençant une nouvelle ligne.
    /// </summary>
    public class EndingForm : Form
    {
        public class RichSegment
        {
            public string Text { get; set; }
            public bool Bold { get; set; }
            public bool NewLine { get; set; }
        }

        private readonly RichTextBox richText;

        public EndingForm(string titre, string message, bool isSuccess)
            : this(titre, new List<RichSegment> { new RichSegment { Text = message } }, isSuccess)
        {
        }

        public EndingForm(string titre, List<RichSegment> segments, bool isSuccess)
        {
            this.Text = titre;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Width = 560;
            this.Height = 380;
            this.BackColor = Color.White;

            richText = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular)
            };

            Panel bandeau = new Panel
            {
                Dock = DockStyle.Top,
                Height = 8,
                BackColor = isSuccess ? ColorTranslator.FromHtml("#92D050") : ColorTranslator.FromHtml("#FF2A00")
            };

            Button boutonOk = new Button
            {
                Text = "OK",
                Dock = DockStyle.Bottom,
                Height = 36,
                DialogResult = DialogResult.OK
            };

            this.Controls.Add(richText);
            this.Controls.Add(bandeau);
            this.Controls.Add(boutonOk);
            this.AcceptButton = boutonOk;

            // Le texte d'abord, le gras ensuite : sous Mono, un AppendText après un passage mis en forme
            // décale cette mise en forme dès que le texte a plusieurs lignes.
            var texte = new StringBuilder();
            var passagesGras = new List<(int debut, int longueur)>();
            foreach (RichSegment segment in segments)
            {
                if (segment.NewLine && texte.Length > 0)
                    texte.Append('\n');

                string morceau = segment.Text ?? string.Empty;
                if (segment.Bold && morceau.Length > 0)
                    passagesGras.Add((texte.Length, morceau.Length));
                texte.Append(morceau);
            }

            richText.Text = texte.ToString();
            foreach (var (debut, longueur) in passagesGras)
            {
                richText.Select(debut, longueur);
                richText.SelectionFont = new Font(richText.Font, FontStyle.Bold);
            }
            richText.Select(0, 0);
        }
    }
}
