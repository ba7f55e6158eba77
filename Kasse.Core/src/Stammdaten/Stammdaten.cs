namespace Kasse.Core.Stammdaten;

/// <summary>
/// Lagerbestand eines Artikels, Einheit = Packung.
/// </summary>
public sealed record Lagerbestand(
    string ArtikelNr,
    decimal Bestand,
    DateTimeOffset GeaendertUtc);

/// <summary>
/// Warenbewegung eines Artikels mit dem Bestand nach der Buchung.
/// </summary>
public sealed record Lagerbewegung(
    long Nr,
    DateTimeOffset Utc,
    string ArtikelNr,
    LagerbewegungArt Art,
    decimal Menge,
    decimal BestandDanach,
    string? Beleg,
    long? EkCent,
    string? Bediener);

/// <summary>
/// Eine Position einer Bestellung. Menge in Packungen, EkCent ist der
/// Einkaufspreis je Packung in Euro-Cent.
/// </summary>
public sealed record BestellPosition(
    string ArtikelNr,
    string Bezeichnung,
    string LieferantenArtikelNr,
    decimal Menge,
    long EkCent,
    decimal Geliefert = 0m);

/// <summary>
/// Immutable order: changes go through with-expressions, and SummeCent is recalculated from
/// Positionen on every read.
/// </summary>
public sealed record Bestellung
{
    public long Nr { get; init; }
    public string LieferantNr { get; init; } = "";
    public DateTimeOffset AngelegtUtc { get; init; }
    public BestellStatus Status { get; init; }
    /// <summary>
    /// Each line is rounded to whole cents on its own before summing. Math.Round on decimal rounds
    /// halves to even, so 1.5 packs at 33 cents gives 49.5 and becomes 50, while 0.5 at 5 gives 2.5
    /// and becomes 2. The empty default makes SummeCent 0 without a null check.
    /// </summary>
    public IReadOnlyList<BestellPosition> Positionen { get; init; } = Array.Empty<BestellPosition>();
    public string? Bemerkung { get; init; }

    /// <summary>Summe aller Positionen in Euro-Cent. Menge in Packungen,
    /// Packungsbruch wird auf volle Cent gerundet.</summary>
    public long SummeCent => Positionen.Sum(p =>
        (long)Math.Round(p.Menge * p.EkCent));
}

/// <summary>
/// Eine Lagerwert-Zeile im Bericht: WertCent ist der Lagerwert in
/// Euro-Cent, Mindestbestand der Soll-Mindestbestand in Packungen.
/// </summary>
public sealed record Lagerwert(
    string ArtikelNr,
    string Bezeichnung,
    int WarengruppeNr,
    decimal Bestand,
    long EkCent,
    long WertCent,
    decimal Mindestbestand);
