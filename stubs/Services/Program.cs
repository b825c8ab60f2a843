// Stand-in, utilisé par les tests et l'hôte d'exemple (voir services.sh), pour quatre services distants :
//  - l'API JSON de Google Cloud Storage (voir Gcs.cs) ;
//  - le service d'extraction Zalteno (ZALTENO_API_URL) : la lecture des documents par un LLM et
//    l'envoi du résultat par mail ne sont pas refaits, chaque demande reçue est gardée ;
//  - Mistral OCR (/v1/ocr) : le texte de chaque page du PDF, tiré par pdftotext (poppler-utils) ;
//  - l'ingestion d'Application Insights (/v2/track, /v2.1/track) : chaque élément reçu est gardé.
// Usage : ServicesStub <port> <dossier de données>   (port 0 : un port libre, affiché au démarrage)
// N'écoute que sur 127.0.0.1 ; s'arrête sur SIGTERM ou Ctrl+C.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServicesStub;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage : ServicesStub <port> <dossier de données>");
    return 2;
}
var dataDir = Path.GetFullPath(args[1]);
Directory.CreateDirectory(dataDir);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o =>
{
    o.Listen(IPAddress.Loopback, port);
    o.Limits.MaxRequestBodySize = null; // les PDF en base64 peuvent être gros
});
var app = builder.Build();
var gcs = new Gcs(dataDir);

app.Run(async ctx =>
{
    var path = ctx.Request.Path.Value ?? "";
    // Corps gzip : Application Insights, et aussi StorageClient pour ses métadonnées JSON.
    if (ctx.Request.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
    {
        ctx.Request.Body = new GZipStream(ctx.Request.Body, CompressionMode.Decompress);
        ctx.Request.Headers.ContentEncoding = default;
        ctx.Request.Headers.ContentLength = null;
    }
    try
    {
        if (path.StartsWith("/b/") || path.StartsWith("/storage/v1/") || path.StartsWith("/upload/storage/v1/") || path.StartsWith("/download/storage/v1/"))
            await gcs.Handle(ctx);
        else if (path.TrimEnd('/') == "/extraction" && HttpMethods.IsPost(ctx.Request.Method))
            await Extraction(ctx);
        else if (path == "/v1/ocr" && HttpMethods.IsPost(ctx.Request.Method))
            await Ocr(ctx);
        else if ((path == "/v2/track" || path == "/v2.1/track") && HttpMethods.IsPost(ctx.Request.Method))
            await Track(ctx);
        else
            await Http.Error(ctx, 404, $"Aucun service ici : {ctx.Request.Method} {path}");
    }
    catch (Exception ex)
    {
        if (!ctx.Response.HasStarted) await Http.Error(ctx, 500, ex.Message);
    }
    Http.Append(Path.Combine(dataDir, "requests.log"),
        $"{DateTime.UtcNow:O} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Services: écoute sur {app.Urls.FirstOrDefault() ?? $"http://127.0.0.1:{port}"}"));
await app.RunAsync();
return 0;

// Service d'extraction : {"files":["gs://..."],"type","email","output_name"} ; la demande est gardée.
async Task Extraction(HttpContext ctx)
{
    JsonObject? req;
    try { req = JsonNode.Parse(await Http.ReadBody(ctx)) as JsonObject; }
    catch (JsonException ex) { await Http.Error(ctx, 400, "JSON invalide : " + ex.Message); return; }
    if (req is null) { await Http.Error(ctx, 400, "Le corps doit être un objet JSON."); return; }
    if (req["files"] is not JsonArray files || files.Count == 0 ||
        files.Any(f => f is not JsonValue v || !v.TryGetValue<string>(out var s) || !s.StartsWith("gs://")))
    {
        await Http.Error(ctx, 400, "\"files\" doit être une liste non vide d'URI gs://.");
        return;
    }
    foreach (var champ in new[] { "type", "email", "output_name" })
        if (req[champ] is not JsonValue v || !v.TryGetValue<string>(out var s) || string.IsNullOrWhiteSpace(s))
        {
            await Http.Error(ctx, 400, $"\"{champ}\" doit être un texte non vide.");
            return;
        }
    Http.Append(Path.Combine(dataDir, "extraction-requests.jsonl"), req.ToJsonString(Http.JsonOptions));
    await Http.Json(ctx, 200, new { status = "accepted", files = files.Count });
}

// Mistral OCR : document_url en data URL base64 -> une page de texte par page du PDF.
async Task Ocr(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Length <= 7)
    {
        await Http.Error(ctx, 401, "Clé d'API manquante (Authorization: Bearer ...).");
        return;
    }
    JsonNode? req;
    try { req = JsonNode.Parse(await Http.ReadBody(ctx)); }
    catch (JsonException ex) { await Http.Error(ctx, 400, "JSON invalide : " + ex.Message); return; }
    var model = Texte(req, "model") ?? "mistral-ocr-latest";
    var url = Texte(req is JsonObject ? req["document"] : null, "document_url") ?? "";
    var virgule = url.IndexOf(',');
    if (!url.StartsWith("data:") || virgule < 0 || !url[..virgule].EndsWith(";base64"))
    {
        await Http.Error(ctx, 422, "document.document_url doit être une data URL en base64.");
        return;
    }
    byte[] pdf;
    try { pdf = Convert.FromBase64String(url[(virgule + 1)..]); }
    catch (FormatException) { await Http.Error(ctx, 422, "Base64 invalide."); return; }
    if (pdf.Length < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-")
    {
        await Http.Error(ctx, 422, "Le document n'est pas un PDF.");
        return;
    }

    var tmp = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.pdf");
    try
    {
        await File.WriteAllBytesAsync(tmp, pdf);
        var psi = new ProcessStartInfo("pdftotext") { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        foreach (var a in new[] { "-enc", "UTF-8", tmp, "-" }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var errTask = p.StandardError.ReadToEndAsync();
        var texte = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        if (p.ExitCode != 0)
        {
            await Http.Error(ctx, 422, "pdftotext a échoué : " + (await errTask).Trim());
            return;
        }
        // pdftotext termine chaque page par un saut de page (\f).
        var pages = texte.Split('\f');
        var n = pages.Length - 1;
        var items = Enumerable.Range(0, n).Select(i => new
        {
            index = i,
            markdown = pages[i].TrimEnd(),
            images = Array.Empty<object>(),
            dimensions = (object?)null,
        });
        await Http.Json(ctx, 200, new { pages = items, model, usage_info = new { pages_processed = n, doc_size_bytes = pdf.Length } });
    }
    finally { File.Delete(tmp); }
}

static string? Texte(JsonNode? n, string champ) =>
    n is JsonObject o && o[champ] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

// Ingestion d'Application Insights : JSON par lignes ou tableau JSON (gzip : décompressé plus haut).
async Task Track(HttpContext ctx)
{
    var texte = await Http.ReadBody(ctx);

    var elements = new List<string>();
    var trim = texte.TrimStart();
    if (trim.StartsWith('['))
    {
        try { elements.AddRange(JsonNode.Parse(trim)!.AsArray().Select(e => e?.ToJsonString() ?? "null")); }
        catch (JsonException ex) { await Http.Error(ctx, 400, "JSON invalide : " + ex.Message); return; }
    }
    else
        elements.AddRange(texte.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

    var erreurs = new List<object>();
    var acceptes = new List<string>();
    for (var i = 0; i < elements.Count; i++)
    {
        try
        {
            if (JsonNode.Parse(elements[i]) is JsonObject o) acceptes.Add(o.ToJsonString(Http.JsonOptions));
            else erreurs.Add(new { index = i, statusCode = 400, message = "L'élément n'est pas un objet JSON." });
        }
        catch (JsonException ex) { erreurs.Add(new { index = i, statusCode = 400, message = ex.Message }); }
    }
    if (acceptes.Count > 0) Http.Append(Path.Combine(dataDir, "telemetry.jsonl"), string.Join("\n", acceptes));
    var statut = erreurs.Count == 0 ? 200 : acceptes.Count > 0 ? 206 : 400;
    await Http.Json(ctx, statut, new { itemsReceived = elements.Count, itemsAccepted = acceptes.Count, errors = erreurs });
}
