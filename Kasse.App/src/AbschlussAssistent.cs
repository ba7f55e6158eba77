/*
 * Runs the end-of-day closing as three modal steps, each of which ends the method with null on
 * cancel: counting the cash against the target from a fresh X report, choosing the amount taken to
 * the bank, and a yes/no confirmation. Values from a step are stored in locals (ist, entnahme) by
 * the Weiter handlers and are read after ShowDialog returns. Nothing is booked before the
 * confirmation. After it, the bank withdrawal is booked as a money movement if it is positive,
 * then the Z closing runs with the counted amount minus the withdrawal, and finally a backup runs
 * whose problems are only shown as warnings.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Abschluss;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Z-Abschluss als geführter Assistent: Bargeld zählen →
/// Entnahme zur Bank (Rest bleibt als Wechselgeld in der Kasse) → Zusammenfassung →
/// Abschluss + automatische Datensicherung.
/// </summary>
internal static class AbschlussAssistent
{
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Führt den Assistenten aus. Null, wenn abgebrochen wurde.</summary>
    public static async Task<Kassenbericht?> Ausfuehren(Window besitzer)
    {
        // The target is read once at the start. The same value is shown, handed to the counting
        // aid and used for the difference, even if other bookings happen while the wizard is open.
        var soll = K.Abschluss.XBericht().BarSollCent;

        // ---- Schritt 1: Kasse zählen ----
        var inhalt = new StackPanel { Margin = new Thickness(16) };
        var fenster = Dialog.Fenster(besitzer, "Kassenabschluss – Schritt 1 von 3: Bargeld zählen", inhalt, 600);
        inhalt.Children.Add(Dialog.Titel("Zählen Sie das gesamte Bargeld in der Kasse.", 20));
        inhalt.Children.Add(new TextBlock { Text = "Soll laut Kasse: " + Dialog.Euro(soll), FontSize = 18 });
        var gezaehltFeld = Dialog.Feld("", 28);
        inhalt.Children.Add(gezaehltFeld);
        inhalt.Children.Add(Dialog.Taste("Zählhilfe (Scheine und Münzen) …", (_, _) =>
        {
            var ergebnis = ZaehlhilfeDialog.Zeigen(fenster, soll);
            // The counting aid only prefills the field, formatted as euros, so the user can still
            // edit it before continuing.
            if (ergebnis != null) gezaehltFeld.Text = Hilfen.Euro(ergebnis.Value);
        }, false, 18));

        // ist stays null unless parsing succeeded, and the check after ShowDialog relies on this.
        long? ist = null;
        var weiter = Dialog.Taste("Weiter", (_, _) =>
        {
            try
            {
                // DialogResult, which closes the modal window, is only set after a successful
                // read. An ArgumentException is shown instead, and the window stays open for
                // correction.
                ist = Hilfen.CentLesen(gezaehltFeld.Text, "Gezählter Bestand");
                fenster.DialogResult = true;
            }
            catch (ArgumentException ex) { Hilfen.Fehler(fenster, ex); }
        }, true, 18);
        // IsDefault makes Enter trigger Weiter, and IsCancel on Abbrechen makes Escape cancel.
        weiter.IsDefault = true;
        var abbruch = Dialog.Taste("Abbrechen", (_, _) => fenster.DialogResult = false, false, 18);
        abbruch.IsCancel = true;
        var leiste = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        leiste.Children.Add(abbruch);
        leiste.Children.Add(weiter);
        inhalt.Children.Add(leiste);
        fenster.Loaded += (_, _) => gezaehltFeld.Focus();

        if (fenster.ShowDialog() != true || ist is null)
            return null;

        // Positive means more cash than expected. For example, a target of 50000 cents and a count
        // of 50200 cents gives +200, shown with an explicit plus sign in the title below.
        var differenz = ist.Value - soll;

        // ---- Schritt 2: Entnahme zur Bank ----
        var inhalt2 = new StackPanel { Margin = new Thickness(16) };
        var fenster2 = Dialog.Fenster(besitzer, "Kassenabschluss – Schritt 2 von 3: Entnahme zur Bank", inhalt2, 600);
        inhalt2.Children.Add(Dialog.Titel(
            $"Gezählt {Dialog.Euro(ist.Value)}, Differenz {(differenz > 0 ? "+" : "")}{Dialog.Euro(differenz)}", 20));
        // The warning appears only for a nonzero difference. Nothing is booked here; the
        // difference follows from the count passed to ZAbschluss.
        if (differenz != 0)
        {
            inhalt2.Children.Add(new TextBlock
            {
                Text = "Die Differenz wird beim Abschluss als Kassendifferenz gebucht.",
                Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Schlecht"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        inhalt2.Children.Add(new TextBlock
        {
            Text = "Wie viel Geld nehmen Sie heraus (zur Bank)? Der Rest bleibt als Wechselgeld für morgen in der Kasse.",
            TextWrapping = TextWrapping.Wrap
        });
        // The default "0,00" means nothing is withdrawn unless the user changes it.
        var entnahmeFeld = Dialog.Feld("0,00", 28);
        inhalt2.Children.Add(entnahmeFeld);
        var entnahmeLeiste = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        entnahmeLeiste.Children.Add(Dialog.Taste("Nichts entnehmen", (_, _) => entnahmeFeld.Text = "0,00", false, 18));
        // Taking everything fills in the whole counted amount, which leaves zero in the drawer.
        entnahmeLeiste.Children.Add(Dialog.Taste("Alles entnehmen", (_, _) => entnahmeFeld.Text = Hilfen.Euro(ist.Value), false, 18));
        inhalt2.Children.Add(entnahmeLeiste);

        long entnahme = 0;
        var weiter2 = Dialog.Taste("Weiter", (_, _) =>
        {
            try
            {
                entnahme = Hilfen.CentLesen(entnahmeFeld.Text, "Entnahme");
                // The withdrawal must lie within 0 and the counted amount. For example, with 35000
                // cents counted, an entry of 40000 is rejected by the same catch block that
                // handles unreadable input.
                if (entnahme < 0 || entnahme > ist.Value)
                    throw new ArgumentException("Die Entnahme muss zwischen 0 und dem gezählten Bestand liegen.");
                fenster2.DialogResult = true;
            }
            catch (ArgumentException ex) { Hilfen.Fehler(fenster2, ex); }
        }, true, 18);
        weiter2.IsDefault = true;
        var abbruch2 = Dialog.Taste("Abbrechen", (_, _) => fenster2.DialogResult = false, false, 18);
        abbruch2.IsCancel = true;
        var leiste2 = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        leiste2.Children.Add(abbruch2);
        leiste2.Children.Add(weiter2);
        inhalt2.Children.Add(leiste2);
        // SelectAll makes typing replace the prefilled "0,00" instead of appending to it.
        fenster2.Loaded += (_, _) => { entnahmeFeld.Focus(); entnahmeFeld.SelectAll(); };

        // ist is non-null from here on, because step 1 returns early otherwise.
        if (fenster2.ShowDialog() != true)
            return null;

        // ---- Schritt 3: Abschluss bestätigen ----
        var antwort = MessageBox.Show(besitzer,
            $"Tagesabschluss jetzt durchführen?\n\n" +
            $"Gezählt: {Dialog.Euro(ist.Value)}\n" +
            $"Entnahme zur Bank: {Dialog.Euro(entnahme)}\n" +
            $"Bleibt in der Kasse: {Dialog.Euro(ist.Value - entnahme)}\n\n" +
            "Der Abschluss kann nicht rückgängig gemacht werden.",
            "Kassenabschluss – Schritt 3 von 3", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (antwort != MessageBoxResult.Yes)
            return null;

        // bediener is null when nobody is logged in and is passed on unchanged to both bookings.
        var bediener = K.Angemeldet?.Anzeige;

        // Die Bank-Entnahme wird als eigene Geldbewegung gebucht (mit eigener Quittung).
        if (entnahme > 0)
        {
            // The withdrawal is booked as Geldtransit with a negative amount, meaning money leaves
            // the drawer. Its receipt is printed with the owner window, because both step windows
            // are already closed.
            var entnahmeVorgang = await K.Vorgaenge.Geldbewegung(
                GvTyp.Geldtransit, -entnahme,
                "Entnahme zur Bank (Kassenabschluss)", bediener);
            Bondrucker.Drucken(besitzer, entnahmeVorgang, false);
        }

        // Der eigentliche Abschluss schreibt genau den in Schritt 1 gezählten Bestand minus
        // der Entnahme zur Bank — so hält der Bericht den bestätigten Stand und bildet die
        // Entnahme als eigene Kassenbewegung ab.
        var bericht = await K.Abschluss.ZAbschluss(ist.Value - entnahme, bediener);

        // Datensicherung nach dem Abschluss: erst der interne Ordner, dann der USB-Stick.
        try
        {
            // The backup runs only after ZAbschluss has returned. If the closing throws, the
            // exception propagates to the caller and no backup is attempted.
            var sicherung = await SicherungAusserHaus.Sichern(false);
            if (sicherung.UsbFehler != null)
            {
                // If no stick folder is found, the user is asked to insert the stick. Otherwise
                // the actual USB error text is shown.
                var meldung = SicherungAusserHaus.StickOrdner() == null
                    ? "Bitte den Sicherungs-Stick einstecken.\n\nDer Tagesabschluss ist fertig und auf dieser Kasse gesichert. " +
                      "Sobald der Stick steckt, kopiert Kassova die Sicherung von selbst darauf."
                    : "Die Sicherung auf den USB-Stick hat nicht geklappt:\n\n" + sicherung.UsbFehler;
                MessageBox.Show(besitzer, meldung, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // A failed backup is only reported. The closing has already happened, and the report
            // is still returned.
            MessageBox.Show(besitzer, "Die Datensicherung nach dem Abschluss ist fehlgeschlagen:\n" + ex.Message
                + "\n\nBitte den Sicherungsordner prüfen.", "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return bericht;
    }
}
