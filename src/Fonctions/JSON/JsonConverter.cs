using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Outils_Excel___Zalteno.Fonctions.JSON
{
    /// <summary>
    /// Reads chat-completion style responses (choices[0].message.content) and OCR output, and turns
    /// them into plain text or VAT rows.
    /// </summary>
    internal class JsonConverter
    {
        /// <summary>
        /// Every field keeps the raw JSON text, with no numeric parsing. A key absent from the
        /// object leaves its field null.
        /// </summary>
        public class LigneTVA
        {
            public string mois_declaration { get; set; }
            public string tva_0_export { get; set; }
            public string tva_0 { get; set; }
            public string base_2_1 { get; set; }
            public string base_5_5 { get; set; }
            public string base_10 { get; set; }
            public string base_20 { get; set; }
            public string base_intracom_20 { get; set; }
            public string tva_collecte_a_regulariser { get; set; }
            public string tva_deductible_immobilisations { get; set; }
            public string tva_deductible_biens_services { get; set; }
            public string autres_taxes { get; set; }
            public string TVA_due { get; set; }
            public string TVA_cred { get; set; }
        }

        /// <summary>
        /// Never throws. Missing or empty content returns an empty list. A parse failure shows a
        /// message box and returns whatever rows were added before the failure.
        /// </summary>
        public static List<LigneTVA> ExtraireLignesTVA(string jsonInput)
        {
            var lignes = new List<LigneTVA>();

            try
            {
                JObject reponse = JObject.Parse(jsonInput);

                string content = reponse["choices"]?[0]?["message"]?["content"]?.ToString();
                if (string.IsNullOrEmpty(content)) return lignes;

                // Nettoyage léger des fences Markdown
                content = content.Replace("```json", "")
                                 .Replace("```", "")
                                 .Trim();

                // Si c’est un tableau
                if (content.StartsWith("["))
                {
                    JArray tableau = JArray.Parse(content);
                    foreach (JToken element in tableau)
                    {
                        // The cast throws if an array element is not an object. Control then goes
                        // to the catch, and the rows added so far are kept.
                        lignes.Add(ParseLigneTVA((JObject)element));
                    }
                }
                else // Sinon c’est un objet unique
                {
                    var data = JObject.Parse(content);
                    lignes.Add(ParseLigneTVA(data));
                }
            }
            catch
            {
                MessageBox.Show("Erreur lors du traitement de la requête");
            }

            return lignes;
        }

        /// <summary>
        /// Extrait le texte du champ `choices[0].message.content` de la réponse
        /// brute de l'API, normalise les fins de ligne et retire les astérisques.
        /// Si la réponse n'est pas une enveloppe exploitable, elle est renvoyée telle quelle.
        /// </summary>
        public static string ExtractPlainText(string llmOutput)
        {
            try
            {
                string content = JObject.Parse(llmOutput)["choices"]?[0]?["message"]?["content"]?.ToString();
                // Blank or missing content returns the original input unchanged, the same as input
                // that cannot be parsed.
                if (string.IsNullOrWhiteSpace(content)) return llmOutput;

                // Every asterisk is removed, including ones that belong to the text itself.
                return content
                    .Replace("\r\n", "\n")
                    .Replace("*","")
                    .Trim();
            }
            catch
            {
                // Réponse déjà nue ou JSON partiellement nettoyée : on renvoie telle quelle.
                return llmOutput;
            }
        }

        private static LigneTVA ParseLigneTVA(JObject data)
        {
            return new LigneTVA
            {
                mois_declaration = data["mois_declaration"]?.ToString(),
                tva_0_export = data["tva_0_export"]?.ToString(),
                tva_0 = data["tva_0"]?.ToString(),
                base_2_1 = data["base_2_1"]?.ToString(),
                base_5_5 = data["base_5_5"]?.ToString(),
                base_10 = data["base_10"]?.ToString(),
                base_20 = data["base_20"]?.ToString(),
                base_intracom_20 = data["base_intracom_20"]?.ToString(),
                tva_collecte_a_regulariser = data["tva_collecte_a_regulariser"]?.ToString(),
                tva_deductible_immobilisations = data["tva_deductible_immobilisations"]?.ToString(),
                tva_deductible_biens_services = data["tva_deductible_biens_services"]?.ToString(),
                autres_taxes = data["autres_taxes"]?.ToString(),
                TVA_due = data["TVA_due"]?.ToString(),
                TVA_cred = data["TVA_cred"]?.ToString()
            };
        }

        /// <summary>
        /// Nettoie les résultats venant de l’OCR.
        /// Corrige les retours à la ligne, \n littéraux, antislash, JSON imbriqué, etc.
        /// </summary>
        public static string CleanOCROutput(string input)
        {
            try
            {
                // 1) Essayer de désérialiser comme du JSON imbriqué
                dynamic parsed = JsonConvert.DeserializeObject(input);

                // Only a JSON object with a non-null Text property replaces the input. Any other
                // JSON shape, or text that is not JSON, ends up in the catch or leaves the input
                // as it was.
                if (parsed != null && parsed.Text != null)
                {
                    input = (string)parsed.Text; // OCR renvoie souvent un champ Text
                }
            }
            catch
            {
                // Pas du JSON → on garde un brut
            }

            try
            {
                // 2) Désérialiser une chaîne « JSON » encodée
                input = JsonConvert.DeserializeObject<string>("\"" + input + "\"");
            }
            catch { }

            // 3) Traduire les séquences d'échappements classiques, en une seule passe (« \\n » reste un antislash suivi de n)
            return Regex.Replace(input, @"\\([nt""\\])", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value)
                .Trim();
        }

    }
}
