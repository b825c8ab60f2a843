// Stand-in des services distants (tests et hôte d'exemple) : petites aides HTTP et fichiers communes
// aux quatre services (réponses JSON, erreurs au format de Google, fichiers JSON par lignes).
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ServicesStub;

static class Http
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // garde les accents lisibles
    };

    static readonly Lock Verrou = new();

    public static async Task Json(HttpContext ctx, int status, object value, string? location = null)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=UTF-8";
        if (location is not null) ctx.Response.Headers.Location = location;
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(value, JsonOptions));
    }

    // Même forme que les erreurs de Google ; Mistral et Application Insights se contentent du message.
    public static Task Error(HttpContext ctx, int status, string message) =>
        Json(ctx, status, new
        {
            error = new
            {
                code = status,
                message,
                errors = new[] { new { message, domain = "global", reason = Reason(status) } },
            },
        });

    static string Reason(int status) => status switch
    {
        400 => "invalid",
        401 => "required",
        404 => "notFound",
        422 => "unprocessable",
        _ => "backendError",
    };

    public static async Task<string> ReadBody(HttpContext ctx)
    {
        using var lecteur = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        return await lecteur.ReadToEndAsync();
    }

    // Ajoute une ou plusieurs lignes à un fichier (les requêtes peuvent arriver en même temps).
    public static void Append(string path, string lines)
    {
        lock (Verrou) File.AppendAllText(path, lines + "\n");
    }
}
