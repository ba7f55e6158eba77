/*
 * Builds the till's payment dialogs in code. Dialog supplies shared factories for the window,
 * buttons, heading, input field and euro text, and ZahlDialog and KartenartDialog assemble modal
 * windows from them. Both dialogs reset the static BelegAuswahl.Letzte to Standard before showing.
 * They copy their own receipt choice into it only when a payment button closes the window, so a
 * cancel leaves it at Standard. ZahlDialog reports Abbruch, Komplett or Teil together with the
 * cash amount, and KartenartDialog returns the chosen card type or null.
 */
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

internal static class Dialog
{
    /// <summary>
    /// Only the width is fixed, and the height follows the content. The style "FensterStil" must
    /// exist in the application resources, because FindResource throws if it is missing.
    /// </summary>
    public static Window Fenster(Window besitzer, string titel, UIElement inhalt, double breite = 560) => new()
    {
        Title = titel, Owner = besitzer, Width = breite, SizeToContent = SizeToContent.Height,
        Content = inhalt, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ResizeMode = ResizeMode.NoResize,
        Style = (Style)Application.Current.FindResource("FensterStil"),
    };

    /// <summary>
    /// haupt applies the resource style "HauptTaste". Without it the button keeps the default
    /// style.
    /// </summary>
    public static Button Taste(string text, RoutedEventHandler klick, bool haupt = false, double schrift = 18)
    {
        var b = new Button { Content = text, FontSize = schrift, MinHeight = 56 };
        if (haupt) b.Style = (Style)Application.Current.FindResource("HauptTaste");
        b.Click += klick;
        return b;
    }

    public static TextBlock Titel(string text, double groesse = 20) => new()
    {
        Text = text, FontSize = groesse, FontWeight = FontWeights.SemiBold,
        Margin = new(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
    };

    public static TextBox Feld(string text = "", double groesse = 26) => new()
    {
        Text = text, FontSize = groesse, MinHeight = 48, Margin = new(0, 4, 0, 8),
    };

    /// <summary>
    /// Adds the euro sign to Hilfen.Euro, which the shown callers otherwise use without a sign.
    /// </summary>
    public static string Euro(long cent) => Hilfen.Euro(cent) + " €";
}

/// <summary>Barzahlung: gegeben eingeben (auch Schnelltasten), Rückgeld wird angezeigt.</summary>
internal sealed class ZahlDialog
{
    public enum Ergebnis { Abbruch, Komplett, Teil }
    /// <summary>
    /// Starts as Abbruch, so closing with Zurück, Escape or the window frame reports a cancel.
    /// </summary>
    public Ergebnis Wahl { get; private set; } = Ergebnis.Abbruch;
    /// <summary>
    /// Holds the cash handed over. It is null when the exact amount was paid or when paying out.
    /// </summary>
    public long? BetragCent { get; private set; }

    /// <param name="offenCent">Noch offener Betrag in Cent (negativ = Rückgabe / Auszahlung).</param>
    /// <param name="vorbelegung">Was im Gegeben-Feld vorbelegt steht.</param>
    public static ZahlDialog Zeigen(Window besitzer, long offenCent, string vorbelegung, KassenEinstellungen e)
    {
        var sicht = new ZahlDialog();
        var inhalt = new StackPanel { Margin = new(16) };
        // A negative open amount switches the dialog to payout mode. Then there is no input field,
        // no quick buttons and no change line, only the amount, the receipt choice and the
        // buttons.
        var auszahlung = offenCent < 0;
        inhalt.Children.Add(Dialog.Titel(auszahlung ? "Auszahlen" : "Zu zahlen", 18));
        // The absolute value is shown, so a payout of -1250 cents looks the same as a payment of
        // 1250.
        inhalt.Children.Add(new TextBlock { Text = Dialog.Euro(Math.Abs(offenCent)), FontSize = 44, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
        var feld = Dialog.Feld(vorbelegung, 30);
        var rueckgeld = new TextBlock { FontSize = 26, TextAlignment = TextAlignment.Center, Margin = new(0, 4, 0, 8) };
        var f = Dialog.Fenster(besitzer, "Barzahlung", inhalt, 600);

        var beleg = new BelegAuswahl();
        BelegAuswahl.Letzte = BelegWahl.Standard;

        if (!auszahlung)
        {
            inhalt.Children.Add(new TextBlock { Text = "Gegeben (leer = passend)", FontSize = 15 });
            inhalt.Children.Add(feld);
            // One column for each quick amount plus one for "passend" keeps all the buttons in a
            // single row.
            var schnell = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = e.SchnellBetraege.Count + 1,
            };
            // "passend" clears the field and confirms at once through Setzen.
            var passend = Dialog.Taste("passend", (_, _) => { feld.Text = ""; Setzen(); });
            schnell.Children.Add(passend);
            foreach (var betrag in e.SchnellBetraege)
            {
                // Whole amounts drop ",00" from the label. A click only fills the field and
                // refreshes the preview, it does not confirm.
                schnell.Children.Add(Dialog.Taste(Hilfen.Euro(betrag).Replace(",00", ""),
                    (_, _) => { feld.Text = Hilfen.Euro(betrag); Vorschau(); }, schrift: 18));
            }
            inhalt.Children.Add(schnell);
            inhalt.Children.Add(rueckgeld);

            feld.TextChanged += (_, _) => Vorschau();
        }

        // Shows the result for the current input. Blank shows "passend", -1 shows a red error, and
        // otherwise it shows change or shortfall. For example, open 1250 and given 2000 shows
        // "Rückgeld" 7,50 €, while given 1000 shows "Fehlen noch" 2,50 €.
        void Vorschau()
        {
            var gegeben = Eingabe();
            rueckgeld.Foreground = System.Windows.Media.Brushes.Black;
            if (gegeben is null) rueckgeld.Text = auszahlung ? "" : "passend";
            else if (gegeben < 0) { rueckgeld.Text = "Betrag ungültig"; rueckgeld.Foreground = System.Windows.Media.Brushes.Firebrick; }
            else if (gegeben >= offenCent) rueckgeld.Text = "Rückgeld " + Dialog.Euro(gegeben.Value - offenCent);
            else rueckgeld.Text = "Fehlen noch " + Dialog.Euro(offenCent - gegeben.Value);
        }

        // Returns null for a blank field, -1 when BetragLesen throws ArgumentException, and
        // otherwise the amount in cents.
        long? Eingabe()
        {
            if (string.IsNullOrWhiteSpace(feld.Text)) return null;
            try { return e.BetragLesen(feld.Text); } catch (ArgumentException) { return -1; }
        }

        // A payout, blank input or enough cash gives Komplett. Less cash asks whether to take it
        // as a partial payment, and answering No keeps the dialog open. For example, open 5000
        // with 2000 given, answered Yes, gives Teil with 2000.
        void Setzen()
        {
            var gegeben = Eingabe();
            if (gegeben == -1) return;   // ungültig – Anzeige zeigt Fehler
            if (auszahlung || gegeben is not { } g || g >= offenCent)
            {
                sicht.Wahl = Ergebnis.Komplett;
                // Bei der Auszahlung gibt niemand heraus – der Betrag steht schon fest
                sicht.BetragCent = auszahlung ? null : gegeben;
                BelegAuswahl.Letzte = beleg.Wahl;
                f.DialogResult = true;
                return;
            }
            if (MessageBox.Show(f, "Nur " + Dialog.Euro(gegeben.Value) + " bar kassieren und den Rest mit einer anderen Zahlart?",
                "Teilbetrag", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            sicht.Wahl = Ergebnis.Teil;
            sicht.BetragCent = gegeben;
            BelegAuswahl.Letzte = beleg.Wahl;
            f.DialogResult = true;
        }

        // The receipt selector is added after the quick buttons and before the action row. In
        // payout mode it follows directly after the amount.
        inhalt.Children.Add(beleg.Element);

        var zeile = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new(0, 12, 0, 0) };
        var ok = Dialog.Taste(auszahlung ? "Auszahlen  [Enter]" : "Kassieren  [Enter]", (_, _) => Setzen(), haupt: true, schrift: 22);
        // Enter triggers Setzen, and Escape through IsCancel closes the dialog with false.
        ok.IsDefault = true;
        var zurueck = Dialog.Taste("Zurück", (_, _) => f.DialogResult = false);
        zurueck.IsCancel = true;
        zeile.Children.Add(zurueck);
        zeile.Children.Add(ok);
        inhalt.Children.Add(zeile);

        // Focus and SelectAll let typing replace the prefill, and Vorschau shows the starting
        // state before any input.
        f.Loaded += (_, _) => { feld.Focus(); feld.SelectAll(); Vorschau(); };
        // ShowDialog blocks until DialogResult is set, and only then are the values in sicht
        // returned.
        f.ShowDialog();
        return sicht;
    }
}

/// <summary>Kartenzahlung: welche Kartenart kommt auf den Bon.</summary>
internal static class KartenartDialog
{
    /// <summary>
    /// Each card button sets wahl, copies the receipt choice and closes the dialog. Zurück or
    /// closing the window leaves wahl null.
    /// </summary>
    public static Zahlart? Zeigen(Window besitzer, long betragCent)
    {
        Zahlart? wahl = null;
        var inhalt = new StackPanel { Margin = new(16) };
        var f = Dialog.Fenster(besitzer, "Kartenzahlung", inhalt, 520);
        inhalt.Children.Add(Dialog.Titel($"Bitte {Dialog.Euro(betragCent)} am Kartenterminal kassieren und dann die Kartenart wählen:", 18));
        var beleg = new BelegAuswahl();
        BelegAuswahl.Letzte = BelegWahl.Standard;
        inhalt.Children.Add(beleg.Element);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new(0, 12, 0, 0) };
        grid.Children.Add(Dialog.Taste("girocard / EC", (_, _) => { wahl = Zahlart.ECKarte; BelegAuswahl.Letzte = beleg.Wahl; f.DialogResult = true; }, haupt: true, schrift: 22));
        grid.Children.Add(Dialog.Taste("Kreditkarte", (_, _) => { wahl = Zahlart.Kreditkarte; BelegAuswahl.Letzte = beleg.Wahl; f.DialogResult = true; }, haupt: true, schrift: 22));
        // "Online / App" is recorded as Zahlart.ElZahlungsdienstleister.
        grid.Children.Add(Dialog.Taste("Online / App", (_, _) => { wahl = Zahlart.ElZahlungsdienstleister; BelegAuswahl.Letzte = beleg.Wahl; f.DialogResult = true; }));
        var nein = Dialog.Taste("Zurück", (_, _) => f.DialogResult = false);
        nein.IsCancel = true;
        grid.Children.Add(nein);
        inhalt.Children.Add(grid);
        f.ShowDialog();
        return wahl;
    }
}
