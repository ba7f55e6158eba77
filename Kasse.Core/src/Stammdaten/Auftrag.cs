using Kasse.Core.Steuer;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Auftragsdatensatz (Vorgang: Angebot / Vorkasse / Abholung).
///
/// <see cref="AbholBonNr"/> verweist auf den Abschlussbon,
/// sobald der Auftrag abgerechnet ist.
/// Summen werden je Position kaufmännisch gerundet.
/// </summary>
public sealed record Auftrag
{
    public long Nr { get; init; }

    public string KundeNr { get; init; } = null!;

    public string? Name { get; init; }

    public DateTimeOffset AngelegtUtc { get; init; }

    public DateOnly? Termin { get; init; }

    public AuftragStatus Status { get; init; }

    /// <summary>
    /// Defaults to an empty list, so SummeCent is then 0 rather than failing.
    /// </summary>
    public IReadOnlyList<AuftragPosition> Positionen { get; init; } = Array.Empty<AuftragPosition>();

    /// <summary>
    /// Total deposit in cents. When the per-category split below is empty, only this amount is
    /// known.
    /// </summary>
    public long AnzahlungCent { get; init; }

    /// <summary>Anzahlung je Steuerkategorie. Leer =&gt; nur
    /// <see cref="AnzahlungCent"/>.</summary>
    public IReadOnlyDictionary<Steuerkategorie, long> AnzahlungJeKategorie { get; init; } = new Dictionary<Steuerkategorie, long>();

    /// <summary>Freitext-Notiz des Vorgangs (optional).</summary>
    public string? Notiz { get; init; }

    /// <summary>
    /// Set once the order is settled; while null the order has no closing receipt. Each value
    /// should point at exactly one receipt.
    /// </summary>
    public long? AbholBonNr { get; init; }

    /// <summary>Summe der Positionen mit <b>je Position</b> kaufmännisch gerundetem
    /// Betrag.</summary>
    public long SummeCent => Positionen.Sum(p =>
        (long)Math.Round(p.Menge * p.EinzelpreisCent, MidpointRounding.AwayFromZero));
}
