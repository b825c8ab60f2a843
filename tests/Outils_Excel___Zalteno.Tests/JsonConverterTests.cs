using Newtonsoft.Json.Linq;
using Outils_Excel___Zalteno.Fonctions.JSON;
using Xunit;

namespace Outils_Excel___Zalteno.Tests
{
    // Les trois lecteurs de JsonConverter. ExtraireLignesTVA montre une MessageBox sur un JSON invalide : on ne lui en donne pas.
    public class JsonConverterTests
    {
        // La réponse du service : {"choices":[{"message":{"content": contenu}}]}.
        private static string Enveloppe(string contenu) => new JObject
        {
            ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["content"] = contenu } })
        }.ToString();

        /// <summary>
        /// A JSON array and a single object both come back as a list, and fields missing from a row
        /// are null.
        /// </summary>
        [Fact]
        public void ExtraireLignesTVA_TableauEtObjetSeul_DansDesBalisesMarkdown()
        {
            // The Markdown code fences around the JSON are stripped before it is parsed.
            var lignes = JsonConverter.ExtraireLignesTVA(Enveloppe(
                "```json\n[{\"mois_declaration\":\"2024-01\",\"base_20\":\"1000\"},{\"mois_declaration\":\"2024-02\",\"TVA_due\":\"200\"}]\n```"));
            Assert.Equal(2, lignes.Count);
            Assert.Equal("1000", lignes[0].base_20);
            Assert.Equal("2024-02", lignes[1].mois_declaration);
            Assert.Equal("200", lignes[1].TVA_due);
            // base_20 is absent from the second row, so it is null rather than empty.
            Assert.Null(lignes[1].base_20);

            // A single object, not an array, yields a list of one.
            var seule = Assert.Single(JsonConverter.ExtraireLignesTVA(Enveloppe(
                "```json\n{\"mois_declaration\":\"2024-03\",\"TVA_cred\":\"45.10\"}\n```")));
            Assert.Equal("2024-03", seule.mois_declaration);
            Assert.Equal("45.10", seule.TVA_cred);
        }

        [Fact]
        public void ExtractPlainText_LitLEnveloppe_EtRendLeTexteNuTelQuel()
        {
            // The bold markers are removed, "\r\n" becomes "\n" and the outer spaces are trimmed.
            Assert.Equal("Total : 12\nfin", JsonConverter.ExtractPlainText(Enveloppe("  **Total** : 12\r\nfin  ")));
            // Input that is not an envelope comes back unchanged, Markdown included.
            Assert.Equal("texte *nu*", JsonConverter.ExtractPlainText("texte *nu*"));
        }

        [Fact]
        public void CleanOCROutput_ChampTextEtRetoursALaLigneEchappes()
        {
            // The Text field is read and trimmed, and its escaped "\n" becomes a real newline.
            Assert.Equal("Page 1\nfin", JsonConverter.CleanOCROutput("{\"Text\": \"  Page 1\\nfin  \"}"));
            // Un guillemet nu empêche de le lire comme une chaîne JSON : les \n littéraux sont traduits un à un.
            Assert.Equal("Ligne 1\n\tLigne \"2\"", JsonConverter.CleanOCROutput(@"Ligne 1\n\tLigne ""2"""));
            // Un antislash échappé suivi de n ou t (un chemin) reste un antislash suivi de la lettre.
            Assert.Equal(@"Dossier ""C:\new\tva""", JsonConverter.CleanOCROutput(@"Dossier ""C:\\new\\tva"""));
        }
    }
}
