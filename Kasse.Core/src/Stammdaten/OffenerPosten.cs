namespace Kasse.Core.Stammdaten;

/// <summary>Buchung eines offenen Postens (Käufe anschreiben). Kunde per Kundennummer;
/// <see cref="BetragCent"/>, <see cref="BezahltCent"/> in ganzen Cent.</summary>
public sealed record OffenerPosten
{
    /// <summary>Rechnungsnummer; gleich in allen Zeilen derselben Rechnung.</summary>
    public string RechnungsNr { get; init; } = "";
    /// <summary>
    /// Customer number of the buyer; this record holds only the number, not the customer data
    /// itself.
    /// </summary>
    public string KundeNr { get; init; } = "";
    /// <summary>Kassenbon-Nummer des Kaufs.</summary>
    public long BonNr { get; init; }
    /// <summary>Join-Schlüssel zum Kassenbon; mehrere Zeilen können dieselbe Rechnung darstellen
    /// (gleiche <see cref="RechnungsNr"/>).</summary>
    public Guid VorgangId { get; init; }
    /// <summary>
    /// Booking time in UTC, while the due date is a plain calendar day without a time zone.
    /// </summary>
    public DateTimeOffset DatumUtc { get; init; }
    /// <summary>Fälligkeit.</summary>
    public DateOnly Faellig { get; init; }
    /// <summary>Forderung in Cent.</summary>
    public long BetragCent { get; init; }
    /// <summary>Bereits eingezahlt; <c>OffenCent = BetragCent − BezahltCent</c>.</summary>
    public long BezahltCent { get; init; }
    /// <summary>0 — noch nicht gemahnt; sonst zuletzt erreichte Mahnstufe.</summary>
    public int Mahnstufe { get; init; }
    /// <summary>Datum der letzten Mahnung.</summary>
    public DateOnly? LetzteMahnung { get; init; }
    /// <summary>Buchungen auf den Posten.</summary>
    public IReadOnlyList<GutscheinBewegung> Zahlungen { get; init; } = Array.Empty<GutscheinBewegung>();

    /// <summary>Offener Betrag in Cent.</summary>
    public long OffenCent => BetragCent - BezahltCent;
    /// <summary>Erledigt, wenn nichts mehr offen ist.</summary>
    public bool Erledigt => OffenCent <= 0;
}
