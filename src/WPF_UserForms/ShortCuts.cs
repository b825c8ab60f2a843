using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    public class ShortCut2
    {
        public string type { get; set; }    

        public string keys { get; set; }

        public string menu { get; set; }


    }

    public class ShortCut1
    {
        public string type { get; set; }

        public string keys { get; set; }

        public string color { get; set; }

    }

}
