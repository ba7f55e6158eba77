using System.Text.Json;

namespace Kasse.Core.Lizenz;

/// <summary>
/// Besitzt die Lizenzdatei und den Prüfzustand (§ 4.4) in der lokalen Einstellungs-
/// umgebung (<c>KasseDatenruot/einstellungen/</c>), prüft monatlich gegen den
/// Lizenzserver und führt den Sperrschalter (§ 146a-Stilllegung).
/// Status-Logik: <see cref="LizenzRegeln"/> (testbar ohne Netz/Zeit).
/// </summary>
/// <remarks>
/// Prüfung löscht nichts und schränkt beim Folgestart nur ein — außer bei der
/// positiven Antwort „gesperrt". Netzfehler lassen die vorhandene Lizenz laufen.
/// </remarks>
public sealed class Lizenzverwaltung
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _lizenzPfad, _zustandPfad;
    private readonly string? _oeffentlich;
    private readonly Func<LizenzKlient?> _klient;
    private readonly TimeProvider _zeit;
    private readonly DateTimeOffset? _fruehesteBuchung;

    /// <summary>Stabile Gerätekennung.</summary>
    public string GeraeteId { get; }

    /// <param name="ordner"><c>KasseDatenruot/einstellungen/</c> — die Lizenz ist Einstellungsdaten, nicht Rechts- und Buchungsdaten.</param>
    /// <param name="oeffentlicherSchluesselPem">
    /// Vertrauensanker. Leer (<c>null</c>) ⇒ **Entwicklerbetrieb**:
    /// keine Signaturprüfung, alles bleibt freigeschaltet.
    /// </param>
    /// <param name="fruehesteBuchung">
    /// Ältester Journalzeitpunkt; zählt als Untergrenze in das Zeitfenster ein
    /// (§ 4.4 Zeitsprünge).
    /// </param>
    public Lizenzverwaltung(string ordner, string? oeffentlicherSchluesselPem, string geraeteId,
        Func<LizenzKlient?> klient, DateTimeOffset? fruehesteBuchung = null, TimeProvider? zeit = null)
    {
        Directory.CreateDirectory(ordner);
        _lizenzPfad = Path.Combine(ordner, "lizenz.json");
        _zustandPfad = Path.Combine(ordner, "lizenz-zustand.json");
        _oeffentlich = string.IsNullOrWhiteSpace(oeffentlicherSchluesselPem) ? null : oeffentlicherSchluesselPem;
        _klient = klient;
        _zeit = zeit ?? TimeProvider.System;
        _fruehesteBuchung = fruehesteBuchung;
        GeraeteId = geraeteId;
    }

    /// <summary><c>false</c> ⇒ Entwicklerbetrieb (kein Lizenzschlüssel).</summary>
    public bool Aktiv => _oeffentlich is not null;

    // --- Zustand ------------------------------------------------------------

    private Zustandsdatei ZustandLesen()
    {
        Zustandsdatei? datei = null;
        try
        {
            if (File.Exists(_zustandPfad))
                datei = JsonSerializer.Deserialize<Zustandsdatei>(File.ReadAllText(_zustandPfad), Json);
        }
        catch (JsonException) { /* korrupt — unten gilt der Normalzustand */ }

        // ErsterStart: niemals nach hinten ziehen (sonst Verlängerung der Frist beim
        // Zurückdrehen), niemals in der Zukunft.
        DateTimeOffset jetzt = _zeit.GetUtcNow();
        // Taking the minimum means ErsterStart can only move earlier. Example: stored March 1,
        // earliest booking Feb 20, clock Feb 10 after being set back gives Feb 10; it is never
        // later than now.
        DateTimeOffset ersterStart = new[]
        {
            datei?.ErsterStart ?? jetzt, _fruehesteBuchung ?? jetzt, jetzt,
        }.Min();

        // A missing or corrupt file starts fresh with not blocked and no earlier attempt, but
        // keeps the earliest-booking bound.
        datei = datei is null
            ? new Zustandsdatei(ersterStart, false, null)
            : datei with { ErsterStart = ersterStart };
        // The file is written only when absent, so a lowered ErsterStart on an existing file is
        // persisted only by a later ZustandSchreiben.
        if (!File.Exists(_zustandPfad)) ZustandSchreiben(datei);
        return datei;
    }

    private void ZustandSchreiben(Zustandsdatei z) =>
        File.WriteAllText(_zustandPfad, JsonSerializer.Serialize(z, Json));

    /// <summary>Aktuelle Lizenzdatei, falls vorhanden **und** mit dem Vertrauensanker gültig.</summary>
    public LizenzInhalt? Lizenz()
    {
        // Without a trust anchor, or before activation, there is no license; a corrupt file counts
        // the same as a missing one.
        if (_oeffentlich is null || !File.Exists(_lizenzPfad)) return null;
        try
        {
            LizenzDatei? datei = JsonSerializer.Deserialize<LizenzDatei>(File.ReadAllText(_lizenzPfad), Json);
            // Signature and device binding are checked on every read, so a file copied from
            // another device or edited by hand yields null.
            return datei is null ? null : LizenzSignatur.Pruefen(datei, _oeffentlich, GeraeteId);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Gastro-Nutzbarkeit: mit Vertrauensanker nach der Lizenzdatei, ohne ihn <c>true</c> — der
    /// Entwicklerbetrieb erhält den vollen Umfang.
    /// </summary>
    public bool GastroErlaubt => _oeffentlich is null
                                 || LizenzVariante.GastroErlaubt(Lizenz());

    /// <summary>
    /// Fordert die Gastrofreischaltung beim Lizenzserver an und übernimmt die
    /// neue Lizenzdatei. Rückgabe: <c>(erlaubt, Nachricht)</c>.
    /// </summary>
    public async Task<(bool Erlaubt, string? Meldung)> GastroFreischaltungAbholen(
        CancellationToken ct = default)
    {
        // A recheck is only made when Gastro is not yet allowed; the result is re-evaluated after
        // the server reply is applied.
        if (GastroErlaubt) return (true, null);
        try
        {
            string? meldung = await JetztPruefen(ct);
            return (GastroErlaubt, meldung);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or JsonException or NotSupportedException)
        {
            // Network and parse errors become a message instead of an exception, so the caller can
            // show it directly.
            return (false, "Der Lizenzserver ist gerade nicht erreichbar. Bitte Internetverbindung prüfen.");
        }
    }

    /// <summary>Aktueller Zustand — lokal berechnet, ohne Netz (§ 4.4).</summary>
    public LizenzZustand Zustand()
    {
        // Developer mode skips the state file and always reports Gueltig.
        if (_oeffentlich is null)
            return new LizenzZustand(LizenzStatus.Gueltig, true, "Entwicklerversion (ohne Lizenzprüfung).", null);
        Zustandsdatei z = ZustandLesen();
        return LizenzRegeln.Bewerten(Lizenz(), z.Gesperrt, z.ErsterStart, _zeit.GetUtcNow());
    }

    // --- Erstaktivierung ----------------------------------------------------

    /// <summary>
    /// Erstaktivierung (§ 4.7): der Lizenzschlüssel wird am Lizenzserver gegen die
    /// Geräte-Id geprüft, die Datei lokal hinterlegt. Gibt eine Fehlermeldung oder
    /// <c>null</c> bei Erfolg zurück.
    /// </summary>
    public async Task<string?> Aktivieren(string schluessel, string kassenname, CancellationToken ct = default)
    {
        // Activation needs a configured client; without one this throws instead of returning a
        // message.
        LizenzKlient klient = _klient() ?? throw new InvalidOperationException("Es ist kein Lizenzserver eingerichtet.");
        LizenzAntwort antwort = await klient.Aktivieren(
            new AktivierenAnfrage(LizenzSignatur.SchluesselNormalisieren(schluessel), GeraeteId, kassenname), ct);
        return Uebernehmen(antwort);
    }

    // --- Monatliche Prüfung -------------------------------------------------

    /// <summary>
    /// Prüft, falls fällig (§ 4.4), gegen den Lizenzserver. Gibt <c>true</c> zurück,
    /// wenn eine neue Lizenzdatei übernommen wurde. **Netzfehler verändern nichts.**
    /// </summary>
    public async Task<bool> PruefenWennFaellig(CancellationToken ct = default)
    {
        LizenzInhalt? aktuell = Lizenz();
        // No license or no check due means no network traffic at all.
        if (aktuell is null || !LizenzRegeln.PruefungFaellig(aktuell, _zeit.GetUtcNow()))
            return false;
        if (_klient() is not { } klient) return false;

        // Höchstens alle 6 Stunden ein Versuch — der Zeitpunkt zählt auch bei
        // Netzausfall, damit der Versuch nicht im Fehlerfall sofort erneut losgeht.
        Zustandsdatei z = ZustandLesen();
        // Example: last attempt at 08:00 means the next one is allowed from 14:00 at the earliest.
        if (z.LetzterVersuch is { } alt && _zeit.GetUtcNow() - alt < TimeSpan.FromHours(6)) return false;
        // The timestamp is written before the request, so an attempt that fails or hangs still
        // counts toward the six-hour limit.
        ZustandSchreiben(z with { LetzterVersuch = _zeit.GetUtcNow() });

        try
        {
            LizenzAntwort antwort = await klient.Pruefen(new PruefenAnfrage(aktuell.Schluessel, GeraeteId), ct);
            // Only a successful takeover returns true; a refusal or a block returns false, and
            // only a block writes the blocked flag.
            return Uebernehmen(antwort) is null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or InvalidOperationException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Prüfung auslösen/erzwingen (für den Prüf-Befehl). Wirft bei Netzfehler.</summary>
    public async Task<string?> JetztPruefen(CancellationToken ct = default)
    {
        LizenzInhalt aktuell = Lizenz()
                               ?? throw new InvalidOperationException("Diese Kasse ist noch nicht aktiviert.");
        LizenzKlient klient = _klient() ?? throw new InvalidOperationException("Es ist kein Lizenzserver eingerichtet.");
        // Unlike PruefenWennFaellig there is no six-hour limit and no exception filter; network
        // errors reach the caller.
        LizenzAntwort antwort = await klient.Pruefen(new PruefenAnfrage(aktuell.Schluessel, GeraeteId), ct);
        return Uebernehmen(antwort);
    }

    /// <summary>Übernimmt eine Serverantwort; <c>null</c> = erfolgreich, sonst Fehlermeldung.</summary>
    private string? Uebernehmen(LizenzAntwort antwort)
    {
        Zustandsdatei z = ZustandLesen();
        // A block is checked before the file, so a blocked reply never replaces the stored
        // license.
        if (antwort.Gesperrt)
        {
            // **Einzige** Wirkung einer Prüfung auf den laufenden Betrieb: beim
            // Folgestart Stilllegung — bis der Server sie wieder aufhebt.
            ZustandSchreiben(z with { Gesperrt = true });
            return antwort.Fehler ?? "Lizenz gesperrt.";
        }
        if (antwort.Datei is not { } datei)
            return antwort.Fehler ?? "Unbekannter Fehler des Lizenzservers.";
        // The null-forgiving operator relies on callers only getting here with a trust anchor; in
        // developer mode Lizenz() is null and JetztPruefen throws first.
        if (LizenzSignatur.Pruefen(datei, _oeffentlich!, GeraeteId) is null)
            return "Die Antwort des Lizenzservers ist nicht gültig signiert.";

        // The license is written before the blocked flag is cleared; a valid signed reply is the
        // only way to lift a block.
        File.WriteAllText(_lizenzPfad, JsonSerializer.Serialize(datei, Json));
        ZustandSchreiben(z with { Gesperrt = false });
        return null;
    }

    private sealed record Zustandsdatei(DateTimeOffset ErsterStart, bool Gesperrt, DateTimeOffset? LetzterVersuch);
}
