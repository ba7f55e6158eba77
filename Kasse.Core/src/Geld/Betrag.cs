using System.Globalization;

namespace Kasse.Core.Geld;

/// <summary>
/// Beträge als ganze Zahl in der kleinsten Einheit (Cent).
/// </summary>
public static class Betrag
{
  /// <summary>Kaufmännische Rundung auf ganze Cent: ein genau halber Cent rundet vom Nullpunkt weg auf.</summary>
  public static long Runden(decimal wertInCent)
    => (long)Math.Round(wertInCent, 0, MidpointRounding.AwayFromZero);

  /// <summary>Betrag mit Dezimalpunkt und zwei Stellen, keine Tausendertrenner.</summary>
  public static string AlsDezimalPunkt(this long cent)
    => (cent / 100m).ToString("0.00", CultureInfo.InvariantCulture);

  /// <summary>Geldbeträge mit zwei Stellen für den Bildschirm: Komma, Tausendertrenner.</summary>
  public static string AlsAnzeige(this long cent)
    => (cent / 100m).ToString("#,##0.00", CultureInfo.GetCultureInfo("de-DE"));

  /// <summary>Positionssumme: Menge mal Einzelpreis in Cent, auf ganze Cent gerundet. Die Menge darf
  /// gebrochen sein.</summary>
  public static long Positionsbetrag(decimal menge, long einzelpreisCent)
    => Runden(menge * einzelpreisCent);
}
