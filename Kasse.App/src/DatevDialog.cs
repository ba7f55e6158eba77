/*
 * Exports the Z reports of a chosen date range as a DATEV booking batch CSV. `Zeigen` prefills a
 * form with the stored account assignment and the previous calendar month. It reads the entered
 * numbers back into a copy of the accounts record, and stores that copy only with the settings
 * right. It then filters the reports by their local end time and writes the CSV from `DatevExport`
 * in code page 1252. Finally it journals the export.
 */
using System.Text;
using Kasse.Core.Abschluss;
using Kasse.Core.Export;
using Kasse.Core.Stammdaten;
using Microsoft.Win32;

namespace Kasse.App;

/// <summary>DATEV-Export (14.4): die Z-Abschlüsse eines Zeitraums als EXTF-Buchungsstapel für den Steuerberater — Formular vorbelegt mit der einmal eingetragenen Kontenzuordnung.</summary>
public static class DatevDialog
{
    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Zeigen(Window besitzer)
    {
        var k = K.Stamm.DatevKonten();
        var heute = DateTime.Today;
        // First day of the previous month, e.g. on 15.03. this is 01.02., so the "bis" field gets
        // 28.02. (29.02. in a leap year).
        var anfang = new DateTime(heute.Year, heute.Month, 1).AddMonths(-1);   // Vormonat
        var w = Hilfen.Formular(besitzer, "DATEV-Export", [
            ("Z-Abschlüsse vom (TT.MM.JJJJ)", anfang.ToString("dd.MM.yyyy")), ("bis", anfang.AddMonths(1).AddDays(-1).ToString("dd.MM.yyyy")),
            ("Beraternummer", k.Beraternummer.ToString()), ("Mandantennummer", k.Mandantennummer.ToString()),
            ("Konto Kasse", k.Kasse.ToString()),             ("Konto Geldtransit (Karte)", k.Geldtransit.ToString()),
            ("Konto Bank", k.Bank.ToString()),               ("Erlöse 19 %", k.Erloese19.ToString()),
            ("Erlöse 7 %", k.Erloese7.ToString()),           ("Erlöse steuerfrei", k.ErloeseSteuerfrei.ToString()),
            ("Gutscheine", k.Gutscheine.ToString()),         ("Forderungen", k.Forderungen.ToString()),
            ("Anzahlungen", k.Anzahlungen.ToString()),       ("Kassendifferenz", k.Kassendifferenz.ToString()),
            ("Privat", k.Privat.ToString())]);
        // A null result means the form gave nothing back, so nothing is exported or saved.
        if (w == null) return;
        Hilfen.Versuchen(besitzer, () =>
        {
            // w[0] and w[1] are the dates, w[2] to w[14] the numbers in form order, so reordering
            // the form fields shifts these indices.
            k = k with
            {
                Beraternummer = Hilfen.ZahlLesen(w[2], "Beraternummer"), Mandantennummer = Hilfen.ZahlLesen(w[3], "Mandantennummer"),
                Kasse = Hilfen.ZahlLesen(w[4], "Kasse"), Geldtransit = Hilfen.ZahlLesen(w[5], "Geldtransit"),
                Bank = Hilfen.ZahlLesen(w[6], "Bank"), Erloese19 = Hilfen.ZahlLesen(w[7], "Erlöse 19"),
                Erloese7 = Hilfen.ZahlLesen(w[8], "Erlöse 7"), ErloeseSteuerfrei = Hilfen.ZahlLesen(w[9], "Erlöse steuerfrei"),
                Gutscheine = Hilfen.ZahlLesen(w[10], "Gutscheine"), Forderungen = Hilfen.ZahlLesen(w[11], "Forderungen"),
                Anzahlungen = Hilfen.ZahlLesen(w[12], "Anzahlungen"), Kassendifferenz = Hilfen.ZahlLesen(w[13], "Differenz"),
                Privat = Hilfen.ZahlLesen(w[14], "Privat")
            };
            // Without the settings right the entered accounts still go into this export, but are not
            // kept for next time.
            if (K.Darf(Recht.Einstellungen)) K.Stamm.DatevKontenSpeichern(k, K.Angemeldet);
            // Moving `bis` one day on makes the range half-open, so reports closed at any time on
            // the last day still count, e.g. bis 28.02. gives t < 01.03. 00:00.
            var von = Lesen(w[0]); var bis = Lesen(w[1]).AddDays(1);
            // The end time is compared in the register's time zone, so a report closed at 23:30
            // local on the last day is kept even when its UTC date is the next day.
            var zs = K.Abschluss.Abschluesse().Where(z => { var t = TimeZoneInfo.ConvertTime(z.BisUtc, K.Zeitzone).DateTime; return t >= von && t < bis; }).ToList();
            if (zs.Count == 0) throw new InvalidOperationException("In diesem Zeitraum gibt es keine Z-Abschlüsse.");
            var csv = DatevExportCsv(zs, k);
            // Subtracting the day again puts the inclusive last day in the file name.
            var d = new SaveFileDialog { FileName = $"EXTF_Buchungsstapel_{von:yyyyMMdd}-{bis.AddDays(-1):yyyyMMdd}.csv", Filter = "DATEV (*.csv)|*.csv" };
            // Cancelling here writes and journals nothing, but the accounts may already be stored.
            if (d.ShowDialog(besitzer) != true) return;
            // The registration must come before GetEncoding(1252), because .NET only ships the
            // Unicode and ASCII encodings by default.
            System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.WriteAllText(d.FileName, csv, System.Text.Encoding.GetEncoding(1252));
            // The journal keeps the raw date strings as entered, not the parsed dates.
            K.Journal.Schreiben("DatevExport", new { Von = w[0], Bis = w[1], Abschluesse = zs.Count }, K.Angemeldet?.Anzeige);
            MessageBox.Show(besitzer, $"{zs.Count} Tagesabschlüsse exportiert.\nBitte die Kontenzuordnung einmal mit dem Steuerberater abstimmen.", "DATEV");
        });
    }

    private static string DatevExportCsv(IReadOnlyList<Kassenbericht> zs, DatevKonten k) =>
        DatevExport.Csv(DatevExport.Buchungen(zs, k, K.Zeitzone), k, DateTimeOffset.Now);

    /// <summary>
    /// Only the exact form is accepted, e.g. "01.02.2024" parses but "1.2.2024" throws.
    /// </summary>
    internal static DateTime Lesen(string s) => DateTime.TryParseExact(s, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out var d) ? d
        : throw new ArgumentException("Datum bitte als TT.MM.JJJJ.");
}
