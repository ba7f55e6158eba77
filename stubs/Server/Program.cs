// Stellvertreter für den Online-Server des Kassenherstellers (E-Bon, Online-Sicherung, Update-Suche).
// HTTPS auf 127.0.0.1 mit eigenem, selbst signiertem Zertifikat (daten/server.crt). Legt ab, was er
// bekommt: Sicherungen je Zugangsschlüssel, E-Bons (abrufbar unter /ebon/{id}); Updates aus daten/updates/*.json.
// Zugangsschlüssel: eine Zeile je Schlüssel in daten/schluessel.txt (fehlt sie, wird ein Schlüssel erzeugt).
// Aufruf: dotnet run --project stubs/Server [-- --port=8443 --ordner=PFAD]
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

string Option(string name, string vorgabe) =>
    args.FirstOrDefault(a => a.StartsWith($"--{name}="))?[(name.Length + 3)..] ?? vorgabe;
var ordner = Path.GetFullPath(Option("ordner", Path.Combine(Quellordner(), "daten")));
var port = int.Parse(Option("port", "8443"));
Directory.CreateDirectory(Path.Combine(ordner, "updates"));
var schluesselDatei = Path.Combine(ordner, "schluessel.txt");
if (!File.Exists(schluesselDatei))
    File.WriteAllText(schluesselDatei, "EB-" + RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 35) + "\n");
var zertifikat = Zertifikat(ordner);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = 4L << 30;
    k.Listen(IPAddress.Loopback, port, l => l.UseHttps(zertifikat));
});
var app = builder.Build();
var name = new Regex("^[A-Za-z0-9-]{1,116}\\.ksv$");
var id = new Regex("^[A-Za-z0-9-]{1,64}$");

// Alles unter /api verlangt einen bekannten Schlüssel; gemerkt wird er nur als Hash (Ordnername).
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api"))
    {
        var kopf = ctx.Request.Headers.Authorization.ToString();
        var schluessel = kopf.StartsWith("Bearer ") ? kopf[7..].Trim() : "";
        var bekannt = File.ReadAllLines(schluesselDatei).Select(z => z.Trim()).Where(z => z.Length > 0);
        if (!bekannt.Contains(schluessel)) { ctx.Response.StatusCode = 401; return; }
        ctx.Items["kunde"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(schluessel)))[..16];
    }
    await next();
});
string Sicherungen(HttpContext ctx) => Directory.CreateDirectory(Path.Combine(ordner, "sicherungen", (string)ctx.Items["kunde"]!)).FullName;
string EBonDatei(string i) => Path.Combine(Directory.CreateDirectory(Path.Combine(ordner, "ebons")).FullName, i + ".json");

app.MapGet("/api/schluessel", () => Results.NoContent());

app.MapPost("/api/sicherungen", async (HttpContext ctx) =>
{
    var datei = ctx.Request.Headers["X-Kassova-Datei"].ToString();
    if (!name.IsMatch(datei)) return Results.BadRequest();
    var ziel = Path.Combine(Sicherungen(ctx), datei);
    await using (var aus = File.Create(ziel + ".tmp"))
        await ctx.Request.Body.CopyToAsync(aus);
    File.Move(ziel + ".tmp", ziel, true);
    return Results.Created("/api/sicherungen/" + datei, new { name = datei });
});
app.MapGet("/api/sicherungen", (HttpContext ctx) => new DirectoryInfo(Sicherungen(ctx)).GetFiles("*.ksv")
    .Select(f => new { name = f.Name, groesse = f.Length, zeit = new DateTimeOffset(f.LastWriteTimeUtc) }));
app.MapGet("/api/sicherungen/{datei}", (HttpContext ctx, string datei) =>
    name.IsMatch(datei) && File.Exists(Path.Combine(Sicherungen(ctx), datei))
        ? Results.File(Path.Combine(Sicherungen(ctx), datei), "application/octet-stream", datei)
        : Results.NotFound());

app.MapPost("/api/ebon", async (HttpContext ctx) =>
{
    JsonElement bon;
    try { bon = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
    catch (JsonException) { return Results.BadRequest(); }
    var i = bon.TryGetProperty("id", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "";
    if (!id.IsMatch(i) || !bon.TryGetProperty("zeilen", out var z) || z.ValueKind != JsonValueKind.Array)
        return Results.BadRequest();
    var datei = EBonDatei(i);
    var kunde = (string)ctx.Items["kunde"]!;
    // Ein erneut gesendeter Bon derselben Kasse ersetzt sich selbst; fremde Ids bleiben unberührt.
    if (File.Exists(datei) && JsonDocument.Parse(File.ReadAllText(datei)).RootElement.GetProperty("kunde").GetString() != kunde)
        return Results.Conflict();
    File.WriteAllText(datei, JsonSerializer.Serialize(new { kunde, bon }));
    return Results.Created("/ebon/" + i, new { id = i });
});
app.MapGet("/ebon/{i}", (string i) =>
{
    if (!id.IsMatch(i) || !File.Exists(EBonDatei(i)))
        return Results.Content(Seite("E-Bon", "<p>Der Bon wird gerade übertragen …</p>", true), "text/html; charset=utf-8", null, 404);
    var bon = JsonDocument.Parse(File.ReadAllText(EBonDatei(i))).RootElement.GetProperty("bon");
    var zeilen = bon.GetProperty("zeilen").EnumerateArray().Select(z =>
    {
        var text = WebUtility.HtmlEncode(z.GetProperty("text").GetString() ?? "");
        return z.GetProperty("art").ToString() == "Gross" ? $"<b style=\"font-size:1.4em\">{text}</b>" : text;
    });
    return Results.Content(Seite(WebUtility.HtmlEncode(bon.GetProperty("firma").GetString() ?? "E-Bon"),
        "<pre>" + string.Join("\n", zeilen) + "</pre>", false), "text/html; charset=utf-8");
});

// Update-Frage: GET /api/update?version=1.2.3 → 200 {version, adresse} der neuesten Datei in updates/, wenn neuer; sonst 204.
app.MapGet("/api/update", (string? version) =>
{
    if (!Version.TryParse(version, out var hat)) return Results.BadRequest();
    var neueste = Directory.GetFiles(Path.Combine(ordner, "updates"), "*.json")
        .Select(f => { try { return JsonSerializer.Deserialize<Update>(File.ReadAllText(f), JsonSerializerOptions.Web); } catch (JsonException) { return null; } })
        .Where(u => u is not null && Version.TryParse(u.Version, out _) && Uri.TryCreate(u.Adresse, UriKind.Absolute, out _))
        .MaxBy(u => Version.Parse(u!.Version));
    return neueste is not null && Version.Parse(neueste.Version) > hat ? Results.Ok(neueste) : Results.NoContent();
});

Console.WriteLine($"Server: https://127.0.0.1:{port}  Daten: {ordner}  Zertifikat: {Path.Combine(ordner, "server.crt")}");
app.Run();

static string Seite(string titel, string inhalt, bool neuLaden) =>
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{titel}</title>" +
    (neuLaden ? "<meta http-equiv=\"refresh\" content=\"5\">" : "") + $"</head><body>{inhalt}</body></html>";

static string Quellordner([CallerFilePath] string pfad = "") => Path.GetDirectoryName(pfad)!;

// Selbst signiert für localhost und 127.0.0.1; einmal erzeugt, dann wiederverwendet, damit es vertraut bleiben kann.
static X509Certificate2 Zertifikat(string ordner)
{
    var pfx = Path.Combine(ordner, "server.pfx");
    if (!File.Exists(pfx))
    {
        using var rsa = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var namen = new SubjectAlternativeNameBuilder();
        namen.AddDnsName("localhost");
        namen.AddIpAddress(IPAddress.Loopback);
        anfrage.CertificateExtensions.Add(namen.Build());
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        anfrage.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var neu = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfx, neu.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(ordner, "server.crt"), neu.ExportCertificatePem() + "\n");
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

record Update(string Version, string Adresse);
