using System;

namespace Outils_Excel___Zalteno.WPF_UserForms
{
    public class GCPFile
    {
        public string Name { get; set; }
        public string Type { get; set; }

        public string DisplayName
        {
            get
            {
                // Retourne seulement le nom du fichier, sans le chemin ni l'extension
                return System.IO.Path.GetFileNameWithoutExtension(this.Name);
            }
        }
    }
}
