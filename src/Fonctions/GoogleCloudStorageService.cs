using Google.Api.Gax;
using Google.Cloud.Storage.V1;
using Newtonsoft.Json;
using Outils_Excel___Zalteno.Fonctions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Outils_Excel___Zalteno.Fonctions
{
    /// <summary>
    /// Stockage des documents envoyés au service d'extraction et des résultats (Google Cloud Storage),
    /// et requête d'extraction (ZALTENO_API_URL).
    /// STORAGE_EMULATOR_HOST, s'il est défini, remplace Google Cloud Storage (émulateur ou stand-in).
    /// </summary>
    internal class GoogleCloudStorageService
    {
        private static readonly HttpClient _http = new HttpClient();

        private readonly string _bucketName;
        private readonly StorageClient _client;

        public GoogleCloudStorageService(string bucketName)
        {
            _bucketName = bucketName;
            _client = new StorageClientBuilder { EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
        }

        /// <summary>Noms des objets sous le préfixe donné (ex. "results/").</summary>
        public List<string> GetFileNames(string folder)
        {
            return _client.ListObjects(_bucketName, folder).Select(o => o.Name).ToList();
        }

        /// <summary>Liens de téléchargement des objets sous le préfixe donné.</summary>
        public List<string> GetFileURL(string folder)
        {
            return _client.ListObjects(_bucketName, folder).Select(o => o.MediaLink).ToList();
        }

        /// <summary>Envoie un fichier PDF ; tout autre fichier est ignoré.</summary>
        public async Task UploadPdfOnlyAsync(string localPath, string objectName)
        {
            if (!string.Equals(Path.GetExtension(localPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn($"UploadPdfOnlyAsync : '{localPath}' n'est pas un PDF, non envoyé.");
                return;
            }

            using (FileStream fichier = File.OpenRead(localPath))
            {
                await _client.UploadObjectAsync(_bucketName, objectName, "application/pdf", fichier);
            }
        }

        public async Task DeleteFile(string objectName)
        {
            await _client.DeleteObjectAsync(_bucketName, objectName);
        }

        public async Task DownloadFile(string objectName, string localPath)
        {
            using (FileStream fichier = File.Create(localPath))
            {
                await _client.DownloadObjectAsync(_bucketName, objectName, fichier);
            }
        }

        /// <summary>
        /// Demande l'extraction des fichiers gs:// au service d'extraction ; le résultat est envoyé par mail
        /// et déposé sous "results/". Échoue si le service répond par une erreur.
        /// </summary>
        public static async Task APIGCP(string[] gsFiles, string type, string email, string outputName)
        {
            string url = Environment.GetEnvironmentVariable("ZALTENO_API_URL");
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("Adresse du service d'extraction absente (ZALTENO_API_URL).");

            string corps = JsonConvert.SerializeObject(new { files = gsFiles, type, email, output_name = outputName });
            using (var contenu = new StringContent(corps, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage reponse = await _http.PostAsync(url, contenu))
            {
                if (!reponse.IsSuccessStatusCode)
                {
                    string detail = await reponse.Content.ReadAsStringAsync();
                    throw new HttpRequestException($"Le service d'extraction a répondu {(int)reponse.StatusCode} : {detail}");
                }
            }
        }
    }
}
