/*
 * Sends one PDF to an OCR endpoint as a base64 data URL inside a JSON body. It joins the markdown
 * of the returned pages, cleans it, and writes it to the file that TempManager.CheminTexte gives
 * for that PDF. The whole file is read into memory and encoded before sending. A non-success
 * status raises HttpRequestException carrying the response body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonConverter = Outils_Excel___Zalteno.Fonctions.JSON.JsonConverter;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Outils_Excel___Zalteno.Applications_IA
{
    /// <summary>
    /// OCR d'un PDF par l'API Mistral (MISTRAL_API_URL, par défaut celle de Mistral ; clé MISTRAL_API_KEY).
    /// Le texte est enregistré dans le dossier de TempManager sous le nom du PDF (.txt).
    /// </summary>
    internal static class MistralOCR
    {
        private const string DefaultUrl = "https://api.mistral.ai/v1/ocr";
        private const string Model = "mistral-ocr-latest";

        /// <summary>
        /// One client is shared by every call; a request that runs longer than five minutes is
        /// cancelled with an exception.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        public static async Task RunOCR(string pdfPath)
        {
            string url = Environment.GetEnvironmentVariable("MISTRAL_API_URL");
            // An unset, empty or whitespace-only variable falls back to the default endpoint.
            if (string.IsNullOrWhiteSpace(url)) url = DefaultUrl;

            string base64 = Convert.ToBase64String(File.ReadAllBytes(pdfPath));
            string corps = JsonConvert.SerializeObject(new
            {
                model = Model,
                document = new { type = "document_url", document_url = "data:application/pdf;base64," + base64 }
            });

            using (var requete = new HttpRequestMessage(HttpMethod.Post, url))
            {
                requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Environment.GetEnvironmentVariable("MISTRAL_API_KEY") ?? "");
                requete.Content = new StringContent(corps, Encoding.UTF8, "application/json");

                using (HttpResponseMessage reponse = await _http.SendAsync(requete))
                {
                    string json = await reponse.Content.ReadAsStringAsync();
                    if (!reponse.IsSuccessStatusCode)
                        throw new HttpRequestException($"L'OCR a répondu {(int)reponse.StatusCode} : {json}");

                    // A response without "pages" gives empty text, and a page without "markdown"
                    // joins as an empty entry; pages "a" and "b" give "a\n\nb" before cleaning.
                    var pages = JObject.Parse(json)["pages"]?.Select(p => p["markdown"]?.ToString()) ?? Enumerable.Empty<string>();
                    string texte = JsonConverter.CleanOCROutput(string.Join("\n\n", pages));
                    // Only the file name is kept, so two PDFs with the same name in different
                    // folders write the same text file, and the later one overwrites it.
                    File.WriteAllText(TempManager.CheminTexte(pdfPath), texte, Encoding.UTF8);
                }
            }
        }
    }
}
