using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Abschluss;

/// <summary>
/// Ergebnis eines X- oder Z-Abschlusses. Wird ausgedruckt und (bei Z) persistiert.
/// Alle Summen in Cent.
/// </summary>
public sealed record Kassenbericht(
    bool IstZAbschluss,
    long? ZNr,                       // null bei X
    string KasseSeriennummer,
    DateTimeOffset? VonUtc,          // null wenn kein „letzter Z" (= von Anfang)
    DateTimeOffset BisUtc,
    long? ErsteBonNr,
    long? LetzteBonNr,
    int AnzahlBelege,
    int AnzahlAbbrueche,
    int AnzahlNachstornos,
    int AnzahlSofortstornos,
    long SofortstornoSummeCent,
    long UmsatzBruttoCent,
    IReadOnlyList<SteuerSumme> JeSteuersatz,
    IReadOnlyDictionary<Zahlart, long> JeZahlart,
    IReadOnlyDictionary<GvTyp, long> JeGvTyp,
    long TrainingSummeCent,
    long BarSollCent,
    int AnzahlTseAusfallBelege,
    long BisBonNr,
    string SoftwareVersion)
{
    /// <summary>
    /// Journal-Zeiger zum Zeitpunkt des Berichts: letzte Nr + Hash im Journal.
    /// </summary>
    public long? JournalNr { get; init; }
    /// <summary>
    /// Init-only like JournalNr and never set by the constructor, so both stay null unless the
    /// creator supplies them. Nothing here ties the two together, so readers should check each one.
    /// </summary>
    public string? JournalHash { get; init; }

    /// <summary>
    /// Anzahl offener Vorgaenge zum Zeitpunkt des Berichts.
    /// Nicht zu verwechseln mit <see cref="AnzahlAbbrueche"/>, das
    /// abgebrochene Vorgaenge zaehlt.
    /// </summary>
    public int OffeneVorgaenge { get; init; }
}
