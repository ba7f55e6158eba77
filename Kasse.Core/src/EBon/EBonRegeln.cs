using Kasse.Core.Beleg;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.EBon;

/// <summary>Regeln des E-Bons: Zugangsschlüssel, Abrufadresse und die gesendeten Daten.</summary>
public static class EBonRegeln
{
    /// <summary>„EB-“ und 35 Zeichen, nur Buchstaben und Ziffern.</summary>
    public static bool SchluesselGueltig(string schluessel)
        => schluessel.Length == 38 && schluessel.StartsWith("EB-", StringComparison.Ordinal)
           && schluessel[3..].All(char.IsAsciiLetterOrDigit);

    /// <summary>Die Webadresse, unter der der Kunde den E-Bon abruft.</summary>
    public static string Adresse(string server, string? id) => server.Trim().TrimEnd('/') + "/ebon/" + id;

    /// <summary>Die Daten für den Server: der Bon Zeile für Zeile, ohne Kundenzeile.</summary>
    public static EBonDaten Erstellen(Vorgang v, BelegEinstellungen e, TimeZoneInfo zone)
    {
        // Die Kasse signiert mit dem TSE-Simulator: der Bon trägt den Testvermerk wie auf Papier.
        var zeilen = Belegdruck.Zeilen(v, e.Firma, zone, true, e)
            .Where(z => !z.Text.StartsWith("Kunde: ", StringComparison.Ordinal)).ToList();
        return new EBonDaten(1, Guid.NewGuid().ToString("N"), v.BonNr, v.AbgeschlossenUtc ?? v.EroeffnetUtc,
            v.SummeCent, e.Firma.Name, true, zeilen);
    }
}
