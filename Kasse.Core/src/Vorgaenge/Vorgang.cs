using System.Text.Json.Serialization;
using Kasse.Core.Fiskal;

namespace Kasse.Core.Vorgaenge;

/// <summary>Alle Daten eines Verkaufsvorgangs: Positionen, Zahlungen und TSE-Transaktionen im selben Datensatz.</summary>
public sealed class Vorgang
{
    /// <summary>Interne Vorgangs-Id.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Seriennummer der Kasse.</summary>
    public required string KasseSeriennummer { get; init; }

    /// <summary>Kennung des Bedieners.</summary>
    public string? BedienerId { get; init; }

    /// <summary>Trainingsvorgang.</summary>
    public bool Training { get; init; }

    /// <summary>Id des Ursprungsvorgangs (null sonst).</summary>
    public Guid? ReferenzVorgangId { get; init; }

    /// <summary>Lifecycle-Status.</summary>
    [JsonInclude]
    public VorgangStatus Status { get; internal set; }

    /// <summary>Belegart.</summary>
    [JsonInclude]
    public Belegtyp Belegtyp { get; internal set; }

    /// <summary>Bon-Nummer; null solange offen.</summary>
    [JsonInclude]
    public long? BonNr { get; internal set; }

    /// <summary>Start-Zeitpunkt in UTC.</summary>
    public DateTimeOffset EroeffnetUtc { get; init; }

    /// <summary>Abschluss-Zeitpunkt in UTC (null solange offen).</summary>
    [JsonInclude]
    public DateTimeOffset? AbgeschlossenUtc { get; internal set; }

    /// <summary>Positionen des Vorgangs.</summary>
    public List<Position> Positionen { get; init; } = [];

    /// <summary>Erfasste Zahlungen.</summary>
    public List<Zahlung> Zahlungen { get; init; } = [];

    /// <summary>Rückgeld in Cent.</summary>
    [JsonInclude]
    public long RueckgeldCent { get; internal set; }

    /// <summary>Start-Signatur der TSE.</summary>
    [JsonInclude]
    public TseTransaktion? TseStart { get; internal set; }

    /// <summary>Abschluss-Signatur der TSE.</summary>
    [JsonInclude]
    public TseTransaktion? TseAbschluss { get; internal set; }

    /// <summary>Kennzeichnung der Bons, die wegen TSE-Ausfall ohne Signatur ausgestellt wurden.</summary>
    [JsonInclude]
    public bool TseAusgefallen { get; internal set; }

    /// <summary>Eingelöster Bonus.</summary>
    [JsonInclude]
    public long BonusEingeloest { get; internal set; }

    /// <summary>Client-generierte ClientTxId für Idempotenz bei Wiederholungen.</summary>
    [JsonInclude]
    public Guid TseClientTxId { get; internal set; } = Guid.NewGuid();

    /// <summary>Begleittransaktionen in Reihenfolge.</summary>
    [JsonInclude]
    public List<TseTransaktion> TseNebentransaktionen { get; internal set; } = [];

    /// <summary>Letzter TSE-Fehlschlag oder null.</summary>
    [JsonInclude]
    public string? TseFehler { get; internal set; }

    /// <summary>Vorgang ist geparkt.</summary>
    [JsonInclude]
    public bool Geparkt { get; internal set; }

    /// <summary>Kundennummer.</summary>
    [JsonInclude]
    public string? KundeNr { get; internal set; }

    /// <summary>Tischnummer.</summary>
    [JsonInclude]
    public int? TischNr { get; internal set; }

    /// <summary>Anzahl Gäste.</summary>
    [JsonInclude]
    public int? Gaeste { get; internal set; }

    /// <summary>Bedienerkennung des Tischverantwortlichen.</summary>
    [JsonInclude]
    public string? TischKellner { get; internal set; }

    /// <summary>Summe der Positionen in Cent.</summary>
    public long SummeCent => Positionen.Sum(p => p.BruttoCent);

    /// <summary>Summe der Zahlungen in Cent.</summary>
    public long BezahltCent => Zahlungen.Sum(z => z.BetragCent);

    /// <summary>Offener Betrag in Cent.</summary>
    public long OffenCent => SummeCent - BezahltCent;
}
