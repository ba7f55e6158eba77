using Kasse.Core.Geld;

namespace Kasse.Core.Steuer;

/// <summary>Umsatzsteuer aus Bruttobeträgen.</summary>
public static class Steuerberechnung
{
    /// <summary>Die im Bruttobetrag enthaltene Steuer, kaufmännisch gerundet (1190 bei 1900 → 190).</summary>
    public static long SteuerAusBrutto(long bruttoCent, int satzBasispunkte)
        => Betrag.Runden(bruttoCent * (decimal)satzBasispunkte / (10000 + satzBasispunkte));
}
