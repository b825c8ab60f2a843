/*
 * Plain data holders for shortcuts, each pairing a type and a key string with either an Excel menu
 * or a user color.
 */
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    public class ExcelShortCut
    {
        public string type { get; set; }    

        public string keys { get; set; }

        public string menu { get; set; }


    }

    public class UserShortCut
    {
        public string type { get; set; }

        public string keys { get; set; }

        public string color { get; set; }

    }

}
