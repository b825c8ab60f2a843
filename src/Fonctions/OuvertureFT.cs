using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Newtonsoft.Json;
using Outils_Excel___Zalteno.WPF_UserForms;
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Outils_Excel___Zalteno.Fonctions
{
    partial class OuvertureFT
    {
        public class Provisions
        {
            public string Numero { get; set; }
            public string Type { get; set; }
            public string Formule { get; set; }
            public string Description { get; set; }
        }

        private string ChangeDate(string PastYear)
        {
            DateTime DateCloture = OpenSheet.ClotureDate;
            string oldfirstpart = (DateCloture.Year - 1).ToString();
            string newfirstpart = DateCloture.Year.ToString();
            if (PastYear.Contains(oldfirstpart))
            {
                PastYear = PastYear.Replace(oldfirstpart, newfirstpart).Replace("(2)", "");
                return PastYear;
            }
            else
                return PastYear;
        }

    }
}
