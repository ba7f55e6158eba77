using Kasse.Core.Geld;
using Kasse.Core.Stammdaten;

namespace Kasse.Core.Beleg;

/// <summary>Was auf einem Regal-Etikett steht; Preise schon als Text.</summary>
public sealed record EtikettDaten(string ArtikelNr, string Bezeichnung, string? Zusatz, string Preis, string? Grundpreis, string? Ean);

/// <summary>Etikettendaten aus dem Artikelstamm.</summary>
public static class Etiketten
{
    /// <summary>
    /// Bezeichnung 2 als Zusatz; der Grundpreis je 1 kg/l bzw. je Einheit, wenn der Artikel
    /// <see cref="ArtikelStamm.Basismenge"/> davon enthält; die erste gültige EAN-13 seiner Codes.
    /// </summary>
    public static EtikettDaten Daten(ArtikelStamm a)
    {
        string? grundpreis = null;
        if (a.Basismenge is > 0 and var menge && a.EinheitBasismenge?.Trim() is { Length: > 0 } einheit)
        {
            // Gram and millilitre contents are priced per kilogram and litre.
            (menge, einheit) = einheit switch { "g" => (menge / 1000, "kg"), "ml" => (menge / 1000, "l"), _ => (menge, einheit) };
            grundpreis = $"1 {einheit} = {Betrag.Runden(a.VkBruttoCent / menge).AlsAnzeige()} €";
        }
        return new EtikettDaten(a.Nummer, a.Bezeichnung,
            string.IsNullOrWhiteSpace(a.Bezeichnung2) ? null : a.Bezeichnung2,
            a.VkBruttoCent.AlsAnzeige() + " €", grundpreis,
            a.AlleCodes().FirstOrDefault(Ean13.Gueltig));
    }
}
