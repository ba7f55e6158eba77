/*
 * Builds the modal cash-register settlement menu as a two-column grid of buttons, followed by a
 * Close button, and blocks in Zeigen until the window is closed. Each button opens a report, a
 * helper dialog or a money movement. Actions that need a right go through the local Pruefen, which
 * checks the logged-in user's right on the current KassenKontext and shows an error in the menu
 * window instead of running the action. Money movements and the Z closing print a receipt or
 * report and then call StatusMelden, so the register status is refreshed after a booking.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Abschluss;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Menü Kassen-Abrechnung (X-Bericht, Z-Abschluss, Ein-/Auszahlung).</summary>
internal static class AbrechnungMenue
{
    /// <summary>
    /// K is an expression-bodied property, so every click reads whatever context is current at that
    /// moment rather than one captured when the menu was opened.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Zeigen(Window besitzer)
    {
        var inhalt = new StackPanel { Margin = new Thickness(16) };
        var fenster = Dialog.Fenster(besitzer, "Kassen-Abrechnung", inhalt, 640);

        // Without the right, the exception is only handed to Hilfen.Fehler for display and is
        // never thrown, and the action is skipped entirely.
        void Pruefen(Recht r, Action a)
        {
            if (!K.Darf(r)) { Hilfen.Fehler(fenster, new UnauthorizedAccessException("Dafür fehlt die Berechtigung.")); return; }
            a();
        }

        // A null result from GeldbewegungDialog means the dialog was cancelled and nothing is
        // booked. The buttons below pass 0, 1 or 2 as the preselection. A failure while booking or
        // printing is shown in the menu, and StatusMelden is then not reached.
        async System.Threading.Tasks.Task Geld(int vorauswahl)
        {
            var b = GeldbewegungDialog.Zeigen(fenster, vorauswahl);
            if (b == null) return;
            try
            {
                var vorgang = await K.Vorgaenge.Geldbewegung(b.Typ, b.BetragCent, b.Text, K.Angemeldet?.Anzeige);
                Bondrucker.Drucken(fenster, vorgang, false);
                K.StatusMelden();
            }
            catch (Exception ex) { Hilfen.Fehler(fenster, ex); }
        }

        var gitter = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        gitter.Children.Add(Dialog.Taste("X-Bericht (Zwischenstand)", (_, _) => Pruefen(Recht.XBericht, () =>
        {
            // The X report is computed fresh on each click. Printing only happens through the
            // callback handed to TextZeigen, not automatically.
            var text = Berichte.Text(K.Abschluss.XBericht(), "X-BERICHT (Zwischenstand, kein Abschluss)");
            Hilfen.TextZeigen(fenster, "X-Bericht", text, w => Bondrucker.TextDrucken(w, text, false));
        }), false, 18));
        gitter.Children.Add(Dialog.Taste("Monatsbericht", (_, _) => Monatsbericht.Zeigen(fenster), false, 18));
        // The counting aid gets the current cash target from a fresh X report as its reference;
        // its return value is not used here.
        gitter.Children.Add(Dialog.Taste("Bargeld zählen", (_, _) =>
            ZaehlhilfeDialog.Zeigen(fenster, K.Abschluss.XBericht().BarSollCent), false, 18));
        gitter.Children.Add(Dialog.Taste("Wechselgeld-Einlage", (_, _) => Pruefen(Recht.EinlageEntnahme, () => Geld(0)), false, 18));
        gitter.Children.Add(Dialog.Taste("Entnahme zur Bank", (_, _) => Pruefen(Recht.EinlageEntnahme, () => Geld(1)), false, 18));
        gitter.Children.Add(Dialog.Taste("Einzahlung / Auszahlung", (_, _) => Pruefen(Recht.EinlageEntnahme, () => Geld(2)), false, 18));
        gitter.Children.Add(Dialog.Taste("Bon-Historie / Nachdruck", (_, _) => BonHistorie.Zeigen(fenster), false, 18));
        gitter.Children.Add(Dialog.Taste("Schublade öffnen", (_, _) => Pruefen(Recht.SchubladeOhneVerkauf, () =>
        {
            // The drawer opening is written to the journal before the drawer is actually opened.
            // The operator's display name is passed if someone is logged in, otherwise null.
            K.Journal.Schreiben("SchubladeGeoeffnet", new { Grund = "ohne Verkauf" }, K.Angemeldet?.Anzeige);
            Bondrucker.SchubladeOeffnen(fenster);
        }), false, 18));
        // The Z right is checked directly inside this async handler. A null report means the
        // assistant was cancelled at one of its steps, so nothing is printed or shown. Any
        // exception from the assistant, including one from the closing itself, ends up in the
        // catch below.
        gitter.Children.Add(Dialog.Taste("Kassenabschluss (Z) …", async (_, _) =>
        {
            if (!K.Darf(Recht.ZAbschluss)) { Hilfen.Fehler(fenster, new UnauthorizedAccessException("Für den Kassenabschluss fehlt die Berechtigung.")); return; }
            try
            {
                var bericht = await AbschlussAssistent.Ausfuehren(fenster);
                if (bericht == null) return;
                var text = Berichte.Text(bericht, $"Z-ABSCHLUSS Nr. {bericht.ZNr}");
                Bondrucker.TextDrucken(fenster, text, false);
                Hilfen.TextZeigen(fenster, $"Z-Abschluss {bericht.ZNr}", text);
                K.StatusMelden();
            }
            catch (Exception ex) { Hilfen.Fehler(fenster, ex); }
        }, true, 18));
        inhalt.Children.Add(gitter);

        var schliessen = Dialog.Taste("Schließen", (_, _) => fenster.Close(), false, 18);
        // IsCancel lets Escape close the menu.
        schliessen.IsCancel = true;
        inhalt.Children.Add(schliessen);

        fenster.ShowDialog();
    }
}
