/*
 * Handles the checkout window's table commands, voucher sale and redemption, customer assignment,
 * invoicing to account, payment of open invoices, deposit-return bookings, coupons, third-party
 * vouchers, and the switches for price list 2 and tax-free sale. Each handler first collects its
 * input through modal dialogs: Hilfen.Abfragen prompts, Dialog windows, message boxes and the
 * customer and deposit masks. It then passes the booking to the sale object _k, usually inside an
 * Ausfuehren action. Many handlers clear the typed input _eingabe and _letzterBon before booking.
 * Invoicing and third-party voucher payment pass the closed receipt to Abgeschlossen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

public partial class KassenFenster : Window
{
    /// <summary>
    /// Zeilenauswahl: welche stornierbaren Positionen sind gemeint?
    /// null, wenn die Auswahl abgebrochen wird oder nichts gewählt ist.
    /// </summary>
    private IReadOnlyList<int>? ZeilenWaehlen(string titel, string hinweis)
    {
        // Throws rather than returning null when nothing is booked, so a null result always means
        // the selection was cancelled or left empty.
        var vorgang = _k.Aktuell ?? throw new InvalidOperationException("Am Tisch ist nichts gebucht.");
        var liste = new ListBox
        {
            SelectionMode = SelectionMode.Multiple,
            FontSize = 18,
            Height = 380,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Offers only the visible positions that _k.Stornierbar accepts. Each item's Tag holds the
        // position number, which is read back on confirm, and a guest suffix is appended only when
        // the position has a guest.
        foreach (var position in Kassiervorgang.SichtbarePositionen(vorgang).Where(_k.Stornierbar))
            liste.Items.Add(new ListBoxItem
            {
                Tag = position.PosNr,
                Content = $"{position.Menge:0.###} x {position.Text}   {Hilfen.Euro(position.BruttoCent)} €"
                          + (position.Gast is { } gast ? $"   (Gast {gast})" : ""),
                MinHeight = 40,
            });

        var stapel = new StackPanel { Margin = new Thickness(16) };
        stapel.Children.Add(Dialog.Titel(titel));
        stapel.Children.Add(new TextBlock
            { Text = hinweis, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        stapel.Children.Add(liste);
        var fenster = Dialog.Fenster(this, titel, stapel, 640);
        // Stays null unless Übernehmen is pressed, so Abbrechen and closing the window both count
        // as cancelling.
        IReadOnlyList<int>? ergebnis = null;
        var reihe = new UniformGrid { Rows = 1 };
        reihe.Children.Add(Dialog.Taste("Übernehmen", (_, _) =>
        {
            // Casts each Tag back to int, which matches the PosNr stored when the list was filled.
            ergebnis = liste.SelectedItems.Cast<ListBoxItem>().Select(i => (int)i.Tag!).ToList();
            fenster.Close();
        }, true));
        reihe.Children.Add(Dialog.Taste("Abbrechen", (_, _) => fenster.Close()));
        stapel.Children.Add(reihe);
        fenster.ShowDialog();
        // Confirming with no rows selected also returns null, so callers treat it exactly like a
        // cancel.
        return ergebnis is { Count: > 0 } ? ergebnis : null;
    }

    private async System.Threading.Tasks.Task EinzelnAbrechnen()
    {
        // Einzelabrechnung: Aufteilung über die Zeilenauswahl wie beim Tisch. Die ausgewählten Zeilen sind der
        // Warenkorb dieser Person: vom Tisch weg, mit BAR oder KARTE kassieren, der Rest rutscht
        // an den Tisch.
        if (_k.InEinzelabrechnung)
            throw new InvalidOperationException(
                "Die Einzelabrechnung läuft schon: bitte mit BAR oder KARTE kassieren.");
        // A null selection ends here and the split is never started.
        if (ZeilenWaehlen("Einzeln abrechnen",
                "Zeilen des Gastes antippen. Danach mit BAR oder KARTE kassieren, der Rest bleibt am Tisch.")
            is not { } posnrn)
            return;
        await _k.EinzelabrechnungStarten(posnrn);
    }

    private async System.Threading.Tasks.Task ZeileAusserHaus()
    {
        // Acts on the row currently marked, and throws when none is marked.
        var position = Bezugszeile() ?? throw new InvalidOperationException("Bitte eine Zeile markieren.");
        await _k.ZeileAusserHaus(position.PosNr);
    }

    private async System.Threading.Tasks.Task Uebergeben()
    {
        if (_k.Aktuell is null)
            throw new InvalidOperationException("Am Tisch ist nichts gebucht.");
        // The ownership check below compares the owner's display name with the logged-in user's
        // display name.
        var kellner = K.Angemeldet;
        // A table that has an owner can be handed over only by that owner or by a user with
        // DarfAlleTische. A table without an owner passes this check for anyone.
        if (_k.Aktuell.TischKellner is { } inhaber && inhaber != kellner.Anzeige && !kellner.DarfAlleTische)
            throw new UnauthorizedAccessException("Nur der eigene Tisch kann übergeben werden.");
        var stapel = new StackPanel { Margin = new Thickness(16) };
        stapel.Children.Add(Dialog.Titel("Tisch übergeben an"));
        var fenster = Dialog.Fenster(this, "Tisch übergeben", stapel, 460);
        // gewaehlt separates "closed without choosing" from "chose free for every waiter". In the
        // second case ziel deliberately stays null.
        string? ziel = null;
        var gewaehlt = false;
        // Offers active users with the sell right, leaving out the current owner. Each button's
        // lambda captures its own b, because a foreach variable is fresh on every pass.
        foreach (var b in K.Stamm.Bediener().Where(b => b.Aktiv && b.Darf(Recht.Verkaufen)
                                                          && b.Anzeige != _k.Aktuell.TischKellner))
            stapel.Children.Add(Dialog.Taste(b.Anzeige, (_, _) =>
                { ziel = b.Anzeige; gewaehlt = true; fenster.Close(); }).Mit(x => x.Margin = new Thickness(0, 3, 0, 0)));
        stapel.Children.Add(Dialog.Taste("frei für jeden Kellner",
            (_, _) => { gewaehlt = true; fenster.Close(); }).Mit(x => x.Margin = new Thickness(0, 3, 0, 0)));
        fenster.ShowDialog();
        if (!gewaehlt)
            return;
        // A null ziel releases the table to every waiter, and the status line below reports which
        // case happened.
        _k.TischUebergeben(ziel);
        SummeZusatz.Text = ziel is null ? "Tisch ist frei für jeden Kellner." : $"Tisch gehört jetzt {ziel}.";
        // Nothing else is awaited here. This only keeps the method usable as an async action for
        // Ausfuehren.
        await System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>Gastro-Kommandotasten. Ohne Tisch gibt es nur eine Fehlermeldung.</summary>
    private async System.Threading.Tasks.Task GastroKommando(string wort)
    {
        // _tisch being null means the window runs without table service, so every gastro command
        // is refused with one message.
        if (_tisch is null)
        {
            Hilfen.Fehler(this, new InvalidOperationException("Diese Taste gibt es nur in der Gastronomie (Tischbetrieb)."));
            return;
        }
        // Any word not listed falls through and does nothing.
        switch (wort)
        {
            // Rückkehr zur Tischübersicht
            case "TISCH":
                Close();
                break;
            case "KUEBON":
                await Ausfuehren(KuechenbonDrucken);
                break;
            case "ZWIBON":
                await Ausfuehren(Zwischenbon);
                break;
            case "KUEINFO":
                await Ausfuehren(Kuecheninfo);
                break;
            case "GASTZAEHLER":
                await Ausfuehren(Gaeste);
                break;
            case "GAST+":
                // The guest counter is clamped to 0 to 99. At 99, GAST+ stays at 99; at 0, GAST-
                // stays at 0. Anzeigen refreshes the display after each change.
                _k.AktuellerGast = Math.Min(99, _k.AktuellerGast + 1);
                Anzeigen();
                break;
            case "GAST-":
                _k.AktuellerGast = Math.Max(0, _k.AktuellerGast - 1);
                Anzeigen();
                break;
            case "GASTFILTERAUS":
                // Resets the guest counter to 0, the same lower bound GAST- stops at.
                _k.AktuellerGast = 0;
                Anzeigen();
                break;
            case "EGASTPOS":
                await Ausfuehren(GastZuordnen);
                break;
            case "EGASTZAHLEN":
                await Ausfuehren(EinzelnAbrechnen);
                break;
            case "GASTUMS":
                await Ausfuehren(Umsetzen);
                break;
            case "AUSSER_HAUS":
                await Ausfuehren(ZeileAusserHaus);
                break;
            case "ALLESAUSSERHAUS":
                await Ausfuehren(() => _k.AllesAusserHaus());
                break;
            case "TISCHUEBERGABE":
                await Ausfuehren(Uebergeben);
                break;
            case "POSSPLIT":
                await Ausfuehren(ZeileAufteilen);
                break;
            case "TRINKGELD":
                await Ausfuehren(() => Trinkgeld(false));
                break;
            case "TRINKGELDAG":
                await Ausfuehren(() => Trinkgeld(true));
                break;
        }
    }

    /// <summary>
    /// Gutschein ausgeben: Wert und Nummer abfragen. Bleibt die Nummer leer, vergibt die Kasse eine.
    /// </summary>
    private async void GutscheinAusgeben(object sender, RoutedEventArgs e)
    {
        // Checks the permission before any dialog opens, so an unauthorised user is never asked
        // for a value.
        if (!K.Darf(Recht.Gutscheine))
        {
            Hilfen.Fehler(this, new UnauthorizedAccessException("Für Gutscheine fehlt die Berechtigung."));
            return;
        }
        var voreinstellung = "";
        // Prefills the value from typed input. If BetragAusEingabe rejects it with an
        // ArgumentException, the prompt simply starts empty.
        if (_eingabe.Length > 0)
            try { voreinstellung = Hilfen.Euro(BetragAusEingabe()); }
            catch (ArgumentException) { }
        var wert = Hilfen.Abfragen(this, "Gutschein ausgeben", "Wert des Gutscheins in Euro:", voreinstellung);
        // Cancelling either prompt aborts. An empty number entry is not treated as a cancel and is
        // passed on as entered.
        if (wert is null) return;
        var nummer = Hilfen.Abfragen(this, "Gutschein ausgeben",
            "Gutscheinnummer (z. B. vom vorgedruckten Gutschein scannen).\nLeer lassen: die Kasse vergibt eine Nummer.", "");
        if (nummer is null) return;
        await Ausfuehren(async () =>
        {
            // Parses the amount only inside the action, after both prompts are answered. A
            // malformed value therefore surfaces there, not before the number is asked.
            var betrag = Hilfen.CentLesen(wert, "Gutscheinwert");
            _eingabe = "";
            _letzterBon = null;
            await _k.GutscheinVerkaufen(betrag, nummer, K.Angemeldet?.Anzeige);
        });
    }

    /// <summary>
    /// Gutschein einlösen: Nummer abfragen, Restwert prüfen und den Betrag abziehen.
    /// Vorgeschlagen wird der offene Rest, höchstens der Restwert des Gutscheins.
    /// </summary>
    private async void GutscheinEinloesen(object sender, RoutedEventArgs e)
    {
        if (_k.Aktuell is null)
        {
            Hilfen.Fehler(this, new InvalidOperationException("Bitte zuerst die Artikel buchen, dann den Gutschein einlösen."));
            return;
        }
        // Prefills the number only when the typed input is all digits. Empty input also passes
        // this test and yields an empty prefill.
        var eingegeben = _eingabe.All(char.IsDigit) ? _eingabe : "";
        var nummer = Hilfen.Abfragen(this, "Gutschein einlösen", "Gutscheinnummer eintippen oder scannen:", eingegeben);
        // Unlike the sale, a blank number aborts the redemption.
        if (string.IsNullOrWhiteSpace(nummer)) return;
        long verfuegbar;
        try
        {
            // Any lookup error is shown and ends the redemption before the amount prompt.
            verfuegbar = _k.GutscheinVerfuegbar(nummer.Trim());
        }
        catch (Exception ex)
        {
            Hilfen.Fehler(this, ex);
            return;
        }
        // Suggests the smaller of the voucher balance and the open amount, with a negative open
        // amount counted as 0. For example, balance 5000 and open 3200 suggests 3200; open 8000
        // suggests 5000; open -100 suggests 0.
        var rest = Math.Min(verfuegbar, Math.Max(0, _k.OffenCent));
        var betrag = Hilfen.Abfragen(this, "Gutschein einlösen",
            $"Restwert des Gutscheins: {Hilfen.Euro(verfuegbar)} €\nOffen: {Hilfen.Euro(_k.OffenCent)} €\n\nEinzulösender Betrag:",
            Hilfen.Euro(rest));
        if (betrag is null) return;
        await Ausfuehren(() =>
        {
            _eingabe = "";
            // Trims the number again, so the redemption uses the same number as the lookup.
            _k.GutscheinEinloesen(nummer.Trim(), Hilfen.CentLesen(betrag, "Betrag"));
            return Task.CompletedTask;
        });
    }

    /// <summary>Kunde über die Kundenmaske auswählen; hat er Rabatt, wird der Kundenrabatt angeboten.</summary>
    private async void KundeWaehlen(object sender, RoutedEventArgs e) => await KundeWaehlenAufgabe();

    private async Task KundeWaehlenAufgabe()
    {
        // The "is { } maske" pattern always matches a new object and only names it. The branch
        // runs only if the dialog returns true and Gewaehlt is set. Otherwise the else branch
        // refreshes the customer line.
        if (new KundenFenster(true) { Owner = this } is { } maske
            && maske.ShowDialog() == true
            && maske.Gewaehlt is { } gewaehlt)
            await Ausfuehren(async () =>
            {
                await _k.KundeSetzen(gewaehlt.Nummer, K.Angemeldet?.Anzeige);
                _letzterBon = null;
                // Offers the discount only when the customer has a positive rate, the user holds
                // the Rabatt right, an order exists with a positive sum, and the user answers Yes.
                if (gewaehlt.RabattProzent > 0 && K.Darf(Recht.Rabatt) && _k.Aktuell is { } vor
                    && vor.SummeCent > 0
                    && MessageBox.Show(this,
                           $"{gewaehlt.Anzeige} erhält {gewaehlt.RabattProzent:0.##} % Kundenrabatt.\n\nJetzt auf den Bon geben?",
                           "Kundenrabatt", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    _k.RabattBon(gewaehlt.RabattProzent, null);
            });
        else
            KundeAnzeigen();
    }

    /// <summary>
    /// async void, so KundeInfo can start it without awaiting.
    /// </summary>
    private async void KundeEntfernen() =>
        await Ausfuehren(() => _k.KundeSetzen(null, K.Angemeldet?.Anzeige));

    /// <summary>
    /// Anzeige: was ist dem Bon zugeordnet, was steht offen.
    /// </summary>
    private void KundeInfo(object sender, RoutedEventArgs e)
    {
        // Without a customer on the receipt there is nothing to show.
        if (_k.Kunde is not { } k)
        {
            Hilfen.Fehler(this, new InvalidOperationException("Dem Bon ist kein Kunde zugeordnet."));
            return;
        }
        // Settled items are read too, so the customer's settled invoices are listed as well.
        var offen = K.Stamm.OffenePosten(auchErledigte: true).Where(o => o.KundeNr == k.Nummer).ToList();
        // Builds the text from the address lines, then only the optional fields that are set.
        // Bonus points appear only when BonusPunkteJeEuro is above 0. The count, the sum and the
        // list all cover every item returned by the query above.
        var meldung = string.Join("\n", k.Anschrift()) + "\n\n"
                      + (k.Telefon is null ? "" : $"Telefon: {k.Telefon}\n")
                      + (k.Email is null ? "" : $"E-Mail: {k.Email}\n")
                      + (k.UstId is null ? "" : $"USt-IdNr.: {k.UstId}\n")
                      + (k.RabattProzent > 0 ? $"Kundenrabatt: {k.RabattProzent:0.##} %\n" : "")
                      + (K.Stamm.KassenEinstellungen().BonusPunkteJeEuro <= 0 ? ""
                          : $"Bonuspunkte: {K.Stamm.Bonuspunkte(k.Nummer)}\n")
                      + $"Rechnung erlaubt: {(k.RechnungErlaubt ? $"ja, Zahlungsziel {k.ZahlungszielTage} Tage" : "nein")}\n"
                      + (k.Bemerkung is null ? "" : $"\nBemerkung: {k.Bemerkung}\n")
                      + $"\nOffene Rechnungen: {offen.Count}"
                      + (offen.Count == 0 ? "" : $", zusammen {Hilfen.Euro(offen.Sum(o => o.OffenCent))} €\n"
                          + string.Join("\n", offen.Select(o =>
                              $"  {o.RechnungsNr}  fällig {o.Faellig:dd.MM.yyyy}  offen {Hilfen.Euro(o.OffenCent)} €")));
        // The default button is No, so pressing Enter by accident keeps the customer on the
        // receipt.
        if (MessageBox.Show(this, meldung + "\n\nKunde vom Bon entfernen?",
                $"Kunde {k.Anzeige}", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No)
            == MessageBoxResult.Yes)
            KundeEntfernen();
    }

    /// <summary>Die Kundenzeile zeigt den Kunden am Bon. Leer heisst: keiner am Bon.</summary>
    private void KundeAnzeigen() => KundeFeld.Text = _k.Kunde?.Anzeige ?? "";

    private async void RechnungAbschliessen(object sender, RoutedEventArgs e)
    {
        // Ignores the click when nothing is booked or another action is still busy.
        if (_k.Aktuell is null || _beschaeftigt) return;
        // Opens customer selection when no customer is set. The check is repeated afterwards
        // because the user may cancel it.
        if (_k.Kunde is null)
            // Kundenauswahl zuerst
            await KundeWaehlenAufgabe();
        if (_k.Kunde is null) return;
        if (MessageBox.Show(this, $"{Hilfen.Euro(_k.OffenCent)} € auf Rechnung an {_k.Kunde.Anzeige}?", "Rechnung",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Keeps the customer in a local variable before booking, so the company check below uses
        // the customer the invoice was issued to.
        var kunde = _k.Kunde;
        await Ausfuehren(async () =>
        {
            // Abgeschlossen runs before any output dialog, so the receipt is finished even if the
            // user declines every export.
            var bon = await _k.Rechnung();
            Abgeschlossen(bon);
            // The invoice number shown and passed to the e-invoice and A4 output comes from the
            // first position of type Forderungsentstehung; First throws if the closed receipt has none.
            var rechnungsNr = bon.Positionen.First(p => p.GvTyp == GvTyp.Forderungsentstehung).Herkunft;
            // Ab 2027/2028: ist der Kunde ein Unternehmen und liegt der Brutto-Betrag ueber
            // 250 EUR, so ist spaetestens dann eine E-Rechnung vorgeschrieben. Die Kasse bietet
            // hier die strukturierte Form direkt am Bon an - der Bediener entscheidet.
            if (!string.IsNullOrWhiteSpace(kunde.Firma) && bon.SummeCent > 25000)
            {
                // Reached only when Firma is non-blank and SummeCent is strictly above 25000
                // cents. Exactly 25000 takes the plain A4 branch. This prompt defaults to Yes.
                if (MessageBox.Show(this,
                        $"Rechnung {rechnungsNr} ist angelegt.\n\nDer Kunde ist ein Unternehmen und der Betrag liegt über 250 €. Hierfür ist (spätestens ab 2027/2028) eine E-Rechnung vorgeschrieben.\n\nJetzt als E-Rechnung (XRechnung) speichern?",
                        "Rechnung", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                    RechnungsAusgabe.XRechnungSpeichern(this, rechnungsNr);
                // The A4 print is offered whichever answer was given to the e-invoice question.
                if (MessageBox.Show(this, "Zusätzlich als A4-Rechnung drucken?", "Rechnung",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    RechnungsAusgabe.Drucken(this, rechnungsNr);
            }
            else if (MessageBox.Show(this, $"Rechnung {rechnungsNr} ist angelegt.\n\nJetzt als A4-Rechnung drucken?",
                         "Rechnung", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                RechnungsAusgabe.Drucken(this, rechnungsNr);
        });
    }

    /// <summary>Offene Kundenrechnung bezahlen.</summary>
    private async void ForderungKassieren()
    {
        // false limits the list to unsettled items. With a customer on the receipt, only that
        // customer's invoices remain.
        var offene = K.Stamm.OffenePosten(false);
        if (_k.Kunde is { } kunde)
            offene = offene.Where(o => o.KundeNr == kunde.Nummer).ToList();
        if (offene.Count == 0)
        {
            Hilfen.Fehler(this, new InvalidOperationException("Es gibt keine offenen Rechnungen."));
            return;
        }
        // Lists at most the first 15 invoices. When exactly one exists, its number is prefilled.
        var liste = string.Join("\n", offene.Take(15)
            .Select(o => $"{o.RechnungsNr}   Kunde {o.KundeNr}   offen {Hilfen.Euro(o.OffenCent)} €"));
        var nummer = Hilfen.Abfragen(this, "Rechnung bezahlen", $"Offene Rechnungen:\n{liste}\n\nRechnungsnummer:",
            offene.Count == 1 ? offene[0].RechnungsNr : "");
        if (string.IsNullOrWhiteSpace(nummer)) return;
        // Looks up the typed number directly in the master data. It is not checked against the
        // filtered list shown above.
        var posten = K.Stamm.OffenerPosten(nummer);
        if (posten is null)
        {
            Hilfen.Fehler(this, new InvalidOperationException($"Rechnung {nummer} ist unbekannt."));
            return;
        }
        // Prefills the full open amount of the chosen invoice.
        var betrag = Hilfen.Abfragen(this, "Rechnung bezahlen", $"Offen: {Hilfen.Euro(posten.OffenCent)} €\nBetrag:",
            Hilfen.Euro(posten.OffenCent));
        if (betrag is null) return;
        await Ausfuehren(async () =>
        {
            _letzterBon = null;
            await _k.ForderungKassieren(posten.RechnungsNr, Hilfen.CentLesen(betrag, "Betrag"), K.Angemeldet?.Anzeige);
        });
    }

    /// <summary>
    /// Preisliste 2 ein- oder ausschalten.
    /// </summary>
    private void PreislisteUmschalten()
    {
        // Flips price list 2 for the sale, and Anzeigen redraws the screen with the new state.
        _k.Preisliste2 = !_k.Preisliste2;
        Anzeigen();
    }

    /// <summary>
    /// Die markierte Zeile auf VK 2 setzen.
    /// </summary>
    private async System.Threading.Tasks.Task Vk2Setzen() =>
        await Ausfuehren(async () =>
        {
            // Without a marked row the action throws before anything is changed.
            var position = Bezugszeile() ?? throw new InvalidOperationException("Bitte eine Zeile markieren.");
            await _k.Vk2Setzen(position.PosNr);
        });

    /// <summary>
    /// Kommandotasten auf Funktionstasten F1 bis F11: eine Taste mit hinterlegtem Kommando wird
    /// genau wie ihr Wortkommando ausgefuehrt.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> FunktionstasteAusfuehren(System.Windows.Input.Key taste)
    {
        // Relies on F1 to F11 being consecutive values of the WPF Key enum. F12 and all other keys
        // return false and are left to the caller.
        if (taste < System.Windows.Input.Key.F1 || taste > System.Windows.Input.Key.F11)
            return false;
        var kommandos = K.Stamm.KassenEinstellungen().FTasten;
        // Looks up the key by its enum name, such as "F5". A missing or blank entry returns false,
        // as if no command were assigned.
        if (!kommandos.TryGetValue(taste.ToString(), out var kommando) || string.IsNullOrWhiteSpace(kommando))
            return false;
        // Runs the stored word through the same path as a typed command, then reports the key as
        // handled.
        await KommandoAusfuehren(kommando);
        return true;
    }

    /// <summary>Umsatzsteuerfreien Verkauf umschalten (MwSt-Knopf). Ausschalten ist stets ohne Rueckfrage.</summary>
    private void UstFreiUmschalten()
    {
        // Switching on needs confirmation. Switching off skips the prompt because the condition
        // short-circuits when UstFrei is already true.
        if (!_k.UstFrei && MessageBox.Show(this,
                "Umsatzsteuerfreier Verkauf (z. B. Ausfuhr ins Drittland):\nFolgende Artikel werden netto ohne Steuer gebucht.\n\nNur mit Ausfuhrnachweis zulässig. Einschalten?",
                "Steuerfrei", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _k.UstFrei = !_k.UstFrei;
        Anzeigen();
    }

    /// <summary>Leergutbetrag buchen: eingetippt oder vom Leergutbon gescannt.</summary>
    private async void Leergut(object sender, RoutedEventArgs e)
    {
        var voreinstellung = "";
        if (_eingabe.Length > 0)
            try { voreinstellung = Hilfen.Euro(BetragAusEingabe()); }
            catch (ArgumentException) { }
        var betrag = Hilfen.Abfragen(this, "Leergut", "Leergutbetrag in Euro (oder Leergutbon scannen):", voreinstellung);
        // A blank or cancelled entry aborts without booking.
        if (string.IsNullOrWhiteSpace(betrag)) return;
        await Ausfuehren(async () =>
        {
            // Checks the sell right inside the action, after the amount has been entered.
            Pruefe(Recht.Verkaufen);
            _eingabe = "";
            _letzterBon = null;
            // Tries the input first as a scanned deposit-return receipt code. Only when
            // LeergutbonBetrag returns null is it parsed as a euro amount.
            var cent = Kassiervorgang.LeergutbonBetrag(betrag.Trim()) ?? Hilfen.CentLesen(betrag, "Leergut");
            await _k.LeergutBuchen(cent, K.Angemeldet?.Anzeige);
        });
    }

    /// <summary>Leergut nach Sorten buchen: die Maske liefert Sorte und Anzahl.</summary>
    private async void LeergutKisten(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<(Leergutsorte Sorte, int Anzahl)>? wahl;
        try
        {
            // Any error while reading the configured sorts or showing the mask is reported, and
            // nothing is booked.
            wahl = LeergutMaske.Zeigen(this, Leergutsorte.Lesen(K.Stamm.KassenEinstellungen().Leergutsorten));
        }
        catch (Exception ex)
        {
            Hilfen.Fehler(this, ex);
            return;
        }
        // Cancelling the mask puts focus back on the search field.
        if (wahl is null)
        {
            Suchfeld.Focus();
            return;
        }
        await Ausfuehren(async () =>
        {
            Pruefe(Recht.Verkaufen);
            _eingabe = "";
            _letzterBon = null;
            // Books one entry per sort and count pair, awaiting each in order.
            foreach (var (sorte, anzahl) in wahl)
                await _k.LeergutSorteBuchen(sorte, anzahl, K.Angemeldet?.Anzeige);
        });
    }

    /// <summary>Rabattcoupon: Code abfragen und einlösen.</summary>
    private async void Coupon(object sender, RoutedEventArgs e)
    {
        // A blank or cancelled code does nothing. Otherwise the trimmed code is redeemed.
        var code = Hilfen.Abfragen(this, "Rabattcoupon", "Coupon-Code eintippen oder scannen:", "");
        if (!string.IsNullOrWhiteSpace(code))
            await CouponEinloesen(code.Trim());
    }

    /// <summary>Coupon am Bon einlösen.</summary>
    private async System.Threading.Tasks.Task CouponEinloesen(string code) =>
        await Ausfuehren(() =>
        {
            // Passes today's local date along with the code.
            _k.CouponEinloesen(code, DateOnly.FromDateTime(DateTime.Today));
            return System.Threading.Tasks.Task.CompletedTask;
        });

    /// <summary>Bezahlung mit einem Fremdgutschein: Name und Wert abfragen, vorgeschlagen wird
    /// der offene Betrag.</summary>
    private async void Fremdgutschein(object sender, RoutedEventArgs e)
    {
        // Same guard as invoicing: no order, or an action already busy, ends here.
        if (_k.Aktuell is null || _beschaeftigt) return;
        var name = Hilfen.Abfragen(this, "Fremdgutschein", "Welcher Gutschein (z. B. Stadtgutschein, Partner)?", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The prompt shows the open amount and prefills it as the voucher value.
        var betrag = Hilfen.Abfragen(this, "Fremdgutschein", "Wert des Gutscheins (offen " + Hilfen.Euro(_k.OffenCent) + " €):",
            Hilfen.Euro(_k.OffenCent));
        if (betrag is null) return;
        await Ausfuehren(async () =>
        {
            // Passes only a non-null receipt from FremdgutscheinZahlen to Abgeschlossen. A null
            // result leaves the sale on screen.
            var bon = await _k.FremdgutscheinZahlen(name, Hilfen.CentLesen(betrag, "Betrag"));
            if (bon is not null)
                Abgeschlossen(bon);
        });
    }
}
