using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Kasse.App;

/// <summary>
/// Tastenreihe zur Wahl des Belegs für den Kunden: ohne Bon, Bon drucken oder E-Bon.
/// Die E-Bon-Taste ist gesperrt, solange der E-Bon nicht eingerichtet ist.
/// Die Vorwahl leitet sich aus den Einstellungen ab: ist ein Drucker fest
/// eingetragen, wird gedruckt, sonst gilt die Standardwahl.
/// </summary>
internal sealed class BelegAuswahl
{
    /// <summary>
    /// Die Wahl des letzten Abkassierens, nur für die Laufzeit dieser Sitzung.
    /// </summary>
    public static BelegWahl Letzte { get; set; }

    /// <summary>
    /// Liefert die letzte Wahl und setzt sie dabei auf Standard zurück.
    /// </summary>
    public static BelegWahl Abholen()
    {
        // Reading resets the stored choice to Standard, so a second call without a new checkout
        // gets Standard, not a stale choice.
        BelegWahl wahl = Letzte;
        Letzte = BelegWahl.Standard;
        return wahl;
    }

    public BelegWahl Wahl { get; private set; }
    public UIElement Element { get; }

    public BelegAuswahl()
    {
        var einstellungen = KassenKontext.Aktuell.Stamm.BelegEinstellungen();
        bool ebonFertig = KassenKontext.Aktuell.Stamm.EBonEinstellungen().Einsatzbereit;
        bool druckerFest = !string.IsNullOrWhiteSpace(einstellungen.DruckerName);
        // Printing every receipt, or no printer name set, preselects Standard, a value with no
        // button, so no button starts highlighted.
        Wahl = einstellungen.Modus == Kasse.Core.Beleg.DruckModus.Immer || !druckerFest
            ? BelegWahl.Standard : BelegWahl.Papier;

        var inhalt = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        inhalt.Children.Add(new TextBlock { Text = "Beleg für den Kunden", FontSize = 15 });
        var reihe = new UniformGrid { Rows = 1 };
        var tasten = new List<(Button Taste, BelegWahl Wert)>();
        void tasteHinzu(string text, BelegWahl wert, bool moeglich, string? warumNicht)
        {
            var taste = new Button
            {
                Content = text,
                FontSize = 18,
                MinHeight = 52,
                MinWidth = 0,
                Margin = new Thickness(0, 4, 6, 0),
                IsEnabled = moeglich,
                Focusable = false
            };
            AutomationProperties.SetName(taste, text);
            if (!moeglich && warumNicht != null)
            {
                taste.ToolTip = warumNicht;
                // Disabled buttons show no tooltip by default; this lets the reason appear on the
                // greyed E-Bon button.
                ToolTipService.SetShowOnDisabled(taste, true);
            }
            // Each click only records the choice and repaints; nothing is printed here.
            taste.Click += (_, _) => { Wahl = wert; markieren(); };
            tasten.Add((taste, wert));
            reihe.Children.Add(taste);
        }

        tasteHinzu("Ohne Bon", BelegWahl.OhneBon, true, null);
        tasteHinzu("Bon drucken", BelegWahl.Papier, true, null);
        tasteHinzu("E-Bon (QR)", BelegWahl.EBon, ebonFertig, "Der E-Bon ist noch nicht eingerichtet (Programm → E-Bon).");
        inhalt.Children.Add(reihe);
        // The first paint runs after all three buttons exist, since markieren walks the tasten
        // list.
        markieren();
        Element = inhalt;

        void markieren()
        {
            foreach (var (taste, wert) in tasten)
            {
                bool gewaehlt = wert == Wahl;
                taste.Background = gewaehlt ? (Brush)Application.Current.FindResource("Akzent")
                    : (Brush)Application.Current.FindResource("Flaeche");
                taste.Foreground = gewaehlt ? Brushes.White : (Brush)Application.Current.FindResource("Text");
                taste.FontWeight = gewaehlt ? FontWeights.SemiBold : FontWeights.Normal;
                taste.BorderThickness = new Thickness(gewaehlt ? 2 : 1);
            }
        }
    }
}
