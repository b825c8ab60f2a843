/*
 * Stores the picked color as an "#RRGGBB" string in the static HtmlSelection and closes the
 * window; callers read it afterwards, and it keeps its previous value if nothing is picked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
  public partial class MainColorDialog : Window
  {
    public static string HtmlSelection;

    public MainColorDialog()
    {
      InitializeComponent();
    }

    private void ColorClick(object sender, RoutedEventArgs e)
    {
      // A sender that is not a Border with a solid brush leaves HtmlSelection unchanged but still
      // closes.
      if ((sender as Border)?.Background is SolidColorBrush brush)
      {
        // Alpha is dropped, so R=255, G=128, B=0 gives "#FF8000".
        HtmlSelection = $"#{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}";
      }
      Close();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      using (var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true })
      {
        // If the picker is cancelled, this window stays open.
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
          var color = dlg.Color;
          HtmlSelection = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
          Close();
        }
      }
    }

    private void StackPanel_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      HtmlSelection = "#FFFFFF"; // Couleur blanche
      Close();
    }
  }
}
