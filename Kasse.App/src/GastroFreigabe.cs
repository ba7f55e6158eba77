/*
 * Decides whether gastronomy mode may be used. If the license already allows it, the method
 * returns at once without a window. Otherwise it builds a modal dialog that explains the upgrade,
 * shows the license key when one exists, and offers a button that asks the license service for the
 * unlock. Only a successful fetch sets the returned flag before it closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core;

namespace Kasse.App;

static class GastroFreigabe
{
    /// <summary>
    /// Reads KassenKontext.Aktuell on every access, so each use sees the current context.
    /// </summary>
    static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Prüft das Gastro-Recht der Lizenz. Reicht das Recht nicht, bietet dieses Fenster die Freischaltung des Upgrades an. Gibt genau dann WAHR zurück, wenn Gastro bereitsteht.</summary>
    public static bool Pruefen(Window besitzer)
    {
        // Fast path: no dialog is built when the right is already present.
        if (K.Lizenz.GastroErlaubt) return true;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Dialog.Titel("Für die Gastronomie brauchen Sie das Gastro-Upgrade", 22));
        panel.Children.Add(new TextBlock
        {
            Text = "Ihre Kassova-Lizenz gilt für den Einzelhandel. Tischplan, Kellner und Küchenbons gehören zur Gastro-Lizenz.\n\n" +
                   "Das Upgrade auf Gastronomie kostet einmalig 100 € (inkl. MwSt.). Melden Sie sich gern bei uns:\n" +
                   "Beispiel Kassenservice · E-Mail info@kassenservice.example · WhatsApp 0157 00000000\n\n" +
                   "Sobald wir das Upgrade freigeschaltet haben, tippen Sie auf „Freischaltung abholen“. " +
                   "Die Kasse braucht dafür kurz Internet. Bis dahin arbeiten Sie ganz normal im Einzelhandel weiter.",
            Foreground = (Brush)Application.Current.FindResource("Schlecht"), FontSize = 16, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var lizenz = K.Lizenz.Lizenz();
        if (lizenz != null)
            panel.Children.Add(new TextBlock
            {
                Text = "Lizenzschlüssel: " + lizenz.Schluessel,
                FontSize = 15, FontFamily = new FontFamily("Consolas"),
                Margin = new Thickness(0, 0, 0, 12), Foreground = Brushes.Gray
            });

        // Stays hidden until the first fetch attempt, so the dialog opens without an empty status
        // line.
        var status = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
        panel.Children.Add(status);

        var fenster = Dialog.Fenster(besitzer, "Kassova – Gastro-Upgrade", panel, 640);
        // Captured by the fetch handler. It stays false when the dialog is closed with Schließen,
        // Escape or the window frame.
        var ergebnis = false;

        var leiste = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        // Declared as null first so the lambda can refer to its own button to disable and
        // re-enable it.
        Button abholen = null;
        abholen = Dialog.Taste("Freischaltung abholen", async (_, _) =>
        {
            // Disabled while the request is awaited, so repeated clicks cannot start parallel
            // fetches. It is enabled again only on failure.
            abholen.IsEnabled = false;
            status.Visibility = Visibility.Visible;
            status.Foreground = (Brush)Application.Current.FindResource("Text");
            status.Text = "Einen Moment, die Kasse fragt beim Lizenzserver nach …";
            var (ok, meldung) = await K.Lizenz.GastroFreischaltungAbholen();
            if (ok)
            {
                // The journal entry records the key and device id, plus the signed-in user's
                // display name if someone is signed in.
                K.Journal.Schreiben("GastroUpgradeAbgeholt", new { Schluessel = K.Lizenz.Lizenz()?.Schluessel, K.Lizenz.GeraeteId }, K.Angemeldet?.Anzeige);
                K.StatusMelden();
                MessageBox.Show(fenster, "Das Gastro-Upgrade ist freigeschaltet. Viel Erfolg mit Kassova in der Gastronomie!", "Gastro-Upgrade", MessageBoxButton.OK, MessageBoxImage.Information);
                // Set before Close so that ShowDialog returns and the method reports true.
                ergebnis = true;
                fenster.Close();
            }
            else
            {
                status.Foreground = (Brush)Application.Current.FindResource("Schlecht");
                // Uses a generic message when the service returns no text.
                status.Text = meldung ?? "Das Upgrade ist für diese Lizenz noch nicht freigeschaltet. Bitte melden Sie sich bei uns, wir helfen gern.";
                abholen.IsEnabled = true;
            }
        }, true, 18);
        abholen.Margin = new Thickness(0, 0, 12, 0);
        // With no license object there is no key to unlock, so the button starts disabled.
        abholen.IsEnabled = lizenz != null;
        leiste.Children.Add(abholen);

        var schliessen = Dialog.Taste("Schließen", (_, _) => fenster.Close(), false, 18);
        // IsCancel lets the Escape key trigger this button.
        schliessen.IsCancel = true;
        leiste.Children.Add(schliessen);

        panel.Children.Add(leiste);
        fenster.ShowDialog();
        return ergebnis;
    }
}
