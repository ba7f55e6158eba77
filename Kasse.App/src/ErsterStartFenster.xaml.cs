/*
 * Collects a name and a PIN entered twice to create the first manager account. A second button
 * instead opens the restore window as a modal child.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Kasse.App;

public partial class ErsterStartFenster : Window
{
    public ErsterStartFenster() {
        this.InitializeComponent();
    }

    private void Zurueckspielen(object sender, RoutedEventArgs e) => new WiederherstellenFenster { Owner = this }.ShowDialog();

    private void Anlegen(object sender, RoutedEventArgs e) {
        if (Pin1.Password != Pin2.Password) { MessageBox.Show(this, "Die beiden PINs stimmen nicht überein.", "Hinweis"); return; }
        if (string.IsNullOrWhiteSpace(NameFeld.Text)) { MessageBox.Show(this, "Bitte einen Namen eingeben.", "Hinweis"); return; }

        // The name is trimmed before saving. The dialog result is set only when Hilfen.Versuchen
        // returns true; otherwise the window stays open for another try.
        if (Hilfen.Versuchen(this, () => KassenKontext.Aktuell.Stamm.ErstenChefAnlegen(NameFeld.Text.Trim(), Pin1.Password)))
            DialogResult = true;
    }
}
