/*
 * Builds the till window's command buttons and their handlers. Most buttons hand their action to
 * Ausfuehren and await it. The guest buttons change _k.AktuellerGast directly and then call
 * Anzeigen. Zweitbeleg runs the terminal's receipt repeat off the UI thread and reports back on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Kasse.Core.Stammdaten;
using Kasse.Core.Geraete;

namespace Kasse.App;

public partial class KassenFenster : Window
{
    /// <summary>
    /// Task.Run keeps the window responsive during the terminal call, and the await resumes on the
    /// UI thread, as the owned MessageBox requires.
    /// </summary>
    private async Task Zweitbeleg(ZvtKlient t)
    {
        var ergebnis = await Task.Run(() => t.Belegwiederholung());
        // The result is handed to printing whether or not it succeeded, and a failure additionally
        // shows its Meldung.
        TerminalbelegDrucken(ergebnis);
        if (!ergebnis.Erfolg) MessageBox.Show(this, "Belegkopie nicht möglich: " + ergebnis.Meldung, "Kartenterminal");
    }

    /// <summary>Legt die Bedienknöpfe des Kassenfensters in <paramref name="leiste"/> an.</summary>
    private void BedienknoepfeAnlegen(Panel leiste, Style stil)
    {
        // Local factory: haupt marks an emphasised button that takes the Akzent brush, which
        // FindResource must resolve or it throws.
        Button Knopf(string text, RoutedEventHandler klick, bool haupt = false)
        {
            var knopf = new Button { Content = text, Style = stil };
            if (haupt)
            {
                knopf.Background = (System.Windows.Media.Brush)FindResource("Akzent");
                knopf.Foreground = System.Windows.Media.Brushes.White;
                knopf.FontWeight = FontWeights.SemiBold;
            }
            knopf.Click += klick;
            return knopf;
        }

        // Buttons appear in the panel in the order they are added here.
        leiste.Children.Add(Knopf("Schließen", (_, _) => Close()));
        leiste.Children.Add(Knopf("Küchenbon", async (_, _) => await Ausfuehren(KuechenbonDrucken)));
        leiste.Children.Add(Knopf("Zwischenbon", async (_, _) => await Ausfuehren(Zwischenbon)));
        leiste.Children.Add(Knopf("Kücheninfo", async (_, _) => await Ausfuehren(Kuecheninfo)));
        leiste.Children.Add(Knopf("Gäste", async (_, _) => await Ausfuehren(Gaeste)));
        leiste.Children.Add(Knopf("Gast −", (_, _) =>
        {
            // Clamped at 0: minus at guest 3 gives 2, and at guest 0 it stays 0.
            _k.AktuellerGast = Math.Max(0, _k.AktuellerGast - 1);
            Anzeigen();
        }));
        leiste.Children.Add(Knopf("Gast +", (_, _) =>
        {
            // Clamped at 99: plus at 98 gives 99, and at 99 it stays 99.
            _k.AktuellerGast = Math.Min(99, _k.AktuellerGast + 1);
            Anzeigen();
        }));
        leiste.Children.Add(Knopf("Gast zuordnen", async (_, _) => await Ausfuehren(GastZuordnen)));
        leiste.Children.Add(Knopf("Zeile aufteilen", async (_, _) => await Ausfuehren(ZeileAufteilen)));
        // Trinkgeld takes an argument, so it is wrapped in a lambda that passes null.
        leiste.Children.Add(Knopf("Trinkgeld", async (_, _) => await Ausfuehren(() => Trinkgeld(null))));
        leiste.Children.Add(Knopf("Einzeln abrechnen", async (_, _) => await Ausfuehren(EinzelnAbrechnen)));
        leiste.Children.Add(Knopf("Umsetzen", async (_, _) => await Ausfuehren(Umsetzen)));
        leiste.Children.Add(Knopf("Außer Haus", async (_, _) => await Ausfuehren(ZeileAusserHaus)));
        leiste.Children.Add(Knopf("Übergeben", async (_, _) => await Ausfuehren(Uebergeben)));
    }

    /// <summary>Liefert die Artikel der angegebenen Warengruppe.</summary>
    private static IEnumerable<ArtikelStamm> ArtikelDerGruppe(IEnumerable<ArtikelStamm> artikel, int warengruppe)
        => artikel.Where(a => a.WarengruppeNr == warengruppe);
}
