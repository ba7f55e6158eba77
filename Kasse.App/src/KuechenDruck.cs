using System.Windows;
using Kasse.Core.Beleg;
using Kasse.Core.Gastro;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Küchenbons für die Küchen-Drucker. Die Zeilen einer Bestellung gehen an
/// den jeweils zuständigen Drucker, je Drucker ein eigener Bon.
/// Ist kein Drucker eingerichtet, wird der Bon am Bildschirm angezeigt.
/// </summary>
internal static class KuechenDruck
{
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Bons der frei gewordenen Zeilen drucken, je Drucker ein Bon.</summary>
    public static void Drucken(Window besitzer, IReadOnlyList<Position> zeilen,
        int tischNr, string? kellner)
    {
        // An empty order prints nothing and uses up no bon number.
        if (zeilen.Count == 0)
        {
            return;
        }
        var einst = K.Stamm.GastroEinstellungen();
        // Time on the bon is in the register's time zone, not the PC's.
        var jetzt = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, K.Zeitzone);
        IReadOnlyList<KuechenbonAusdruck> bons = Kuechenbon.Erstellen(
            zeilen, einst, K.Stamm, tischNr, KurzName(kellner), jetzt,
            NaechsteNummer());
        var textbons = new List<string>();
        foreach (var bon in bons)
        {
            var drucker = einst.DruckerNr(bon.DruckerNr);
            // A bon without a Windows printer is collected for on-screen display instead.
            if (string.IsNullOrWhiteSpace(bon.DruckerName))
            {
                textbons.Add(string.Join("\n", bon.Zeilen.Select(z => z.Text)));
                continue;
            }
            try
            {
                // Runs Kopien + 1 times; e.g. Kopien = 0 prints once, 2 prints three times.
                for (var k = 0; k <= drucker.Kopien; k++)
                {
                    RawDrucker.Zeilen(bon.DruckerName, bon.Zeilen, false, false, null, "Kassenbon");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Only these two exception types are caught here; others propagate to the caller.
                Hilfen.Fehler(besitzer, new InvalidOperationException(
                    $"Küchenbon für „{drucker.Name}“ konnte nicht gedruckt werden: {ex.Message}\n"
                    + "Bitte der Küche mündlich Bescheid geben."));
                // A bon that failed to print is also shown on screen so the order is not lost.
                textbons.Add(string.Join("\n", bon.Zeilen.Select(z => z.Text)));
            }
        }
        if (textbons.Count > 0)
        {
            // All unprinted bons appear in one window, separated by a blank line.
            Hilfen.TextZeigen(besitzer, "Küchenbon (kein Drucker eingerichtet)",
                string.Join("\n\n", textbons));
        }
    }

    /// <summary>
    /// Freie Nachricht an einen Küchen-Drucker, etwa wenn ein Gast seine
    /// Bestellung ändern will und der Bon schon raus ist.
    /// </summary>
    public static void Nachricht(Window besitzer, int druckerNr, string text,
        int? tischNr, string? kellner)
    {
        var einst = K.Stamm.GastroEinstellungen();
        // An unknown printer number throws instead of silently dropping the message.
        var drucker = einst.DruckerNr(druckerNr)
                      ?? throw new ArgumentException("Diesen Drucker gibt es nicht.");
        var zeilen = Kuechenbon.Nachricht(drucker, text, tischNr,
            KurzName(kellner),
            TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, K.Zeitzone));
        if (string.IsNullOrWhiteSpace(drucker.DruckerName))
        {
            Hilfen.BelegZeigen(besitzer, "Nachricht (kein Drucker eingerichtet)", zeilen);
            return;
        }
        RawDrucker.Zeilen(drucker.DruckerName, zeilen, false, false, null, "Kassenbon");
    }

    /// <summary>
    /// Prüfdruck, damit der richtige Drucker gefunden wird, ohne dass erst eine
    /// Bestellung dafür gemacht werden muss.
    /// </summary>
    public static void Testdruck(Window besitzer, Kuechendrucker d)
    {
        if (string.IsNullOrWhiteSpace(d.DruckerName))
        {
            throw new ArgumentException("Bitte zuerst einen Windows-Drucker wählen.");
        }
        // The umlauts and ß show whether the printer renders the character set.
        var zeilen = Kuechenbon.Nachricht(d, "Testdruck Dalvorio\nÄÖÜ äöü ß",
            1, "Test", TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, K.Zeitzone));
        RawDrucker.Zeilen(d.DruckerName, zeilen, false, false, null, "Kassenbon");
    }

    /// <summary>
    /// Der Teil der Anzeige nach „ - “, also der Name ohne vorangestellte Nummer.
    /// </summary>
    private static string? KurzName(string? anzeige)
    {
        // Without " - " the text is returned unchanged, e.g. "Anna" stays "Anna", while "12 -
        // Anna" becomes "Anna".
        if (anzeige == null || !anzeige.Contains(" - "))
        {
            return anzeige;
        }
        return anzeige[(anzeige.IndexOf(" - ", StringComparison.Ordinal) + 3)..];
    }

    /// <summary>
    /// Küchenbons bekommen eine eigene fortlaufende Nummer, die als Textdatei
    /// im Datenordner liegt. Lässt sie sich nicht lesen oder schreiben, ist
    /// die Nummer 0.
    /// </summary>
    private static long NaechsteNummer()
    {
        var datei = Path.Combine(KassenKontext.Datenordner, "kuechenbon-nr.txt");
        try
        {
            // A missing file, or one that holds no number, restarts the count at 1.
            var nr = File.Exists(datei)
                     && long.TryParse(File.ReadAllText(datei).Trim(), out var vorige)
                ? vorige + 1 : 1;
            File.WriteAllText(datei, nr.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return nr;
        }
        catch (IOException)
        {
            // 0 marks a bon whose number could not be kept; printing still goes ahead.
            return 0;
        }
        catch (UnauthorizedAccessException) // Ordner schreibgeschützt
        {
            return 0;
        }
    }
}
