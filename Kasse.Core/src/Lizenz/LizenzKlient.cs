using System.Net.Http.Json;

namespace Kasse.Core.Lizenz;

/// <summary>
/// Sicht der Kasse auf den Lizenzserver (API-Vertrag v1).
/// </summary>
public sealed class LizenzKlient
{
    private readonly HttpClient http;

    /// <param name="http">
    /// HTTP-Client mit bekannter <c>BaseAddress</c>.
    /// </param>
    public LizenzKlient(HttpClient http) => this.http = http;

    /// <summary>Erstaktivierung am Gerät. <paramref name="a"/>: Schlüssel, Geräte-Id, Kassenname.</summary>
    public async Task<LizenzAntwort> Aktivieren(AktivierenAnfrage a, CancellationToken ct = default)
        => await Senden("api/lizenz/aktivieren", a, ct);

    /// <summary>Monatliche Prüfung. <paramref name="a"/>: Schlüssel + Geräte-Id.</summary>
    public async Task<LizenzAntwort> Pruefen(PruefenAnfrage a, CancellationToken ct = default)
        => await Senden("api/lizenz/pruefen", a, ct);

    /// <summary>
    /// Both endpoints share this path: POST the request as JSON and read a LizenzAntwort back from
    /// the body.
    /// </summary>
    private async Task<LizenzAntwort> Senden<T>(string pfad, T inhalt, CancellationToken ct)
    {
        using HttpResponseMessage r = await http.PostAsJsonAsync(pfad, inhalt, ct);
        // A body that deserializes to null surfaces as InvalidOperationException with the HTTP
        // status code; callers catch that type alongside network errors. A non-success status is
        // not checked, so an error response whose body parses still comes back as a LizenzAntwort.
        return await r.Content.ReadFromJsonAsync<LizenzAntwort>(ct)
               ?? throw new InvalidOperationException(
                   $"Lizenzserver: leere Antwort ({(int)r.StatusCode}).");
    }
}
