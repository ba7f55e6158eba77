/*
 * Handles taps on tile buttons and moving bookings from the current table to another table. A
 * tile's Tag holds either an article number string or a Taste carrying an article number or a
 * command, and is passed on to booking or to command execution. Umsetzen shows a modal dialog
 * asking for the target table and what to move, then calls UmbuchenAufTisch. If no current booking
 * remains afterwards, the table is left and the window closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Kasse.Core.Bestellannahme;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

public partial class KassenFenster : Window
{
    private enum Ansicht
    {
        Seite,
        Liste,
        Suche,
        Sonder,
    }

    private async void KachelGetippt(object sender, RoutedEventArgs e)
    {
        // A missing or unrecognised Tag does nothing; because ArtikelNr is tested first, a Taste
        // with both an article number and a command books the article.
        switch ((sender as Button)?.Tag)
        {
            case string nummer:
                await ArtikelNrBuchen(nummer);
                break;
            case Taste t when t.ArtikelNr is { } n:
                await ArtikelNrBuchen(n);
                break;
            case Taste t when t.Kommando is { } k:
                await KommandoAusfuehren(k);
                break;
        }
    }

    private async Task Umsetzen()
    {
        try
        {
            // Moving needs a booked table; the exception goes to the catch below and is shown as a
            // message.
            if (_k.Aktuell is null) throw new InvalidOperationException("Am Tisch ist nichts gebucht.");
            var stapel = new StackPanel { Margin = new Thickness(16) };
            stapel.Children.Add(Dialog.Titel("Umsetzen", 20));
            stapel.Children.Add(new TextBlock { Text = "Auf welchen Tisch?" });
            var ziel = Dialog.Feld("", 24);
            stapel.Children.Add(ziel);
            var fenster = Dialog.Fenster(this, "Umsetzen", stapel, 520);
            // Stays null when the dialog is closed with Abbrechen or the window frame, which ends
            // the method at the null check below.
            string? art = null;

            stapel.Children.Add(Dialog.Taste("Ganzen Tisch umsetzen", (_, _) =>
                { art = "ganz"; fenster.Close(); }, true).Mit(b => b.Margin = new Thickness(0, 4, 0, 0)));
            stapel.Children.Add(Dialog.Taste("Zeilen auswählen …", (_, _) =>
                { art = "zeilen"; fenster.Close(); }).Mit(b => b.Margin = new Thickness(0, 4, 0, 0)));
            // The guest option appears only while a guest number above zero is selected.
            if (_k.AktuellerGast > 0)
            {
                stapel.Children.Add(Dialog.Taste($"Gast {_k.AktuellerGast} umsetzen",
                    (_, _) => { art = "gast"; fenster.Close(); })
                    .Mit(b => b.Margin = new Thickness(0, 4, 0, 0)));
            }
            stapel.Children.Add(Dialog.Taste("Abbrechen", (_, _) =>
                { fenster.Close(); }).Mit(b => b.Margin = new Thickness(0, 4, 0, 0)));

            fenster.Loaded += (_, _) => ziel.Focus();
            fenster.ShowDialog();
            if (art is null) return;
            // The table number is read only after an option was chosen, so cancelling never
            // validates the field.
            var nach = Hilfen.ZahlLesen(ziel.Text, "Tisch");

            // Welche Zeilen: alle, die eines Gastes, oder frei zu wählende.
            var zeilen = art switch
            {
                "zeilen" => ZeilenWaehlen("Zeilen umsetzen", $"Diese Zeilen kommen auf {GE.Tischname(nach)}.")
                            ?? throw new OperationCanceledException(),
                "gast" => _k.ZeilenDesGastes(_k.AktuellerGast).Where(_k.Stornierbar).Select(p => p.PosNr).ToList(),
                _ => null,
            };
            // A null line list (the "ganz" choice) moves the whole table; otherwise only the
            // listed position numbers move.
            await _k.UmbuchenAufTisch(zeilen, nach);
            // Clears the guest selection, since that guest's lines may now be on another table.
            _k.AktuellerGast = 0;
            if (_k.Aktuell is null)
            {
                // Der Tisch ging mit: raus damit, ihn gibt es nicht mehr.
                SummeZusatz.Text = "Alles auf " + GE.Tischname(nach) + " umgesetzt.";
                // Set before TischVerlassen so the closing handler can tell the table is being
                // left on purpose; reset below if leaving fails, so the next close tries again.
                _verlassen = true;
                await _k.TischVerlassen();
                Close();
            }
        }
        catch (Exception ex) { _verlassen = false; Meldung("Umsetzen", ex.Message); }
    }

    /// <summary>Ein Hinweis als Meldungsfenster.</summary>
    private void Meldung(string titel, string text) => MessageBox.Show(this, text, titel);
}
