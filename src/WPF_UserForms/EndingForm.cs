using System.Collections.Generic;
using System.Drawing;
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

            foreach (RichSegment segment in segments)
            {
                if (segment.NewLine && richText.TextLength > 0)
                    richText.AppendText("\n");

                int debut = richText.TextLength;
                richText.AppendText(segment.Text ?? string.Empty);
                if (segment.Bold && richText.TextLength > debut)
                {
                    richText.Select(debut, richText.TextLength - debut);
                    richText.SelectionFont = new Font(richText.Font, FontStyle.Bold);
                }
            }
            richText.Select(0, 0);
        }
    }
}
