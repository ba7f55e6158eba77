/*
 * Lists the stored daily closures, highest Z number first. Each row wraps one Kassenbericht and
 * formats its figures for the table columns. The button and a double-click both go through
 * Ansehen, which prints the selected closure again with a reprint title. The checkbox narrows the
 * list to closures whose cash difference is not zero.
 */
using System.Windows;

namespace Kasse.App;

/// <summary>Blättert durch alle Kassenabschlüsse (Z-Berichte) mit Datum, Anzahl Belege, Umsatz, Bar, Differenz.</summary>
public sealed class ZAbschluesseFenster : ListenFenster
{
    public ZAbschluesseFenster() : base("Kassenabschlüsse (Z-Berichte)", "nur Abschlüsse mit Kassendifferenz zeigen")
    {
        Spalte("Z-Nr.", "Nr", 80); Spalte("Abschluss am", "Datum", 220); Spalte("Belege", "Bons", 80);
        Spalte("Umsatz €", "Umsatz", 130); Spalte("Bargeld gezählt €", "Bar", 160); Spalte("Differenz €", "Differenz", 120);
        Knopf("Ansehen und drucken", Ansehen);
        SchliessenKnopf();
        // A double-click anywhere on the table calls Ansehen, including one with no row selected,
        // and then only the hint appears.
        Tabelle.MouseDoubleClick += (_, _) => Ansehen();
    }

    /// <summary>Doppelklick oder Schaltfläche: den gewählten Abschluss als Bericht zeigen und drucken.</summary>
    private void Ansehen()
    {
        if (Tabelle.SelectedItem is not Zeile z) { MessageBox.Show(this, "Bitte zuerst einen Abschluss in der Liste antippen.", "Kassenabschlüsse", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        Hilfen.Versuchen(this, () =>
        {
            string text = Kasse.Core.Abschluss.Berichte.Text(z.Z, Kasse.Core.Abschluss.Berichtstexte.ZNachdruckTitel(z.Z, K.Zeitzone, DateTime.Now));
            BerichtDruck.Zeigen(this, "Z-Abschluss " + z.Nr, text);
        });
    }

    protected override void Laden()
    {
        // With Comparer<long?>.Default semantics, closures without a Z number sort after all
        // numbered ones in this descending order.
        var liste = K.Abschluss.Abschluesse().OrderByDescending(z => z.ZNr).Select(z => new Zeile(z)).ToList();
        // AlleZeigen is the checkbox labelled for closures with a difference; when it is ticked,
        // only rows with a nonzero DifferenzCent remain.
        Tabelle.ItemsSource = AlleZeigen.IsChecked == true ? liste.Where(z => z.DifferenzCent != 0).ToList() : liste;
        // The count covers all stored closures, not just the rows left after filtering.
        Title = $"Kassenabschlüsse (Z-Berichte) – {liste.Count} gespeichert";
    }

    public sealed record Zeile(Kasse.Core.Abschluss.Kassenbericht Z)
    {
        public string Nr => Z.ZNr?.ToString() ?? "";
        /// <summary>Datum und Uhrzeit des Abschlusses für die Anzeige in Ortszeit.</summary>
        public string Datum => TimeZoneInfo.ConvertTime(Z.BisUtc, KassenKontext.Aktuell.Zeitzone).ToString("ddd dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        public string Bons => Z.AnzahlBelege.ToString();
        public string Umsatz => Hilfen.Euro(Z.UmsatzBruttoCent);
        public string Bar => Hilfen.Euro(Z.BarSollCent);
        /// <summary>
        /// A closure without a DifferenzSollIst entry counts as 0, so it drops out of the
        /// difference filter and its column stays blank; negative differences are kept as they are.
        /// </summary>
        public long DifferenzCent => Z.JeGvTyp.TryGetValue(Kasse.Core.Vorgaenge.GvTyp.DifferenzSollIst, out long d) ? d : 0;
        public string Differenz => DifferenzCent != 0 ? Hilfen.Euro(DifferenzCent) : "";
    }
}
