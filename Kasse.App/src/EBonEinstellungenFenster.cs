/*
 * Builds the dialog for the E-Bon settings and prefills it with the stored values from K.Stamm. It
 * also shows how many receipts are still waiting to be sent. "Verbindung testen" first checks the
 * typed values locally with Pruefen, then asks the send queue to test them against the server, and
 * ticks the switch-on box on success. "Speichern" reads the controls at click time through the
 * local Neu, stores them under the logged-in user, and only after a successful save triggers the
 * resend of waiting receipts. The shared hint line is overwritten by each of these steps.
 */
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.EBon;

namespace Kasse.App;

/// <summary>
/// Einstellungen der E-Bon-Übertragung: einschalten, Server-Adresse, Zugangsschlüssel.
/// </summary>
internal sealed class EBonEinstellungenFenster : Window
{
    /// <summary>
    /// Reads KassenKontext.Aktuell anew on every access instead of caching it, so the constructor
    /// and the save handler may each see a different context if it is switched.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    public EBonEinstellungenFenster()
    {
        Title = "Dalvorio – E-Bon";
        Width = 680;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Style = (Style)Application.Current.FindResource("FensterStil");

        // Loaded once when the window is built; the fields hold this snapshot, and later changes
        // made elsewhere are not picked up while the window is open.
        var e = K.Stamm.EBonEinstellungen();

        var sp = new StackPanel { Margin = new Thickness(24) };
        sp.Children.Add(Dialog.Titel("Elektronischer Beleg (E-Bon)", 22));
        sp.Children.Add(new TextBlock
        {
            Text = "Der Kunde scannt an der Kasse einen QR-Code und bekommt seinen Beleg aufs " +
                   "Handy, mit allen Pflichtangaben und TSE-Daten wie auf Papier. Den Zugangsschlüssel " +
                   "erhalten Sie von Ihrem Dalvorio-Anbieter.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 16),
        });

        var aktiv = new CheckBox
        {
            Content = "E-Bon einschalten (Taste „E-Bon“ in der Kasse)",
            IsChecked = e.Aktiv,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 12),
        };
        sp.Children.Add(aktiv);

        sp.Children.Add(new Label { Content = "Adresse des E-Bon-Servers", FontSize = 15 });
        var server = Dialog.Feld(e.Server, 18);
        sp.Children.Add(server);

        sp.Children.Add(new Label { Content = "Zugangsschlüssel (beginnt mit EB-)", FontSize = 15 });
        // Zugangsschluessel may be null, so it falls back to an empty field; Server is passed on
        // unchanged.
        var schluessel = Dialog.Feld(e.Zugangsschluessel ?? "", 18);
        System.Windows.Automation.AutomationProperties.SetName(schluessel, "Zugangsschlüssel");
        sp.Children.Add(schluessel);

        sp.Children.Add(new TextBlock
        {
            Text = "Mit Kundendisplay (Programm → Einstellungen → Kassenbetrieb) erscheint der " +
                   "QR-Code nach jeder Zahlung automatisch dort und bleibt bis zum nächsten Kunden stehen.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 12),
        });

        // One status line shared by the pending-count warning and the test results; whichever ran
        // last wins.
        var hinweis = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 0, 0, 12) };
        sp.Children.Add(hinweis);

        // Hängengebliebene Bons melden – sonst bleibt unklar, warum der Kunde keinen sieht
        int wartend = EBonKasse.Versand.Wartend;
        // With zero waiting receipts the line stays empty, so no warning appears.
        if (wartend > 0)
        {
            hinweis.Text = $"{wartend} E-Bon(s) warten noch auf die Übertragung. Dalvorio reicht sie automatisch nach.";
            hinweis.Foreground = (System.Windows.Media.Brush)FindResource("Schlecht");
        }

        var knoepfe = new Grid();
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());

        var testen = Dialog.Taste("Verbindung testen", async (_, _) =>
        {
            // Set before the await so the user sees progress while the server test runs.
            hinweis.Text = "Verbindung wird geprüft …";
            hinweis.Foreground = (System.Windows.Media.Brush)FindResource("Text");
            // Aktiv is forced to true here, so a test works even while the checkbox is off; this
            // probe is never saved.
            var probe = new EBonEinstellungen
            {
                Aktiv = true, Server = server.Text, Zugangsschluessel = schluessel.Text,
            };
            // Only ArgumentException is treated as bad input; any other exception from Pruefen is
            // not caught here.
            try { probe.Pruefen(); }
            catch (ArgumentException ex)
            {
                hinweis.Text = ex.Message;   // ungültige Eingabe – nichts verschicken
                hinweis.Foreground = (System.Windows.Media.Brush)FindResource("Schlecht");
                return;
            }
            var fehler = await EBonKasse.Versand.Testen(probe);
            // A null result means success; on failure the checkbox is left as the user set it.
            if (fehler == null) aktiv.IsChecked = true;   // es geht – gleich einschalten
            hinweis.Text = fehler ?? "✓  Verbindung klappt. Der E-Bon-Server kennt diese Kasse. " +
                           "Bitte jetzt noch „Speichern“ drücken.";
            hinweis.Foreground = (System.Windows.Media.Brush)FindResource(fehler == null ? "Gut" : "Schlecht");
        }, false, 18);

        var speichern = Dialog.Taste("Speichern", (_, _) =>
        {
            // Neu() reads the controls at the moment of the click; if Versuchen reports failure,
            // the method returns early and nothing is resent.
            if (!Hilfen.Versuchen(this, () => K.Stamm.EBonEinstellungenSpeichern(Neu(), K.Angemeldet))) return;
            EBonKasse.Nachreichen();   // wartende Bons gleich nachreichen
        }, true, 18);
        var schliessen = Dialog.Taste("Schließen", (_, _) => Close(), false, 18);

        // The test button stays in column 0 by default; columns 1 and 3 are the 12-pixel gaps
        // between the three buttons.
        Grid.SetColumn(speichern, 2);
        Grid.SetColumn(schliessen, 4);
        knoepfe.Children.Add(testen);
        knoepfe.Children.Add(speichern);
        knoepfe.Children.Add(schliessen);
        sp.Children.Add(knoepfe);

        // Local function capturing the three controls; IsChecked is nullable, so only an explicit
        // true switches the feature on.
        EBonEinstellungen Neu() => new()
        {
            Aktiv = aktiv.IsChecked == true,
            Server = server.Text,
            Zugangsschluessel = schluessel.Text,
        };

        Content = sp;
    }
}
