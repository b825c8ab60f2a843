using System.IO;

namespace Outils_Excel___Zalteno.Applications_IA
{
    /// <summary>Dossier temporaire des textes produits par l'OCR.</summary>
    internal static class TempManager
    {
        public static string Dossier => Path.Combine(Path.GetTempPath(), "Outils-Excel-Zalteno", "OCR");

        /// <summary>Chemin du texte d'un PDF (le dossier est créé au besoin).</summary>
        public static string CheminTexte(string pdfPath)
        {
            Directory.CreateDirectory(Dossier);
            return Path.Combine(Dossier, Path.GetFileNameWithoutExtension(pdfPath) + ".txt");
        }

        /// <summary>Vide le dossier des textes.</summary>
        public static void Clear()
        {
            if (!Directory.Exists(Dossier)) return;
            foreach (string fichier in Directory.GetFiles(Dossier))
                File.Delete(fichier);
        }
    }
}
