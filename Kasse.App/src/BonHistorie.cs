/*
 * Lists the transactions returned by Vorgaenge.Abgeschlossene with a limit of 500 in a read-only,
 * single-selection grid and lets the user preview or reprint the selected one. Each transaction is
 * wrapped in a Zeile record. Its computed properties supply the column texts by binding name, and
 * it keeps the transaction for preview and reprint. Both actions read the selection through
 * Aktuell and do nothing when no row is selected. The first row is preselected when the list is
 * not empty.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Bon-Historie: vergangene Bons sehen und nachdrucken (Liste mit Vorschau und Nachdruck).</summary>
internal static class BonHistorie
{
    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Zeigen(Window besitzer)
    {
        // The rows are built once when the window opens; bookings made while it is open do not
        // appear.
        var vorgaenge = K.Vorgaenge.Abgeschlossene(500);
        var zeilen = vorgaenge.Select(v => new Zeile(v, K.Zeitzone)).ToList();

        var liste = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            FontSize = 16,
            RowHeight = 32,
            SelectionMode = DataGridSelectionMode.Single,
            ItemsSource = zeilen,
            Height = 480
        };
        // nameof keeps the bindings in step with the Zeile property names. The string? cast on the
        // first entry sets the element type of the tuple array.
        foreach (var (titel, feld, breite) in new[]
        {
            ("Bon", (string?)nameof(Zeile.BonNr), 80.0),
            ("Zeit", nameof(Zeile.Zeit), 160.0),
            ("Art", nameof(Zeile.Art), 130.0),
            ("Summe", nameof(Zeile.Summe), 110.0),
            ("Zahlart", nameof(Zeile.Zahlart), 180.0),
            ("Bediener", nameof(Zeile.Bediener), 160.0)
        })
        {
            liste.Columns.Add(new DataGridTextColumn
            {
                Header = titel,
                Binding = new System.Windows.Data.Binding(feld),
                Width = breite
            });
        }

        var inhalt = new StackPanel { Margin = new Thickness(12) };
        var fenster = Dialog.Fenster(besitzer, "Bon-Historie (letzte 500 Bons)", inhalt, 900);
        inhalt.Children.Add(liste);

        // This returns null when nothing is selected, which both actions treat as "do nothing".
        Vorgang? Aktuell() => (liste.SelectedItem as Zeile)?.V;

        void Vorschau()
        {
            var vorgang = Aktuell();
            if (vorgang == null) return;
            // The receipt settings are read fresh on every preview, so changed company data or
            // layout shows up immediately.
            var einstellungen = K.Stamm.BelegEinstellungen();
            // Rendered with simulatorTse: true, so the preview is built the same way as the reprinted
            // copy.
            var zeilenAus = Belegdruck.Zeilen(vorgang, einstellungen.Firma, K.Zeitzone, simulatorTse: true, e: einstellungen);
            Hilfen.BelegZeigen(fenster, $"Bon {vorgang.BonNr}", zeilenAus);
        }

        void Nachdruck()
        {
            var vorgang = Aktuell();
            if (vorgang == null) return;
            // Only the reprint requires a configured printer name; the preview works without one.
            if (string.IsNullOrWhiteSpace(K.Stamm.BelegEinstellungen().DruckerName))
            {
                Hilfen.Fehler(fenster, new InvalidOperationException("Es ist kein Bondrucker eingerichtet."));
                return;
            }
            // kopie: true prints the receipt as a copy rather than as a new original receipt.
            Bondrucker.Drucken(fenster, vorgang, kopie: true);
        }

        var leiste = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
        leiste.Children.Add(Dialog.Taste("Bon anzeigen", (_, _) => Vorschau(), false, 18));
        leiste.Children.Add(Dialog.Taste("Kopie drucken", (_, _) => Nachdruck(), false, 18));
        var schliessen = Dialog.Taste("Schließen", (_, _) => fenster.Close(), false, 18);
        schliessen.IsCancel = true;
        leiste.Children.Add(schliessen);
        inhalt.Children.Add(leiste);

        // Preselecting the first row lets the buttons work right away without clicking into the
        // list.
        if (liste.Items.Count > 0) liste.SelectedIndex = 0;
        fenster.ShowDialog();
    }

    /// <summary>Eine Zeile der Historienliste (sichtbare Felder + Verweis auf den Vorgang).</summary>
    private sealed record Zeile(Vorgang V, TimeZoneInfo Zone)
    {
        public long? BonNr => V.BonNr;

        public string Zeit
        {
            get
            {
                // Uses the closing time, and the opening time when no closing time is set. The UTC
                // value is converted to the register's zone and formatted as day.month.year
                // hours:minutes with German culture.
                var zeitpunkt = V.AbgeschlossenUtc ?? V.EroeffnetUtc;
                return TimeZoneInfo.ConvertTime(zeitpunkt, Zone).ToString("dd.MM.yyyy HH:mm",
                    System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
            }
        }

        /// <summary>
        /// An aborted transaction shows "Abbruch". Otherwise, any position of type Umsatz or
        /// Geldtransit makes the row "Verkauf", and all others show "Geldbewegung".
        /// </summary>
        public string Art => V.Status == VorgangStatus.Abgebrochen
            ? "Abbruch"
            : V.Positionen.Any(p => p.GvTyp is GvTyp.Umsatz or GvTyp.Geldtransit)
                ? "Verkauf" : "Geldbewegung";

        public string Summe => Hilfen.Euro(V.SummeCent);

        /// <summary>
        /// Several payments are joined, for example two payment types become "A + B". A transaction
        /// without payments gives an empty string.
        /// </summary>
        public string Zahlart => string.Join(" + ",
            V.Zahlungen.Select(z => Belegdruck.ZahlartText(z.Zahlart)));

        /// <summary>
        /// A missing operator id is shown as an empty cell.
        /// </summary>
        public string Bediener => V.BedienerId ?? "";
    }
}
