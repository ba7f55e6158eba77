/*
 * Shows the stock list as a filterable table of rows, each wrapping one entry from the stock
 * valuation, and offers actions for goods receipt, repeated stock counts, movement reports,
 * printed lists and CSV export. Each action that changes stock calls Laden afterwards, so the
 * table and the window title reflect the new state. All data comes from and goes to K.Stamm; input
 * errors are reported through Hilfen.Versuchen.
 */
using System.IO;
using System.Text;
using System.Windows.Controls;
using Kasse.Core.Stammdaten;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace Kasse.App;

/// <summary>Lager: Bestände mit Mindestbestand, Warenwert (zum EK netto), Inventur, Bewegungen.</summary>
public sealed class LagerFenster : ListenFenster
{
    /// <summary>
    /// Row for the table; each property is bound by name to a column set up in the constructor.
    /// </summary>
    public sealed record Zeile(Lagerwert W, string Gruppe)
    {
        public string Nummer => W.ArtikelNr;
        public string Bezeichnung => W.Bezeichnung;
        /// <summary>
        /// Up to three decimals with trailing zeros dropped, so a whole number shows without
        /// decimals.
        /// </summary>
        public string Bestand => W.Bestand.ToString("0.###");
        /// <summary>
        /// A minimum stock of 0 means no minimum and shows as an empty cell.
        /// </summary>
        public string Mindest => W.Mindestbestand == 0 ? "" : W.Mindestbestand.ToString("0.###");
        public string Ek => Hilfen.Euro(W.EkCent);
        public string Wert => Hilfen.Euro(W.WertCent);
        /// <summary>
        /// The negative check comes first: stock -1 with minimum 5 shows "negativ", while stock 3
        /// with minimum 5 shows "nachbestellen".
        /// </summary>
        public string Hinweis => W.Bestand < 0 ? "negativ"
                               : W.Mindestbestand > 0 && W.Bestand < W.Mindestbestand ? "nachbestellen" : "";
    }

    public LagerFenster() : base("Lager", "nur Artikel unter Mindestbestand zeigen")
    {
        Spalte("Artikel", "Nummer", 110);
        Spalte("Bezeichnung", "Bezeichnung", 280);
        Spalte("Warengruppe", "Gruppe", 150);
        Spalte("Bestand", "Bestand", 80);
        Spalte("Mindest", "Mindest", 80);
        Spalte("EK €", "Ek", 80);
        Spalte("Wert €", "Wert", 100);
        Spalte("", "Hinweis", 110);
        Knopf("Wareneingang", Wareneingang);
        Knopf("Inventur", Inventur);
        Knopf("Bewegungen", () =>
        {
            // With no row selected nr is null, and the title then carries no article number.
            var nr = (Tabelle.SelectedItem as Zeile)?.Nummer;
            var bw = K.Stamm.Lagerbewegungen(nr);
            var titel = nr is null ? "Lagerbewegungen" : "Lagerbewegungen " + nr;
            // Movement times are stored in UTC and shown converted into K.Zeitzone.
            BerichtDruck.Zeigen(this, titel, bw.Count == 0 ? "Keine Bewegungen." :
                titel.ToUpper() + "\nErstellt " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\n" +
                string.Join("\n", bw.Select(b =>
                    $"{TimeZoneInfo.ConvertTime(b.Utc, K.Zeitzone):dd.MM.yy HH:mm} {b.ArtikelNr} {b.Art}\n   {b.Menge:0.###} → Bestand {b.BestandDanach:0.###}  {b.Beleg}")), null);
        });
        Knopf("Zählliste drucken", () => LagerListen.Zaehlliste(this));
        Knopf("Lagerbewertung drucken", () => LagerListen.Lagerbewertung(this));
        Knopf("Liste speichern (CSV)", CsvSpeichern);
        SchliessenKnopf();
    }

    private void Wareneingang()
    {
        // The selected article's number prefills the first field.
        var nr = (Tabelle.SelectedItem as Zeile)?.Nummer ?? "";
        var w = Hilfen.Formular(this, "Wareneingang", new[]
        {
            ("Artikelnummer oder EAN", nr), ("Menge", ""), ("EK netto € (leer = unverändert)", ""),
            ("Lieferschein", ""),
        });
        if (w is null) return;
        Hilfen.Versuchen(this, () =>
        {
            // The input is first looked up as a code and only then as an article number.
            var a = K.Stamm.NachCode(w[0]) ?? K.Stamm.Artikel(w[0])
                    ?? throw new ArgumentException($"Artikel {w[0]} gibt es nicht.");
            // An empty EK field passes null and an empty delivery note also passes null; the
            // reload runs only if booking did not throw.
            K.Stamm.Wareneingang(a.Nummer, Hilfen.MengeLesen(w[1], "Menge"),
                w[2].Length == 0 ? null : Hilfen.CentLesen(w[2], "EK"),
                w[3].Length == 0 ? null : w[3], K.Angemeldet);
            Laden();
        });
    }

    private void Inventur()
    {
        var nr = (Tabelle.SelectedItem as Zeile)?.Nummer ?? "";
        // Repeats the count dialog until it is cancelled, so many articles can be counted in a
        // row.
        while (true)
        {
            var w = Hilfen.Formular(this, "Inventur (Weiter mit OK, Ende mit Abbrechen)", new[]
            {
                ("Artikelnummer oder EAN", nr), ("Gezählter Bestand", ""),
            });
            if (w is null) return;
            var gut = Hilfen.Versuchen(this, () =>
            {
                var a = K.Stamm.NachCode(w[0]) ?? K.Stamm.Artikel(w[0])
                        ?? throw new ArgumentException($"Artikel {w[0]} gibt es nicht.");
                K.Stamm.Inventur(a.Nummer, Hilfen.MengeLesen(w[1], "Bestand"), K.Angemeldet);
            });
            nr = "";   // danach immer die Suche nach dem nächsten Artikel
            // The table is reloaded only when the count was booked; a failed entry keeps the
            // dialog loop going.
            if (gut) Laden();
        }
    }

    private void CsvSpeichern()
    {
        Hilfen.Versuchen(this, () =>
        {
            var sd = new SaveFileDialog { FileName = $"Lager_{DateTime.Today:yyyy-MM-dd}.csv", Filter = "CSV (*.csv)|*.csv" };
            if (sd.ShowDialog(this) != true) return;
            var sb = new StringBuilder("Artikel;Bezeichnung;Warengruppe;Bestand;Mindestbestand;EK;Wert\r\n");
            // Exports the rows currently shown, so an active filter also limits the file.
            foreach (Zeile z in (System.Collections.IEnumerable)Tabelle.ItemsSource)
                sb.Append($"{z.Nummer};\"{z.Bezeichnung.Replace("\"", "\"\"")}\";{z.Gruppe};{z.Bestand};{z.Mindest};{z.Ek};{z.Wert}\r\n");
            // The encoding writes a UTF-8 byte order mark.
            File.WriteAllText(sd.FileName, sb.ToString(), new UTF8Encoding(true));
        });
    }

    protected override void Laden()
    {
        var alle = K.Stamm.Lagerbewertung();
        var gruppen = K.Stamm.Warengruppen().ToDictionary(g => g.Nr, g => g.Bezeichnung);
        // Unchecked shows every article; checked keeps only those with stock below minimum, which
        // also includes negative stock when no minimum is set.
        Tabelle.ItemsSource = alle
            .Where(w => AlleZeigen.IsChecked != true || w.Bestand < w.Mindestbestand)
            .Select(w => new Zeile(w, gruppen.GetValueOrDefault(w.WarengruppeNr, "")))
            .ToList();
        // The title counts and totals all articles, not just the filtered rows.
        Title = "Lager – " + alle.Count + " Artikel, Lagerwert " + Hilfen.Euro(alle.Sum(w => w.WertCent))
              + " € (EK netto)";
    }
}
