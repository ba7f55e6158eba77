/*
 * Routes each parsed request by method and path to one of three handlers and turns their outcomes
 * into JSON responses; any other combination gets 404. The info path reports whether the sent key
 * belongs to a coupled device. Coupling needs no key and returns the key produced by
 * eingang.Koppeln. Order submission first checks the key and whether acceptance is switched on,
 * then deserializes the body and hands it to Annehmen. Known exceptions become 400, 401 or 422
 * through BestellServer.Fehler; all others reach the caller.
 */
using System.Text.Json;

namespace Kasse.Core.Bestellannahme;

/// <summary>Die Pfade der Bestellschnittstelle unter /kassova/v1.</summary>
public static class BestellSchnittstelle
{
    public static async Task<HttpAntwort> Verarbeiten(Bestelleingang eingang, HttpAnfrage a)
    {
        // The trailing slash is trimmed, so "/kassova/v1/info/" matches like "/kassova/v1/info";
        // Methode arrives upper-cased from BestellServer.Lesen.
        return (a.Methode, a.Pfad.TrimEnd('/')) switch
        {
            ("GET", "/kassova/v1/info") => Ok(new
            {
                programm = "Kassova",
                version = SoftwareInfo.Version,
                gekoppelt = eingang.Geraet(a.Schluessel) is not null
            }),

            // Die Kopplung geht ohne Schlüssel; sie liefert ihn erst.
            ("POST", "/kassova/v1/koppeln") => KoppelnAb(a),

            ("POST", "/kassova/v1/bestellungen") => await BestellungAb(eingang, a),

            _ => BestellServer.Fehler(404, "Unbekannte Adresse.")
        };

        HttpAntwort KoppelnAb(HttpAnfrage anfrage)
        {
            KoppelAnfrage? koppelAnfrage;
            try { koppelAnfrage = JsonSerializer.Deserialize<KoppelAnfrage>(anfrage.Inhalt, OnlineBestellung.Json); }
            catch (JsonException) { return BestellServer.Fehler(400, "Ungültige Kopplungsanfrage."); }
            if (koppelAnfrage is null) return BestellServer.Fehler(400, "Ungültige Kopplungsanfrage.");
            // A missing Code or Geraet becomes an empty string, so rejecting it is left to
            // Koppeln, whose UnauthorizedAccessException becomes 401 with its message.
            try { return Ok(new { schluessel = eingang.Koppeln(koppelAnfrage.Code ?? "", koppelAnfrage.Geraet ?? "") }); }
            catch (UnauthorizedAccessException e) { return BestellServer.Fehler(401, e.Message); }
        }
    }

    private static async Task<HttpAntwort> BestellungAb(Bestelleingang eingang, HttpAnfrage a)
    {
        // Order of checks: key, then the switch, then the body, so an uncoupled device gets 401
        // even while acceptance is off.
        var geraet = eingang.Geraet(a.Schluessel);
        if (geraet is null)
            return BestellServer.Fehler(401, "Dieses Bestellprogramm ist nicht (mehr) mit Kassova gekoppelt. Bitte neu koppeln.");
        if (!eingang.Einstellungen().Aktiv)
            return BestellServer.Fehler(503, "Die Annahme von Online-Bestellungen ist in Kassova ausgeschaltet.");

        OnlineBestellung? bestellung;
        try { bestellung = JsonSerializer.Deserialize<OnlineBestellung>(a.Inhalt, OnlineBestellung.Json); }
        catch (JsonException e)
        {
            return BestellServer.Fehler(422, "Bestellung nicht lesbar: " + e.Message);
        }
        // A body that is the JSON literal null deserializes without error to null.
        if (bestellung is null) return BestellServer.Fehler(422, "Leere Bestellung.");

        try
        {
            // Only ArgumentException is mapped here; any other exception reaches
            // BestellServer.Bedienen and becomes 500.
            var ergebnis = await eingang.Annehmen(bestellung, geraet.Name);
            return Ok(new { ergebnis = ergebnis.Ergebnis, bonNr = ergebnis.BonNr, hinweis = ergebnis.Hinweis });
        }
        catch (ArgumentException e) { return BestellServer.Fehler(422, e.Message); }
    }

    /// <summary>
    /// Successful answers use the OnlineBestellung.Json options, while BestellServer.Fehler
    /// serializes with the serializer's default options.
    /// </summary>
    private static HttpAntwort Ok(object o) =>
        new(200, JsonSerializer.Serialize(o, OnlineBestellung.Json));

    private sealed record KoppelAnfrage(string? Code, string? Geraet);
}
