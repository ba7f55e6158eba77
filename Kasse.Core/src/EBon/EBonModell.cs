using Kasse.Core.Beleg;

namespace Kasse.Core.EBon;

/// <summary>
/// E-Bon — der „virtuelle Thermodrucker".
///
/// Der POS druckt nicht auf Papier, sondern schickt seinen Bon (Text Zeile für
/// Zeile) an einen E-Bon-Server, von dem der Kunde ihn abrufen kann.
///
/// WICHTIG für den Datenschutz: Der E-Bon ist auf dem Server für jeden sichtbar,
/// der den Link kennt. Darum wird nur Text und Summe geschickt — nichts
/// Personenbezogenes.
/// </summary>
public sealed record EBonEinstellungen
{
    /// <summary>Standard-Adresse unseres Servers. Änderbar, falls man selbst hostet.</summary>
    public const string VorgabeServer = "https://bon.dalvorio.example";

    /// <summary>
    /// Aktiv alone only marks the feature as wanted; Einsatzbereit also needs key and server.
    /// </summary>
    public bool Aktiv { get; init; }
    public string Server { get; init; } = VorgabeServer;
    /// <summary>Zugangsschlüssel vom Betreiber, beginnt mit „EB-“.</summary>
    public string? Zugangsschluessel { get; init; }
    /// <summary>
    /// Defaults to true, so a settings record created without this field shows the e-receipt after
    /// every payment.
    /// </summary>
    public bool NachJederZahlungZeigen { get; init; } = true;

    /// <summary>Einsatzbereit — nicht nur angekreuzt.</summary>
    public bool Einsatzbereit => Aktiv
        && !string.IsNullOrWhiteSpace(Zugangsschluessel)
        && !string.IsNullOrWhiteSpace(Server);

    /// <summary>
    /// Prüft Server- und Schlüsselfeld, bevor man speichert. So fällt ein
    /// falsch kopiertes Feld sofort in der Eingabe auf.
    /// </summary>
    public void Pruefen()
    {
        // While inactive, nothing is checked, so half-filled fields can be saved without error.
        if (!Aktiv) return;
        // Only absolute https addresses pass; surrounding spaces are trimmed only for this check,
        // not in the stored value.
        if (!Uri.TryCreate(Server?.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException(
                "Bitte die Adresse des E-Bon-Servers mit https:// angeben, z. B. https://bon.dalvorio.example.");
        if (string.IsNullOrWhiteSpace(Zugangsschluessel))
            throw new ArgumentException(
                "Bitte den Zugangsschlüssel für den E-Bon-Server eintragen. Sie erhalten ihn von Ihrem Dalvorio-Anbieter.");
        // The key is trimmed before the format check, so leading or trailing spaces do not cause a
        // rejection here.
        if (!EBonRegeln.SchluesselGueltig(Zugangsschluessel.Trim()))
            throw new ArgumentException(
                "Der Zugangsschlüssel sieht nicht richtig aus. Er beginnt mit „EB-“ und hat 35 Zeichen.");
    }
}

/// <summary>
/// Was an den E-Bon-Server geschickt wird. Der Bon ist für jeden lesbar, der
/// den Link kennt — darum keine Kundennummer, kein Mail.
/// </summary>
/// <param name="Zeilen">Der Bon Zeile für Zeile.</param>
public sealed record EBonDaten(
    int Version,
    string? Id,
    long? BonNr,
    DateTimeOffset Zeit,
    long SummeCent,
    string Firma,
    bool Test,
    IReadOnlyList<DruckZeile> Zeilen);
