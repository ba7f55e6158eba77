/*
 * Both dialogs build a WPF window in code and show it modally. Each returns a value held in a
 * local variable that its button handler sets, so closing the window any other way returns null.
 * The first dialog offers two large buttons, one for retail and one for gastronomy. Choosing
 * gastronomy must first pass an unlock check against the window, and if that check fails the
 * window stays open. The second dialog reads two table counts and turns them into a list of rooms.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Gastro;

namespace Kasse.App;

/// <summary>Fragt, ob die Kasse im Einzelhandel oder in der Gastronomie eingesetzt wird.</summary>
internal static class BetriebsartDialog
{
    /// <summary>Wie wird die Kasse eingesetzt? Gibt die gewählte Betriebsart zurück, null bei Abbruch.</summary>
    public static Betriebsart? Zeigen(Window? besitzer)
    {
        // Assigned before the buttons are built; the click handlers read it only when clicked.
        Window f = null!;
        // Stays null unless a button handler assigns it, so closing the window by its frame
        // returns null.
        Betriebsart? wahl = null;

        // A local function, so each button's click handler captures its own Betriebsart together
        // with the shared f and wahl.
        Button Wahlknopf(string titel, string text, Betriebsart b, bool haupt)
        {
            var inhalt = new StackPanel();
            inhalt.Children.Add(new TextBlock { Text = titel, FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            inhalt.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
            var knopf = new Button { Content = inhalt, Height = 150, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10) };
            // Both calls below pass false, so neither choice button gets the HauptTaste style.
            if (haupt)
                knopf.Style = (Style)Application.Current.FindResource("HauptTaste");
            knopf.Click += (_, _) =>
            {
                // Gastronomie ist eine Freischaltung und wird vor der Übernahme geprüft.
                if (b == Betriebsart.Gastronomie && !GastroFreigabe.Pruefen(f))
                    return;
                // Assigned before Close, because ShowDialog returns once the window closes and the
                // method then returns wahl.
                wahl = b;
                f.Close();
            };
            return knopf;
        }

        var stapel = new StackPanel { Margin = new Thickness(24) };
        stapel.Children.Add(Dialog.Titel("Wie wird die Kasse eingesetzt?", 22));
        stapel.Children.Add(new TextBlock
        {
            Text = "Das lässt sich später unter Programm → Gastronomie umstellen. In der Testzeit "
                + "können Sie beides ausprobieren; mit Lizenz gilt die gekaufte Variante "
                + "(vom Einzelhandel zur Gastronomie mit Upgrade).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
            FontSize = 15,
        });
        // The window wraps stapel, so the button row added to stapel afterwards still appears in
        // it.
        f = Dialog.Fenster(besitzer, "Kassova – Betriebsart", stapel, 640);

        var reihe = new UniformGrid { Rows = 1 };
        reihe.Children.Add(Wahlknopf("Einzelhandel", "Laden, Kiosk, Getränkemarkt: Artikel scannen und sofort kassieren",
            Betriebsart.Einzelhandel, false));
        reihe.Children.Add(Wahlknopf("Gastronomie", "Restaurant, Café, Bistro: Tische, Kellner, Küchenbons",
            Betriebsart.Gastronomie, false));
        stapel.Children.Add(reihe);

        // Blocks until a click handler or the user closes the window.
        f.ShowDialog();
        return wahl;
    }
}

/// <summary>Schnelleingabe der Tischanzahl für Gastraum und Terrasse; die Tische werden
/// fortlaufend nummeriert.</summary>
internal static class TischAnzahlDialog
{
    /// <summary>Die neuen Räume – null, wenn abgebrochen.</summary>
    public static IReadOnlyList<Raum>? Zeigen(Window? besitzer)
    {
        var stapel = new StackPanel { Margin = new Thickness(24) };
        stapel.Children.Add(Dialog.Titel("Wie viele Tische haben Sie?", 22));
        stapel.Children.Add(new TextBlock
        {
            Text = "Die Tische werden fortlaufend nummeriert. Weitere Räume und Tischnamen können Sie "
                + "jederzeit unter Programm → Gastronomie ändern.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
            FontSize = 15,
        });
        stapel.Children.Add(new Label { Content = "Gastraum: Anzahl Tische", FontSize = 16 });
        var innen = Dialog.Feld("10", 26);
        stapel.Children.Add(innen);
        stapel.Children.Add(new Label { Content = "Terrasse oder Außenbereich: Anzahl Tische (0 = keiner)", FontSize = 16 });
        var aussen = Dialog.Feld("0", 26);
        stapel.Children.Add(aussen);
        var f = Dialog.Fenster(besitzer, "Kassova – Tische", stapel, 560);

        // Stays null if the window is closed without Übernehmen, or if the handler stops before
        // reaching the assignment.
        IReadOnlyList<Raum>? ergebnis = null;
        stapel.Children.Add(Dialog.Taste("Übernehmen", (_, _) => Hilfen.Versuchen(f, () =>
        {
            // The Gastraum entry is added without any check on its count.
            var zahlen = new List<(string, int)> { ("Gastraum", Hilfen.ZahlLesen(innen.Text, "Gastraum")) };
            // Terrasse is added only when its count is above zero, so the default "0" yields a
            // single room.
            var a = Hilfen.ZahlLesen(aussen.Text, "Terrasse");
            if (a > 0)
                zahlen.Add(("Terrasse", a));
            ergebnis = GastroEinstellungen.RaeumeAusAnzahl(zahlen);
            f.Close();
        }), true, 18));
        // Focusing and selecting the indoor field on load lets typing replace the default "10"
        // directly.
        f.Loaded += (_, _) => { innen.Focus(); innen.SelectAll(); };
        f.ShowDialog();
        return ergebnis;
    }
}
