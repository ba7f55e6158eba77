/*
 * Sends the till's backups to the Kassova server over HTTPS, lists them and fetches them again.
 * Each public call builds its request through Anfrage, which checks the access key and server
 * address and sets the bearer header. It then sends the request through Senden, which turns
 * transport failures and error statuses into SicherungFehler. All calls share the one HttpClient
 * made in the constructor, with its one-hour timeout.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.Sicherung;

/// <summary>Ein Eintrag in der Liste der Online-Sicherungen.</summary>
public sealed record OnlineSicherungEintrag(string Name, long Groesse, DateTimeOffset Zeit);

/// <summary>
/// Online-Sicherung der Kasse: lädt Sicherungsdateien auf den Kassova-Server,
/// listet sie und lädt sie wieder herunter.
/// </summary>
public sealed class OnlineSicherung
{
    // Sicherungen können groß sein – daher eine Stunde Zeitlimit.
    private readonly HttpClient _http;

    /// <summary>
    /// A given handler carries every request instead of the default one; the user agent is Kassova
    /// followed by SoftwareInfo.Version.
    /// </summary>
    public OnlineSicherung(HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromHours(1);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Kassova", SoftwareInfo.Version));
    }

    /// <summary>
    /// Returns the name property of the server's JSON reply, or an empty string when it is missing
    /// or null.
    /// </summary>
    public async Task<string> Hochladen(string server, string schluessel, string datei, CancellationToken ct = default)
    {
        await using var ein = File.OpenRead(datei);
        using var anfrage = Anfrage(HttpMethod.Post, server, "/api/sicherungen", schluessel);
        anfrage.Content = new StreamContent(ein, 81920);
        anfrage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // With the length known from the open file, the body is sent with a fixed size; the header
        // carries only the bare file name, without its folder.
        anfrage.Content.Headers.ContentLength = ein.Length;
        anfrage.Headers.Add("X-Kassova-Datei", Path.GetFileName(datei));
        using var antwort = await Senden(anfrage, ct).ConfigureAwait(false);
        var erledigt = await antwort.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct).ConfigureAwait(false);
        return erledigt.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "";
    }

    /// <summary>Die Sicherungen dieser Kasse, neueste zuerst.</summary>
    public async Task<IReadOnlyList<OnlineSicherungEintrag>> Liste(string server, string schluessel, CancellationToken ct = default)
    {
        using var anfrage = Anfrage(HttpMethod.Get, server, "/api/sicherungen", schluessel);
        using var antwort = await Senden(anfrage, ct).ConfigureAwait(false);
        // Web defaults match lower-case JSON properties to the record's parameters; a JSON null
        // body becomes an empty list.
        var liste = await antwort.Content.ReadFromJsonAsync<List<OnlineSicherungEintrag>>(
                        new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct).ConfigureAwait(false)
                    ?? [];
        return liste.OrderByDescending(e => e.Zeit).ToList();
    }

    /// <summary>Eine Sicherung laden – zuerst als <c>.tmp</c>, erst vollständig verschoben.</summary>
    public async Task Herunterladen(string server, string schluessel, string name, string ziel, CancellationToken ct = default)
    {
        // The name is checked before it is appended to the path, so it cannot add segments or a
        // query to the address.
        if (!NameGueltig(name)) throw new SicherungFehler("Ungültiger Name der Sicherung.");
        using var anfrage = Anfrage(HttpMethod.Get, server, "/api/sicherungen/" + name, schluessel);
        // The body is copied to disk as it streams instead of being buffered in memory first.
        using var antwort = await Senden(anfrage, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        var tmp = ziel + ".tmp";
        try
        {
            await using (var aus = File.Create(tmp))
                await antwort.Content.CopyToAsync(aus, ct).ConfigureAwait(false);
            // An existing target is replaced only after a complete copy; if copying throws or is
            // cancelled, the finally block removes the partial .tmp file.
            File.Move(tmp, ziel, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>Nur Buchstaben, Ziffern und Bindestriche mit der Endung <c>.ksv</c>.</summary>
    public static bool NameGueltig(string? name) =>
        name is { Length: > 4 and <= 120 } && name.EndsWith(".ksv", StringComparison.Ordinal) &&
        name[..^4].All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static HttpRequestMessage Anfrage(HttpMethod methode, string server, string pfad, string schluessel)
    {
        if (string.IsNullOrWhiteSpace(schluessel))
            throw new SicherungFehler(
                "Für die Online-Sicherung fehlt der Zugangsschlüssel. Bitte unter Programm → E-Bon eintragen (er gilt für alle Kassova-Dienste).");
        // Trailing slashes are cut so the joined path has no double slash; an empty server or any
        // scheme but https is rejected.
        if (!Uri.TryCreate((server ?? "").Trim().TrimEnd('/') + pfad, UriKind.Absolute, out var adresse) ||
            adresse.Scheme != Uri.UriSchemeHttps)
            throw new SicherungFehler(
                "Die Adresse des Kassova-Servers ist ungültig. Bitte unter Programm → E-Bon prüfen.");
        return new HttpRequestMessage(methode, adresse)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", schluessel.Trim()) },
        };
    }

    private async Task<HttpResponseMessage> Senden(
        HttpRequestMessage anfrage, CancellationToken ct,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        HttpResponseMessage antwort;
        // The HttpClient timeout also surfaces as TaskCanceledException but with ct not cancelled,
        // so it is reported as unreachable; only cancellation through ct becomes
        // OperationCanceledException.
        try { antwort = await _http.SendAsync(anfrage, option, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            throw new SicherungFehler(
                "Der Kassova-Server ist gerade nicht erreichbar. Bitte die Internetverbindung prüfen.");
        }
        if (antwort.IsSuccessStatusCode) return antwort;
        var status = (int)antwort.StatusCode;
        // Disposed here because the caller never receives a failed response; codes without their
        // own message, such as 500, are reported with their number.
        antwort.Dispose();
        throw new SicherungFehler(antwort.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                "Der Kassova-Server kennt den Zugangsschlüssel dieser Kasse nicht oder er ist gesperrt. " +
                "Bitte unter Programm → E-Bon prüfen.",
            HttpStatusCode.NotFound => "Diese Sicherung gibt es auf dem Server nicht (mehr).",
            HttpStatusCode.RequestEntityTooLarge =>
                "Die Sicherung ist zu groß für den Server. Bitte Ihren Kassova-Anbieter verständigen.",
            HttpStatusCode.TooManyRequests =>
                "Es wurden gerade zu viele Sicherungen geschickt. Bitte in einer Stunde noch einmal versuchen.",
            HttpStatusCode.ServiceUnavailable =>
                "Der Sicherungsspeicher des Kassova-Servers ist gerade nicht bereit. Kassova versucht es später wieder.",
            _ => $"Der Kassova-Server hat die Sicherung nicht angenommen (Fehler {status}).",
        });
    }
}
