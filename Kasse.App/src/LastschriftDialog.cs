/*
 * Asks for a receipt date range and a collection date, with defaults of the last seven days up to
 * today and collection three days out. It collects the finished transactions in that range and
 * turns them into SEPA direct-debit items through SepaLastschrift. The resulting XML is saved to a
 * file the user chooses, and the count, total and file name are journaled.
 */
using System.Text;
using System.Windows;
using Kasse.Core.Export;

namespace Kasse.App;

/// <summary>SEPA-Lastschriftdatei aus den Bons eines Zeitraums erzeugen.</summary>
public static class LastschriftDialog
{
    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Zeigen(Window besitzer)
    {
        var heute = DateTime.Today;
        var w = Hilfen.Formular(besitzer, "SEPA-Lastschriftdatei",
            ("Bons vom (TT.MM.JJJJ)", heute.AddDays(-7).ToString("dd.MM.yyyy")),
            ("bis (TT.MM.JJJJ)", heute.ToString("dd.MM.yyyy")),
            ("Einzug am (frühestens in 2 Bankarbeitstagen)", heute.AddDays(3).ToString("dd.MM.yyyy")));
        if (w is null) return;
        Hilfen.Versuchen(besitzer, () =>
        {
            var von = Datum(w[0]);
            var bis = Datum(w[1]);
            // The end is exclusive, one day after bis. Von 01.03. and bis 07.03. cover local time
            // from 01.03. 00:00 up to 08.03. 00:00.
            var ende = bis.AddDays(1);
            // Tagesgrenzen in der Zeitzone der Kasse, nicht in UTC
            var a = new DateTimeOffset(von, K.Zeitzone.GetUtcOffset(von)).ToUniversalTime();
            // Each boundary uses its own UTC offset, so a daylight-saving change inside the range
            // still converts both ends correctly.
            var e = new DateTimeOffset(ende, K.Zeitzone.GetUtcOffset(ende)).ToUniversalTime();

            var bons = Kasse.Core.Abschluss.Auswertungen.Bons(K.Vorgaenge.BeendeteZwischen(a, e), a, e);
            var posten = SepaLastschrift.Sammeln(bons, K.Stamm.Kunde);
            // With no items, the exception stops everything before the save dialog, and nothing is
            // written.
            if (posten.Count == 0)
                throw new InvalidOperationException("Im Zeitraum gibt es keine Lastschriften.");

            var xml = SepaLastschrift.Xml(posten, K.Stamm.BelegEinstellungen(), DateOnly.FromDateTime(Datum(w[2])), DateTimeOffset.Now);
            var datei = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"Lastschriften_{DateTime.Today:yyyy-MM-dd}.xml",
                Filter = "SEPA-Datei (*.xml)|*.xml",
            };
            // Cancelling the save dialog writes nothing and leaves no journal entry.
            if (datei.ShowDialog(besitzer) != true) return;

            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(datei.FileName, xml, new UTF8Encoding(false));
            K.Journal.Schreiben("SepaDateiErzeugt", new
            {
                posten.Count, SummeCent = posten.Sum(p => p.BetragCent),
                Datei = Path.GetFileName(datei.FileName),
            }, K.Angemeldet?.Anzeige);
            MessageBox.Show(besitzer,
                $"{posten.Count} Lastschriften über {Hilfen.Euro(posten.Sum(p => p.BetragCent))} € gespeichert.\n" +
                "Die Datei im Online-Banking hochladen.", "SEPA");
        });
    }

    /// <summary>
    /// Requires exactly dd.MM.yyyy, and the null provider means the current culture's formatting
    /// rules apply. Anything else throws an ArgumentException whose message is meant for the user.
    /// </summary>
    internal static DateTime Datum(string s)
        => DateTime.TryParseExact(s, "dd.MM.yyyy", null,
               System.Globalization.DateTimeStyles.None, out var dt)
            ? dt
            : throw new ArgumentException("Datum bitte als TT.MM.JJJJ.");
}
