using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.EBon;

/// <summary>
/// Schickt E-Bons an den Server (HTTPS, Zugangsschlüssel als Bearer wie die Online-Sicherung).
/// Was nicht ankommt, wartet als Datei in der Warteschlange, bis <see cref="Nachreichen"/> es zustellt.
/// </summary>
public sealed class EBonVersand
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _ordner;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _nachreichen = new(1, 1);

    public EBonVersand(string warteschlangenOrdner, HttpMessageHandler? handler = null)
    {
        _ordner = warteschlangenOrdner;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Kasse", SoftwareInfo.Version));
    }

    /// <summary>Anzahl der E-Bons, die noch auf die Übertragung warten.</summary>
    public int Wartend => Directory.Exists(_ordner) ? Directory.GetFiles(_ordner, "*.json").Length : 0;

    /// <summary>Warum die letzte Übertragung scheiterte; null nach einer gelungenen.</summary>
    public string? LetzterFehler { get; private set; }

    /// <summary>Sendet den E-Bon; ohne Verbindung kommt er in die Warteschlange.</summary>
    public async Task<EBonErgebnis> Senden(EBonEinstellungen e, EBonDaten daten)
    {
        var ergebnis = await Uebertragen(e, daten).ConfigureAwait(false);
        if (ergebnis != EBonErgebnis.Warteschlange) return ergebnis;
        try
        {
            Directory.CreateDirectory(_ordner);
            var datei = Path.Combine(_ordner, DateiName(daten));
            File.WriteAllText(datei + ".tmp", JsonSerializer.Serialize(daten, Json));
            File.Move(datei + ".tmp", datei, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LetzterFehler = "Der E-Bon konnte nicht zwischengespeichert werden: " + ex.Message;
            return EBonErgebnis.Abgelehnt;
        }
        return ergebnis;
    }

    /// <summary>Schickt die wartenden E-Bons und entfernt, was der Server angenommen hat.</summary>
    public async Task Nachreichen(EBonEinstellungen e)
    {
        // Only one resend at a time; a second call while one runs has nothing to add.
        if (!Directory.Exists(_ordner) || !await _nachreichen.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            foreach (var datei in Directory.GetFiles(_ordner, "*.json").Order())
            {
                EBonDaten? daten;
                try { daten = JsonSerializer.Deserialize<EBonDaten>(File.ReadAllText(datei), Json); }
                catch (Exception ex) when (ex is IOException or JsonException) { continue; }
                if (daten is null) continue;
                var ergebnis = await Uebertragen(e, daten).ConfigureAwait(false);
                if (ergebnis == EBonErgebnis.Uebertragen) File.Delete(datei);
                // Without a connection the other receipts would fail the same way.
                else if (ergebnis == EBonErgebnis.Warteschlange) break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LetzterFehler = ex.Message; }
        finally { _nachreichen.Release(); }
    }

    /// <summary>Fragt den Server, ob er den Zugangsschlüssel annimmt: null = ja, sonst der Grund.</summary>
    public async Task<string?> Testen(EBonEinstellungen e)
    {
        if (Anfrage(HttpMethod.Get, e, "/api/schluessel") is not { } anfrage) return LetzterFehler;
        using (anfrage)
        {
            var ergebnis = await Schicken(anfrage).ConfigureAwait(false);
            return ergebnis == EBonErgebnis.Uebertragen ? null : LetzterFehler;
        }
    }

    private async Task<EBonErgebnis> Uebertragen(EBonEinstellungen e, EBonDaten daten)
    {
        if (Anfrage(HttpMethod.Post, e, "/api/ebon") is not { } anfrage) return EBonErgebnis.Abgelehnt;
        using (anfrage)
        {
            anfrage.Content = JsonContent.Create(daten, options: Json);
            return await Schicken(anfrage).ConfigureAwait(false);
        }
    }

    /// <summary>Nur HTTPS und nur mit Schlüssel – sonst geht nichts hinaus (null, Grund in LetzterFehler).</summary>
    private HttpRequestMessage? Anfrage(HttpMethod methode, EBonEinstellungen e, string pfad)
    {
        if (string.IsNullOrWhiteSpace(e.Zugangsschluessel))
        {
            LetzterFehler = "Für den E-Bon fehlt der Zugangsschlüssel. Bitte unter Programm → E-Bon eintragen.";
            return null;
        }
        if (!Uri.TryCreate((e.Server ?? "").Trim().TrimEnd('/') + pfad, UriKind.Absolute, out var adresse) ||
            adresse.Scheme != Uri.UriSchemeHttps)
        {
            LetzterFehler = "Die Adresse des E-Bon-Servers ist ungültig. Bitte unter Programm → E-Bon prüfen.";
            return null;
        }
        return new HttpRequestMessage(methode, adresse)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", e.Zugangsschluessel.Trim()) },
        };
    }

    /// <summary>Angenommen, abgelehnt (der Server sagte nein) oder Warteschlange (keine oder eine vorläufige Antwort).</summary>
    private async Task<EBonErgebnis> Schicken(HttpRequestMessage anfrage)
    {
        try
        {
            using var antwort = await _http.SendAsync(anfrage).ConfigureAwait(false);
            var status = antwort.StatusCode;
            if (antwort.IsSuccessStatusCode) { LetzterFehler = null; return EBonErgebnis.Uebertragen; }
            LetzterFehler = status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    "Der E-Bon-Server kennt den Zugangsschlüssel dieser Kasse nicht oder er ist gesperrt. " +
                    "Bitte unter Programm → E-Bon prüfen.",
                _ => $"Der E-Bon-Server hat den E-Bon nicht angenommen (Fehler {(int)status}).",
            };
            return (int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                ? EBonErgebnis.Warteschlange : EBonErgebnis.Abgelehnt;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            LetzterFehler = "Der E-Bon-Server ist gerade nicht erreichbar. Bitte die Internetverbindung prüfen.";
            return EBonErgebnis.Warteschlange;
        }
    }

    private static string DateiName(EBonDaten d)
        => (d.Id is { Length: > 0 } id && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? id : Guid.NewGuid().ToString("N")) + ".json";
}
