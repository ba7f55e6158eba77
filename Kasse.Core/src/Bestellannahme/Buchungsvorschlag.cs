using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Bestellannahme;

/// <summary>Eine Zeile eines Buchungsvorschlags.</summary>
public sealed record BuchungsZeile(string Text, decimal Menge, long BruttoCent,
    Steuerkategorie Steuer, GvTyp GvTyp = GvTyp.Umsatz);

/// <summary>
/// A null Zahlart means the payment method is unknown, which blocks automatic booking.
/// </summary>
public sealed record BuchungsZahlung(Zahlart? Zahlart, string Bezeichnung);

/// <summary>Ein Buchungsvorschlag: Zeilen, Zahlung und die Probleme, die einer
/// automatischen Buchung entgegenstehen.</summary>
public sealed record BuchungsPlan(
    IReadOnlyList<BuchungsZeile> Zeilen,
    BuchungsZahlung Zahlung,
    IReadOnlyList<string> Probleme)
{
    /// <summary>Automatik greift NUR bei fehlerfreiem Vorschlag mit mindestens einer Zeile
    /// und einer Zahlung bekannter Zahlart.</summary>
    public bool Automatisch => Probleme.Count == 0 && Zeilen.Count >= 1
        && Zahlung.Zahlart is not null;

    /// <summary>
    /// Sum in whole cents, so no rounding occurs; an empty plan sums to 0.
    /// </summary>
    public long SummeCent => Zeilen.Sum(z => z.BruttoCent);
}
