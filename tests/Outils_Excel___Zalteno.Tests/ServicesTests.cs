// Tests des échanges avec les services distants, à travers les classes du complément,
// contre le stand-in de stubs/Services que run.sh démarre (SERVICES_DONNEES : son dossier de données).
using Newtonsoft.Json.Linq;
using Outils_Excel___Zalteno.Applications_IA;
using Outils_Excel___Zalteno.Fonctions;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    /// <summary>
    /// Sends real requests through the add-in's storage, extraction, OCR and telemetry classes.
    /// Where the call itself returns nothing, the test reads what arrived in the .jsonl files of
    /// the `SERVICES_DONNEES` folder.
    /// </summary>
    public class ServicesTests
    {
        private const string Bucket = "zalteno-extraction-ai-storage";
        /// <summary>
        /// Null when the variable is unset; the `Path.Combine` calls using it then throw.
        /// </summary>
        private static readonly string Donnees = Environment.GetEnvironmentVariable("SERVICES_DONNEES");

        private static string Fichier(string nom, string contenu)
        {
            // A fresh GUID folder per call keeps the requested file name while two files with the
            // same name never collide.
            string chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), nom);
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            File.WriteAllText(chemin, contenu);
            return chemin;
        }

        [Fact]
        public async Task Stockage_EnvoieListeLieTelechargeEtSupprime()
        {
            var stockage = new GoogleCloudStorageService(Bucket);
            // A millisecond timestamp makes the prefix unique per run, so filtering by it ignores
            // objects left by earlier runs.
            string prefixe = "API/Docs-TVA/" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + "-";
            string a = Fichier("a.pdf", "%PDF-1.4 déclaration A"), b = Fichier("b.pdf", "%PDF-1.4 déclaration B");

            await stockage.UploadPdfOnlyAsync(a, prefixe + "a.pdf");
            await stockage.UploadPdfOnlyAsync(b, prefixe + "b.pdf");
            // This .txt upload is expected not to be stored: only the two PDFs show up in the
            // listing.
            await stockage.UploadPdfOnlyAsync(Fichier("c.txt", "pas un PDF"), prefixe + "c.txt");

            // Lists everything under "API/", keeps this run's prefix, and sorts before comparing.
            var noms = stockage.GetFileNames("API/").Where(n => n.StartsWith(prefixe)).ToList();
            Assert.Equal(new[] { prefixe + "a.pdf", prefixe + "b.pdf" }, noms.OrderBy(n => n));

            // Un lien par objet, qui rend son contenu.
            var liens = stockage.GetFileURL("API/").Where(l => l.Contains(Uri.EscapeDataString(prefixe))).ToList();
            // Links carry the object name percent-encoded (the prefix's '/' becomes %2F), hence
            // the escaped filter. There is exactly one link per stored PDF.
            Assert.Equal(2, liens.Count);
            // Both links are fetched at once; b's text must be among the bodies.
            using (var http = new HttpClient())
                Assert.Contains(File.ReadAllText(b), await Task.WhenAll(liens.Select(l => http.GetStringAsync(l))));

            string copie = Path.Combine(Path.GetTempPath(), "copie.pdf");
            // The downloaded copy must match a.pdf byte for byte.
            await stockage.DownloadFile(prefixe + "a.pdf", copie);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(copie));

            await stockage.DeleteFile(prefixe + "a.pdf");
            // Listing by the full prefix after the delete leaves only b.pdf.
            Assert.Equal(new[] { prefixe + "b.pdf" }, stockage.GetFileNames(prefixe));
        }

        [Fact]
        public async Task RequeteExtraction_ArriveAuService_EtUneErreurDuServiceLeve()
        {
            // Comme TVAForm les construit : chemins gs:// des fichiers envoyés, type, e-mail, nom du récapitulatif.
            string[] fichiers = { "gs://" + Bucket + "/API/Docs-TVA/2026-12-10_09-00-00-janvier.pdf" };
            // The request body is read back as the last line of extraction-requests.jsonl.
            await GoogleCloudStorageService.APIGCP(fichiers, "TVA", "prenom.nom@societe.example",
                "2026-12 MAGASIN - Récap déclarations CA3");

            var recue = JObject.Parse(File.ReadLines(Path.Combine(Donnees, "extraction-requests.jsonl")).Last());
            Assert.Equal(fichiers, recue["files"].ToObject<string[]>());
            Assert.Equal("TVA", (string)recue["type"]);
            Assert.Equal("prenom.nom@societe.example", (string)recue["email"]);
            Assert.Equal("2026-12 MAGASIN - Récap déclarations CA3", (string)recue["output_name"]);

            // Sans fichier, le service refuse la demande : APIGCP lève.
            await Assert.ThrowsAsync<HttpRequestException>(() =>
                GoogleCloudStorageService.APIGCP(new string[0], "TVA", "prenom.nom@societe.example", "récap"));
        }

        [Fact]
        public async Task OCR_EcritLeTexteDesPages_ClearVideLeDossier_EtUneErreurLeve()
        {
            // The PDF is read from the "Donnees" folder next to the test binaries.
            string pdf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "deux_pages.pdf");

            await MistralOCR.RunOCR(pdf);

            // `RunOCR` writes the text to `TempManager.Dossier`, under the PDF's base name with
            // ".txt".
            string texte = File.ReadAllText(Path.Combine(TempManager.Dossier, "deux_pages.txt"));
            Assert.Contains("Premiere page : declaration CA3 du magasin", texte);
            Assert.Contains("Seconde page : total de la TVA due 1234,56", texte);

            // `Clear` leaves no file in the folder.
            TempManager.Clear();
            Assert.Empty(Directory.GetFiles(TempManager.Dossier));

            // Un document qui n'est pas un PDF : le service répond par une erreur (chemin d'erreur de SelectFiles.PdfstoOCR).
            await Assert.ThrowsAsync<HttpRequestException>(() => MistralOCR.RunOCR(Fichier("faux.pdf", "texte")));
        }

        [Fact]
        public void Telemetrie_ArriveAvecLeNomEtLeNombreDeLEvenement()
        {
            // A unique event name picks this test's events out of telemetry.jsonl, which keeps
            // lines from earlier runs.
            string evenement = "Test_" + Guid.NewGuid().ToString("N");
            ApplicationInsights.ApplicationInsight(evenement, 1);
            // The same event is sent twice, with counts 1 and 3, the second time with the optional
            // third argument.
            ApplicationInsights.ApplicationInsight(evenement, 3, true);

            // `?.` skips lines without data, baseData or name. Counts come from
            // measurements.Nombre and are sorted, since arrival order isn't asserted.
            var recus = File.ReadLines(Path.Combine(Donnees, "telemetry.jsonl")).Select(JObject.Parse)
                .Where(e => (string)e["data"]?["baseData"]?["name"] == evenement)
                .Select(e => (double)e["data"]["baseData"]["measurements"]["Nombre"]).OrderBy(n => n);
            Assert.Equal(new[] { 1d, 3d }, recus);
        }
    }
}
