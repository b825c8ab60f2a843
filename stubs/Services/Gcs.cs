// Stand-in, utilisé par les tests et l'hôte d'exemple, pour l'API JSON de Google Cloud Storage : la partie dont
// StorageClient (Google.Cloud.Storage.V1, pointé ici par STORAGE_EMULATOR_HOST) se sert :
// lister par préfixe (par pages), envoyer (resumable, multipart), lire les métadonnées,
// télécharger (alt=media), supprimer. Tout bucket existe. Chaque objet est un fichier
// <données>/gcs/<bucket>/<nom de l'objet> ; son type de contenu est gardé dans le fichier de même nom
// sous <données>/gcs-meta/ (sans lui, il est déduit de l'extension).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace ServicesStub;

partial class Gcs(string dataDir)
{
    readonly string racine = Path.Combine(dataDir, "gcs");
    readonly string metaRacine = Path.Combine(dataDir, "gcs-meta");
    readonly string envois = Path.Combine(dataDir, "gcs-uploads");
    readonly ConcurrentDictionary<string, Envoi> sessions = new();

    class Envoi(string bucket, string name, string contentType, string temp)
    {
        public string Bucket = bucket, Name = name, ContentType = contentType, Temp = temp;
        public long Recu;
        public bool Termine;
    }

    [GeneratedRegex(@"^/(upload/|download/)?(?:storage/v1/)?b/([^/]+)/o(?:/(.+))?$")]
    private static partial Regex Route();

    [GeneratedRegex(@"^bytes (\*|(\d+)-(\d+))/(\*|\d+)$")]
    private static partial Regex ContentRange();

    /// <summary>
    /// Only listing, uploads, metadata reads, downloads and deletes are routed, so object updates
    /// (PATCH), copy, rewrite and compose, which GCS serves, get a 405 here.
    /// </summary>
    public async Task Handle(HttpContext ctx)
    {
        // Le chemin brut : le nom de l'objet y est un seul segment, ses '/' codés en %2F.
        // Avec STORAGE_EMULATOR_HOST, StorageClient envoie /b/... sans /storage/v1 (mais pas pour les envois).
        var rawPath = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0];
        var m = Route().Match(rawPath);
        if (!m.Success) { await Http.Error(ctx, 404, "Route inconnue : " + rawPath); return; }
        var genre = m.Groups[1].Value;
        var bucket = Uri.UnescapeDataString(m.Groups[2].Value);
        var name = m.Groups[3].Success ? Uri.UnescapeDataString(m.Groups[3].Value) : null;
        var q = ctx.Request.Query;
        var methode = ctx.Request.Method;
        var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";

        if (genre == "upload/" && name is null && q.ContainsKey("upload_id") && methode is "PUT" or "POST")
            await Suite(ctx, q["upload_id"].ToString(), baseUrl);
        else if (genre == "upload/" && name is null && methode == "POST")
            await Debut(ctx, bucket, baseUrl);
        else if (genre == "" && name is null && methode == "GET")
            await Lister(ctx, bucket, baseUrl);
        else if (genre != "upload/" && name is not null && methode is "GET" or "DELETE")
        {
            var fichier = Fichier(racine, bucket, name);
            // Only generation is checked, so precondition parameters such as ifGenerationMatch are
            // ignored, whereas GCS enforces them and answers 412 when they fail.
            var gen = q["generation"].ToString();
            if (fichier is null || !File.Exists(fichier) || (gen != "" && gen != Generation(fichier).ToString()))
                await Http.Error(ctx, 404, $"No such object: {bucket}/{name}");
            else if (methode == "DELETE")
            {
                Supprimer(bucket, name);
                ctx.Response.StatusCode = 204;
            }
            else if (genre == "download/" || q["alt"] == "media")
                await Telecharger(ctx, bucket, name, fichier);
            else
                await Http.Json(ctx, 200, Objet(baseUrl, bucket, name));
        }
        else
            await Http.Error(ctx, 405, $"Non pris en charge : {methode} {rawPath}");
    }

    // Chemin du fichier d'un objet ; null pour un nom qui ne peut pas en être un (vide, "..", "a//b", "dossier/").
    static string? Fichier(string racine, string bucket, string name)
    {
        // GCS accepts object names such as 'a//b' or 'dossier/', but here they give a 404 on read
        // and a 400 on upload.
        if (bucket is "" or "." or ".." || name.Split('/').Any(s => s is "" or "." or ".."))
            return null;
        return Path.Combine(racine, bucket, Path.Combine(name.Split('/')));
    }

    static long Generation(string fichier) =>
        (File.GetLastWriteTimeUtc(fichier) - DateTime.UnixEpoch).Ticks / 10; // microsecondes, comme GCS

    string ContentType(string bucket, string name)
    {
        var meta = Fichier(metaRacine, bucket, name)!;
        if (File.Exists(meta)) return File.ReadAllText(meta);
        return new FileExtensionContentTypeProvider().TryGetContentType(name, out var t) ? t : "application/octet-stream";
    }

    Dictionary<string, object> Objet(string baseUrl, string bucket, string name)
    {
        var fichier = Fichier(racine, bucket, name)!;
        var data = File.ReadAllBytes(fichier);
        var gen = Generation(fichier);
        var quand = File.GetLastWriteTimeUtc(fichier).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        var chemin = $"/b/{Uri.EscapeDataString(bucket)}/o/{Uri.EscapeDataString(name)}";
        return new()
        {
            ["kind"] = "storage#object",
            ["id"] = $"{bucket}/{name}/{gen}",
            ["selfLink"] = $"{baseUrl}/storage/v1{chemin}",
            ["mediaLink"] = $"{baseUrl}/download/storage/v1{chemin}?generation={gen}&alt=media",
            ["name"] = name,
            ["bucket"] = bucket,
            ["generation"] = gen.ToString(),
            ["metageneration"] = "1",
            ["contentType"] = ContentType(bucket, name),
            ["storageClass"] = "STANDARD",
            ["size"] = data.Length.ToString(),
            ["md5Hash"] = Convert.ToBase64String(MD5.HashData(data)),
            ["crc32c"] = Crc32C(data),
            ["etag"] = Convert.ToBase64String(BitConverter.GetBytes(gen)),
            ["timeCreated"] = quand,
            ["updated"] = quand,
        };
    }

    /// <summary>
    /// The delimiter parameter is ignored, so every object under the prefix is listed and no
    /// prefixes are returned, unlike GCS, which groups names past the delimiter into prefixes.
    /// </summary>
    async Task Lister(HttpContext ctx, string bucket, string baseUrl)
    {
        var q = ctx.Request.Query;
        string prefixe = q["prefix"].ToString();
        var max = int.TryParse(q["maxResults"], out var mr) && mr > 0 ? Math.Min(mr, 1000) : 1000;
        var apres = q["pageToken"].ToString() is { Length: > 0 } t ? Encoding.UTF8.GetString(Convert.FromBase64String(t)) : null;

        var dossier = Path.Combine(racine, bucket);
        var noms = Directory.Exists(dossier)
            ? Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dossier, f).Replace('\\', '/'))
            : [];
        var entrees = noms.Where(n => n.StartsWith(prefixe, StringComparison.Ordinal))
            .Where(n => apres is null || string.CompareOrdinal(n, apres) > 0)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        var page = entrees.Take(max).ToList();

        var reponse = new Dictionary<string, object> { ["kind"] = "storage#objects" };
        if (page.Count > 0) reponse["items"] = page.Select(n => Objet(baseUrl, bucket, n)).ToList();
        if (entrees.Count > max) reponse["nextPageToken"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(page[^1]));
        await Http.Json(ctx, 200, reponse);
    }

    /// <summary>
    /// Range request headers are ignored and the whole object is always sent with a 200, unlike
    /// GCS, which answers a byte range with a 206.
    /// </summary>
    async Task Telecharger(HttpContext ctx, string bucket, string name, string fichier)
    {
        var data = await File.ReadAllBytesAsync(fichier);
        var r = ctx.Response;
        r.ContentType = ContentType(bucket, name);
        r.Headers["X-Goog-Hash"] = $"crc32c={Crc32C(data)},md5={Convert.ToBase64String(MD5.HashData(data))}";
        r.Headers["X-Goog-Generation"] = Generation(fichier).ToString();
        r.Headers["X-Goog-Stored-Content-Length"] = data.Length.ToString();
        r.ContentLength = data.Length;
        await r.Body.WriteAsync(data);
    }

    void Supprimer(string bucket, string name)
    {
        foreach (var r in new[] { racine, metaRacine })
        {
            var f = Fichier(r, bucket, name)!;
            File.Delete(f);
            // Les dossiers vidés disparaissent aussi, comme les « dossiers » de GCS.
            for (var d = Path.GetDirectoryName(f)!; d != Path.Combine(r, bucket) && Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any(); d = Path.GetDirectoryName(d)!)
                Directory.Delete(d);
        }
    }

    // Range le contenu envoyé (un fichier temporaire) à sa place d'objet.
    void Ranger(string bucket, string name, string contentType, string temp)
    {
        var fichier = Fichier(racine, bucket, name)!;
        var meta = Fichier(metaRacine, bucket, name)!;
        Directory.CreateDirectory(Path.GetDirectoryName(fichier)!);
        Directory.CreateDirectory(Path.GetDirectoryName(meta)!);
        File.Move(temp, fichier, overwrite: true);
        File.SetLastWriteTimeUtc(fichier, DateTime.UtcNow); // nouvelle génération
        File.WriteAllText(meta, contentType);
    }

    string NouveauTemp()
    {
        Directory.CreateDirectory(envois);
        return Path.Combine(envois, Guid.NewGuid().ToString("N"));
    }

    // POST /upload/storage/v1/b/{bucket}/o?uploadType=multipart|resumable
    async Task Debut(HttpContext ctx, string bucket, string baseUrl)
    {
        var q = ctx.Request.Query;
        var type = q["uploadType"].ToString();
        string? name = q["name"], contentType = null;
        string temp = NouveauTemp();
        // uploadType=media, the simple upload that GCS accepts, gets a 400 here.
        if (type is "multipart" or "resumable")
        {
            Stream? metaFlux = ctx.Request.Body;
            MultipartReader? lecteur = null;
            if (type == "multipart")
            {
                var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(ctx.Request.ContentType).Boundary).Value!;
                lecteur = new MultipartReader(boundary, ctx.Request.Body);
                metaFlux = (await lecteur.ReadNextSectionAsync())?.Body;
            }
            var texte = metaFlux is null ? "" : await new StreamReader(metaFlux).ReadToEndAsync();
            var meta = texte.Trim() == "" ? null : System.Text.Json.Nodes.JsonNode.Parse(texte);
            name ??= meta?["name"]?.GetValue<string>();
            // Only name and contentType are taken from the JSON metadata, so custom metadata,
            // cacheControl and similar fields are dropped, whereas GCS stores them.
            contentType = meta?["contentType"]?.GetValue<string>();
            if (lecteur is not null)
            {
                var contenu = await lecteur.ReadNextSectionAsync();
                if (contenu is null) { await Http.Error(ctx, 400, "Multipart sans contenu."); return; }
                contentType ??= contenu.ContentType;
                await using var f = File.Create(temp);
                await contenu.Body.CopyToAsync(f);
            }
            else
                contentType ??= ctx.Request.Headers["X-Upload-Content-Type"].FirstOrDefault();
        }
        else { await Http.Error(ctx, 400, $"uploadType inconnu : {type}"); return; }

        contentType = string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType;
        if (name is null || Fichier(racine, bucket, name) is null)
        {
            File.Delete(temp);
            await Http.Error(ctx, 400, $"Nom d'objet invalide : '{name}'");
            return;
        }
        if (type != "resumable")
        {
            Ranger(bucket, name, contentType, temp);
            await Http.Json(ctx, 200, Objet(baseUrl, bucket, name));
            return;
        }
        File.Create(temp).Dispose();
        var id = Path.GetFileName(temp);
        sessions[id] = new Envoi(bucket, name, contentType, temp);
        ctx.Response.StatusCode = 200;
        ctx.Response.Headers.Location =
            $"{baseUrl}/upload/storage/v1/b/{Uri.EscapeDataString(bucket)}/o?uploadType=resumable&name={Uri.EscapeDataString(name)}&upload_id={id}";
    }

    // PUT <Location>&upload_id=... : un morceau (Content-Range: bytes a-b/total ou a-b/*),
    // une question sur l'état (bytes */total), ou tout le contenu (sans Content-Range).
    async Task Suite(HttpContext ctx, string id, string baseUrl)
    {
        if (!sessions.TryGetValue(id, out var s)) { await Http.Error(ctx, 404, "Session d'envoi inconnue."); return; }
        var cr = ctx.Request.Headers.ContentRange.ToString();
        long? total = null;
        long debut = s.Recu;
        var question = false;
        if (cr != "")
        {
            var m = ContentRange().Match(cr);
            if (!m.Success) { await Http.Error(ctx, 400, $"Content-Range invalide : {cr}"); return; }
            if (m.Groups[4].Value != "*") total = long.Parse(m.Groups[4].Value);
            if (m.Groups[1].Value == "*") question = true;
            else debut = long.Parse(m.Groups[2].Value);
        }
        // Chunks of any size are accepted, unlike GCS, which requires every chunk except the last
        // to be a multiple of 256 KiB.
        if (!question && !s.Termine)
        {
            if (debut > s.Recu) { await Http.Error(ctx, 400, $"Octets manquants : reçu {s.Recu}, morceau à {debut}."); return; }
            var dejaRecus = s.Recu - debut; // un morceau renvoyé : ses octets déjà reçus sont sautés
            await using var f = new FileStream(s.Temp, FileMode.Append);
            var tampon = new byte[81920];
            int n;
            while ((n = await ctx.Request.Body.ReadAsync(tampon)) > 0)
            {
                var saut = (int)Math.Min(dejaRecus, n);
                dejaRecus -= saut;
                await f.WriteAsync(tampon.AsMemory(saut, n - saut));
            }
            s.Recu = f.Length;
            if (cr == "") total = s.Recu;
        }
        if (!s.Termine && total == s.Recu)
        {
            Ranger(s.Bucket, s.Name, s.ContentType, s.Temp);
            s.Termine = true;
        }
        if (s.Termine)
        {
            await Http.Json(ctx, 200, Objet(baseUrl, s.Bucket, s.Name));
            return;
        }
        ctx.Response.StatusCode = 308;
        ctx.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = "Resume Incomplete";
        if (s.Recu > 0) ctx.Response.Headers.Range = $"bytes=0-{s.Recu - 1}";
        ctx.Response.ContentLength = 0;
    }

    static readonly uint[] TableCrc = Enumerable.Range(0, 256).Select(i =>
    {
        var c = (uint)i;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0x82F63B78u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    // CRC32C (Castagnoli), en base64 de ses 4 octets gros-boutistes, comme GCS le donne.
    static string Crc32C(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data) crc = TableCrc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        crc ^= 0xFFFFFFFFu;
        return Convert.ToBase64String([(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc]);
    }
}
