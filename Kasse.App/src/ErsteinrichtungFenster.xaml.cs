/*
 * Lists the setup steps for a new till, each with a done mark, and opens the matching settings
 * window for a step. Aktualisieren reads the current master data from KassenKontext.Aktuell,
 * derives each step's done state from it, and binds the numbered list to the Schritte control. A
 * step's button carries its Schritt record as Tag. Oeffnen reads that record, shows its window
 * modally, and then calls Aktualisieren again so the marks reflect what was just changed. The
 * gastronomy flag adds steps for rooms and kitchen printers, and it also decides the wording of
 * some steps and which window opens the till.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Gastro;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Die Liste der Schritte für die Ersteinrichtung: jeder verfügbare Schritt öffnet die passende Maske;
/// Geräte und TSE folgen noch. In der Gastronomie kommen Räume, Tische und Küchendrucker hinzu.
/// </summary>
public partial class ErsteinrichtungFenster : Window
{
    /// <summary>
    /// Read anew on every access, so each refresh sees the context that is current at that moment.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    public ErsteinrichtungFenster() {
        this.InitializeComponent();

        // Must run after InitializeComponent, because it assigns to the Schritte control created
        // by the XAML.
        Aktualisieren();
    }

    private void Aktualisieren() {
        var stamm = K.Stamm;
        var gastro = stamm.GastroEinstellungen();

        // Each tuple holds the title, the menu path shown as a hint, the done state, whether a
        // window exists, and a factory for that window; a null factory marks a step that cannot be
        // opened yet.
        List<(string Titel, string Hinweis, bool Erledigt, bool Verfuegbar, Func<Window>? Fenster)> schritte =
        [
            ("Firmendaten eingeben", "Programm → Firmendaten, Beleg und Bondrucker",
                stamm.BelegEinstellungen().Firma.Name != "Mein Geschäft", true,
                () => new BelegEinstellungenFenster()),

            gastro.IstGastro
                ? ("Kellner anlegen", "Stammdaten → Kassierer (Kellnerschlüssel, Recht „alle Tische“)",
                    stamm.Bediener().Count(b => b.Aktiv) > 1, true, () => new KassiererFenster())
                : ("Kassierer anlegen", "Stammdaten → Kassierer",
                    stamm.Bediener().Count(b => b.Aktiv) > 1, true, () => new KassiererFenster()),
        ];

        // The room step counts as done once at least one room exists; the hint sums the table
        // count over all rooms.
        if (gastro.IstGastro)
            schritte.Add(("Räume und Tische prüfen", $"Programm → Gastronomie ({gastro.Raeume.Count} Raum/Räume, {gastro.Raeume.Sum(r => r.Anzahl)} Tische)",
                gastro.Raeume.Count > 0, true, () => new GastroEinstellungenFenster()));
        schritte.Add(("Haupt- und Warengruppen anlegen",
            gastro.IstGastro ? "Stammdaten → Haupt- und Warengruppen (dort auch Küchen-/Thekendrucker und Gang)"
                             : "Stammdaten → Haupt- und Warengruppen",
            stamm.Warengruppen().Count > 0, true, () => new WarengruppenFenster()));
        schritte.Add(("Artikel anlegen oder importieren", "Stammdaten → Artikel / Artikel-Import",
            stamm.Artikel().Any(a => a.Aktiv), true, () => new ArtikelFenster()));
        schritte.Add(("Tastenfeld einrichten", "Stammdaten → Tastenfeld",
            stamm.Tastenfeld().Tasten.Count > 0, true, () => new TastenfeldFenster()));

        // Both steps are unavailable, have no window and are never marked done.
        schritte.Add(("Geräte einrichten", "Bondrucker, Schublade, Scanner, Kundendisplay (folgt)", false, false, null));
        schritte.Add(("TSE einrichten", "Swissbit-Stick anmelden (folgt, sobald das SDK vorliegt)", false, false, null));
        schritte.Add(("Bondruck einstellen", "Programm → Firmendaten, Beleg und Bondrucker",
            !string.IsNullOrWhiteSpace(stamm.BelegEinstellungen().DruckerName), true,
            () => new BelegEinstellungenFenster()));
        if (gastro.IstGastro)
            schritte.Add(("Küchen- und Thekendrucker einstellen", "Programm → Gastronomie → Küchendrucker",
                gastro.Drucker.Any(d => !string.IsNullOrWhiteSpace(d.DruckerName)), true,
                () => new GastroEinstellungenFenster()));
        // This step is never marked done, and its target window depends on the gastronomy flag.
        schritte.Add(gastro.IstGastro
            ? ("Kassenbetrieb starten", "Kasse → Tischplan", false, true, () => new TischplanFenster())
            : ("Kassenbetrieb starten", "Kasse → Kassenmaske Einzelhandel", false, true, () => new KassenFenster()));

        // Numbers come from list position, so the gastronomy rows shift the numbers of the steps
        // after them. For example, "Haupt- und Warengruppen" is step 3 in retail and step 4 in
        // gastronomy.
        Schritte.ItemsSource = schritte.Select((x, i) => new Schritt(i + 1, x.Titel, x.Hinweis, x.Erledigt, x.Verfuegbar, x.Fenster)).ToList();
    }

    private void Oeffnen(object sender, RoutedEventArgs e) {
        // The early return covers a sender that is not a button, a Tag that is not a Schritt, and
        // steps without a window.
        if ((sender as Button)?.Tag is not Schritt { Fenster: { } fenster }) return;

        var f = fenster();
        f.Owner = this;
        f.ShowDialog();
        // Refreshes only after the modal window has closed, so the step marks show the saved
        // state.
        Aktualisieren();
    }

    private void Schliessen(object sender, RoutedEventArgs e) => Close();

    public sealed record Schritt(int Nr, string Titel, string Hinweis, bool Erledigt, bool Verfuegbar, Func<Window>? Fenster) {
        /// <summary>Was vor dem Namen steht: Schrittnummer oder erledigt.</summary>
        public string Haken => Erledigt ? "✓" : $"{Nr}.";
    }
}
