/*
 * Holds a discount coupon as an immutable record. Pruefen checks its fields in a fixed order and
 * throws an ArgumentException with a German message at the first rule broken, so later rules are
 * only reached when earlier ones hold.
 */
namespace Kasse.Core.Stammdaten;

/// <summary>Ein Rabattcoupon: entweder Prozent ODER Eurobetrag ist gesetzt.</summary>
public sealed record Rabattcoupon
{
    public string Code { get; init; } = "";
    public string Bezeichnung { get; init; } = "";
    /// <summary>Prozent-Rabatt (z. B. 10 für 10 %); null = kein %-Rabatt.</summary>
    public decimal? Prozent { get; init; }
    /// <summary>Euro-Rabatt in Cent; null = kein Eurorabatt.</summary>
    public long? BetragCent { get; init; }
    public long MindestumsatzCent { get; init; }
    public DateOnly? GueltigBis { get; init; }
    public bool Aktiv { get; init; } = true;

    public void Pruefen()
    {
        if (string.IsNullOrWhiteSpace(Code))
            throw new ArgumentException("Bitte einen Coupon-Code angeben.");
        if (string.IsNullOrWhiteSpace(Bezeichnung))
            throw new ArgumentException("Bitte eine Bezeichnung angeben.");
        // Rejects both the case where both values are set and the case where neither is, so
        // exactly one discount kind remains.
        if (Prozent.HasValue == BetragCent.HasValue)
            throw new ArgumentException("Bitte entweder Prozent oder Euro angeben.");
        // A null Prozent skips this pattern, so only a set value is tested; for example 100
        // passes, while 0 and 100.5 throw.
        if (Prozent is (<= 0 or > 100))
            throw new ArgumentException("Prozent: 0 bis 100.");
        // Likewise, a null BetragCent passes; a set value of 0 or below throws.
        if (BetragCent is <= 0)
            throw new ArgumentException("Der Eurobetrag muss größer 0 sein.");
        if (MindestumsatzCent < 0)
            throw new ArgumentException("Mindestumsatz darf nicht negativ sein.");
    }
}
