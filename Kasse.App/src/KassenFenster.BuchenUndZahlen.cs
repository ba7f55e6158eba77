/*
 * Handles the cash register window's input and sale actions: scanned or typed text, line edits
 * (quantity, void, discount, extra text), parking, returns, and cash or card payment with receipt
 * output afterwards. Scanned or typed text goes through SucheAusfuehren, which tries a fixed
 * sequence of recognizers and stops at the first match: quantity prefix, receipt barcode, deposit
 * voucher, customer card, coupon, weight label, article, typed command, and finally a result list.
 * The handlers share four fields: _eingabe (keypad buffer), _menge (pending quantity), _rueckgabe
 * (return mode) and _letzterBon (last finished transaction). Most actions run inside Ausfuehren
 * and report failures by throwing, and Pruefe turns a missing right into an
 * UnauthorizedAccessException. The keyboard handler maps F12 to cash payment, F1–F11 to function
 * keys, Enter to search, Esc to a full reset and numpad * to the quantity key.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App
{
    /// <summary>Das Kassenfenster: Touch- und Tastaturbedienung.</summary>
    public partial class KassenFenster : Window
    {
        /// <summary>Suche, Artikelnummer oder Strichcode + Enter.</summary>
        private async Task SucheAusfuehren(string text, bool ausZiffernblock = false)
        {
            // Trimmed first, so input that is empty or only whitespace ends here with no message.
            text = text.Trim();
            if (text.Length == 0)
                return;
            // A leading star changes the quantity of the reference line instead of searching:
            // "*2,5" passes "2,5" to MengeSetzen. A lone "*" has length 1 and falls through to the
            // other checks.
            if (text.StartsWith('*') && text.Length > 1) // "*2" oder "*2,5" = Menge
            {
                // The keypad buffer is cleared only when the text came from it; the search box is
                // cleared either way. Every branch below repeats this pair before it acts.
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                await MengeSetzen(text[1..]);
                return;
            }
            // "3*" vor dem Strichcode = Menge, dann geht's weiter.
            var stern = text.IndexOf('*');
            // A star after the first character means a quantity prefix: "3*4006381333931" sets
            // _menge to 3, and the text after the star is processed further.
            if (stern > 0)
            {
                try
                {
                    // MengeLesen rejects an invalid quantity with ArgumentException; the error is
                    // shown and both inputs stay as typed, so they can be corrected.
                    _menge = Kassiervorgang.MengeLesen(text[..stern]);
                }
                catch (ArgumentException ex)
                {
                    Hilfen.Fehler(this, ex);
                    return;
                }
                text = text[(stern + 1)..].Trim();
                // Input such as "3*" with nothing after the star only stores the pending quantity
                // for the next article and refreshes the display.
                if (text.Length == 0)
                {
                    if (ausZiffernblock)
                        _eingabe = "";
                    Suchfeld.Clear();
                    Anzeigen();
                    return;
                }
            }
            // Bon-Barcode: nicht zahlen – die Rückgabe zu diesem Bon aufrufen.
            if (Belegdruck.BonAusBarcode(text) is { } bonBarcode)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                // The receipt number is formatted with the invariant culture, so the return dialog
                // gets plain digits regardless of the UI culture.
                RueckgabeZuBon(bonBarcode.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            // Leergutbon: Pfand gutschreiben.
            if (Kassiervorgang.LeergutbonBetrag(text) is { } leergut)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                await Ausfuehren(async () =>
                {
                    Pruefe(Recht.Verkaufen);
                    // A booking starts or continues an open receipt, so the remembered finished
                    // transaction is dropped. The print-on-request actions then fall back to
                    // K.Vorgaenge.LetzterAbgeschlossener().
                    _letzterBon = null;
                    await _k.LeergutBuchen(leergut, K.Angemeldet?.Anzeige);
                });
                return;
            }
            // Kundenkarte: Vergünstigung einbuchen.
            if (K.Stamm.KundeZurKarte(text) is not null)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                await Ausfuehren(async () =>
                {
                    _letzterBon = null;
                    await _k.KundenkarteScannen(text, K.Angemeldet?.Anzeige);
                });
                return;
            }
            // Rabatt-/Gutscheincoupons (nur während eines Bons) werden vor den anderen 13stelligen Codes erkannt.
            if (K.Stamm.Rabattcoupon(text) is not null && _k.Aktuell is not null)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                await CouponEinloesen(text);
                return;
            }
            // Gewichtsetiketten (13stellig), sofern die Kasseneinstellungen sie lesen können.
            if (text.Length == 13 && text.All(char.IsDigit) && K.Stamm.KassenEinstellungen().WaageLesen(text) is not null)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                await Ausfuehren(async () =>
                {
                    Pruefe(Recht.Verkaufen);
                    _letzterBon = null;
                    await _k.WaageBuchen(text, K.Stamm.KassenEinstellungen(), K.Angemeldet?.Anzeige);
                    // The pending quantity is reset only after WaageBuchen returns; if it throws,
                    // this line is not reached and _menge stays set.
                    _menge = null;
                });
                return;
            }
            // The article lookup runs before the command check, so an article whose number or code
            // equals a command word is booked instead of running the command.
            var sofort = _k.Finden(text);
            // Eingetippte Kommandos: Existiert ein Artikel zu diesem Text, hat er Vorrang.
            if (sofort is null && text == text.ToUpperInvariant() && text.Any(char.IsLetter)
                && TastenBefehl.Deuten(text) is { } bef && bef.Art != BefehlArt.Unbekannt)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                await KommandoAusfuehren(text);
                return;
            }
            if (sofort is not null)
            {
                if (ausZiffernblock)
                    _eingabe = "";
                Suchfeld.Clear();
                // The article's PreiseingabeAnKasse flag is passed as ArtikelBuchen's second
                // argument, and focus returns to the search box for the next scan.
                await ArtikelBuchen(sofort, sofort.PreiseingabeAnKasse);
                Suchfeld.Focus();
                return;
            }
            // Sonst: Trefferliste der aktiven Artikel.
            var treffer = K.Stamm.Suchen(text).Where(a => a.Aktiv).Take(500).ToList();
            // On no hit the error names the text, and neither the keypad buffer nor the search box
            // is cleared.
            if (treffer.Count == 0)
            {
                Hilfen.Fehler(this, new ArgumentException($"Kein Artikel zu „{text}“ gefunden."));
                return;
            }
            if (ausZiffernblock)
                _eingabe = "";
            // The search is remembered before the result list replaces the current view.
            SucheMerken();
            ListeZeigen(treffer, null, Ansicht.Suche);
            Anzeigen();
        }

        /// <summary>Die Zeile, mit der gearbeitet wird: die markierte, sonst die letzte Artikelzeile.</summary>
        private Position? Bezugszeile() => (Positionen.SelectedItem as Zeile)?.P ?? _k.LetzteArtikelzeile();

        /// <summary>
        /// Sets an absolute quantity on the reference line, taking the sign from the line rather
        /// than from the input.
        /// </summary>
        private async Task MengeSetzen(string text)
        {
            await Ausfuehren(async () =>
            {
                // Errors are raised as exceptions inside the Ausfuehren delegate instead of being
                // shown directly.
                var zeile = Bezugszeile() ?? throw new ArgumentException("Es gibt noch keine Zeile, deren Menge geändert werden kann.");
                // Lines that Stornierbar rejects, such as lines that are not article lines, cannot
                // have their quantity changed.
                if (!_k.Stornierbar(zeile))
                    throw new InvalidOperationException("Bitte eine Artikelzeile markieren.");
                // A leading minus is stripped, and a return line (negative quantity) gets a
                // negative value. Example: a line at −2 with input "1" gives −1.
                var neu = Kassiervorgang.MengeLesen(text.TrimStart('-'));
                if (zeile.Menge < 0)
                    neu = -neu;
                // Only a smaller amount counts as a partial void and needs the line-void right; raising
                // the amount needs no extra right here.
                if (Math.Abs(neu) < Math.Abs(zeile.Menge))
                {
                    // Absolute values are compared, so 3 → 1 (or −3 → −1) is a partial void, while
                    // 1 → 3 passes with no check.
                    Pruefe(Recht.Sofortstorno); // Teilstorno: wie ein Artikelstorno behandelt
                    // Lines already reported to the kitchen or with a signed order also need
                    // Nachstorno to be reduced.
                    if ((zeile.KuecheGemeldet || zeile.BestellungSigniert) && !K.Darf(Recht.Nachstorno))
                        throw new UnauthorizedAccessException("Diese Zeile ist schon an die Küche gemeldet. Die Menge verringern (Teilstorno) darf nur, wer stornieren darf (Schichtleiter oder Chef).");
                }
                await _k.MengeAendern(zeile.PosNr, neu);
            });
        }

        /// <summary>Sonderartikel: Preis und Warengruppe werden an der Kasse eingegeben.</summary>
        private async void Sonderartikel(object sender, RoutedEventArgs e)
        {
            // A non-empty keypad buffer is offered as the suggested price. An unreadable buffer
            // leaves the suggestion empty instead of showing an error.
            var einst = K.Stamm.KassenEinstellungen();
            var vorschlag = "";
            if (_eingabe.Length > 0)
            {
                try { vorschlag = Hilfen.Euro(BetragAusEingabe()); } catch (ArgumentException) { }
            }
            var eingabe = SonderartikelDialog.Zeigen(this, vorschlag, einst);
            // On cancel, the keypad buffer, pending quantity and return mode are all kept.
            if (eingabe is null)
            {
                Suchfeld.Focus();
                return;
            }
            await Ausfuehren(async () =>
            {
                Pruefe(Recht.Verkaufen);
                // In return mode a special article is booked negative, which needs the return right
                // as well as the booking right.
                if (_rueckgabe)
                    Pruefe(Recht.Retoure);
                // The quantity is the pending value or 1, negated in return mode: _menge 2 in
                // return mode books −2.
                var menge = (_menge ?? 1m) * (_rueckgabe ? -1 : 1);
                _letzterBon = null;
                await _k.SonderartikelBuchen(eingabe.Text, eingabe.PreisCent, eingabe.Kategorie, menge, K.Angemeldet?.Anzeige);
                // The input state is reset only after the booking succeeded; on an exception it
                // stays for another attempt.
                _eingabe = "";
                _menge = null;
                _rueckgabe = false;
            });
        }

        private async void PlusEins(object sender, RoutedEventArgs e)
        {
            await Ausfuehren(async () =>
            {
                var zeile = Bezugszeile() ?? throw new ArgumentException("Es gibt noch keine Zeile.");
                if (!_k.Stornierbar(zeile))
                    throw new InvalidOperationException("Bitte eine Artikelzeile markieren.");
                // The magnitude grows by one away from zero: 2 → 3, −2 → −3. On a return line this
                // adds one more returned unit.
                await _k.MengeAendern(zeile.PosNr, zeile.Menge + (zeile.Menge < 0 ? -1 : 1));
            });
        }

        private async void Storno(object sender, RoutedEventArgs e)
        {
            // With no open receipt the button does nothing and shows no message.
            if (_k.Aktuell is null)
                return;
            await Ausfuehren(async () =>
            {
                // The right is checked before the line is resolved, so a user without it gets the
                // permission message even when no line exists.
                Pruefe(Recht.Sofortstorno);
                var zeile = Bezugszeile() ?? throw new ArgumentException("Bitte die Zeile markieren, die entfernt werden soll.");
                if (!_k.Stornierbar(zeile))
                    throw new InvalidOperationException("Pfand wird zusammen mit dem Artikel entfernt. Bitte die Artikelzeile markieren.");
                // Same kitchen rule as for reducing a quantity in MengeSetzen.
                if ((zeile.KuecheGemeldet || zeile.BestellungSigniert) && !K.Darf(Recht.Nachstorno))
                    throw new UnauthorizedAccessException("Diese Zeile ist schon an die Küche gemeldet. Storno nur mit Berechtigung (Schichtleiter oder Chef).");
                await _k.Stornieren(zeile.PosNr);
            });
        }

        /// <summary>Schaltet den Rückgabemodus um (nächste Ware reduziert den Bon).</summary>
        private void Rueckgabe(object sender, RoutedEventArgs e) => Hilfen.Versuchen(this, () =>
        {
            // Only switching return mode on needs the return right; switching it off is always
            // allowed.
            if (!_rueckgabe)
                Pruefe(Recht.Retoure);
            // The flag is toggled and the display refreshed so the mode is visible.
            _rueckgabe = !_rueckgabe;
            Anzeigen();
        });

        private async void BonAbbrechen(object sender, RoutedEventArgs e)
        {
            if (_k.Aktuell is null)
                return;
            await Ausfuehren(async () =>
            {
                Pruefe(Recht.Bonabbruch);
                // Confirmation is asked only after the permission check. Answering No leaves the
                // delegate without aborting.
                if (MessageBox.Show(this, "Den ganzen Bon abbrechen? Der Abbruch wird signiert und bleibt im Journal.",
                    "Bon abbrechen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The abort reason passed to Abbrechen is a fixed text.
                await _k.Abbrechen("Abbruch durch Bediener");
            });
        }

        private async void RabattPosition(object sender, RoutedEventArgs e)
        {
            // Line and right are checked up front, so the discount dialog opens only when both are
            // present.
            var zeile = Bezugszeile();
            if (zeile is null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Bitte zuerst einen Artikel buchen oder eine Zeile markieren."));
                return;
            }
            if (!K.Darf(Recht.Rabatt))
            {
                Hilfen.Fehler(this, new UnauthorizedAccessException("Für Rabatte fehlt die Berechtigung."));
                return;
            }
            // The dialog gets the line's gross amount in cents as its base.
            var rabatt = RabattDialog.Zeigen(this, $"Rabatt auf „{zeile.Text}“", zeile.BruttoCent);
            // A result that does not deconstruct into percent and value, such as a cancelled
            // dialog, ends here with nothing booked.
            if (rabatt is not (var proz, var wert))
                return;
            // RabattPosition is synchronous, so it is wrapped in a completed task to fit
            // Ausfuehren.
            await Ausfuehren(() =>
            {
                _k.RabattPosition(zeile.PosNr, proz, wert);
                return Task.CompletedTask;
            });
        }

        private async void RabattBon(object sender, RoutedEventArgs e)
        {
            if (_k.Aktuell is null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Es ist kein Bon offen."));
                return;
            }
            if (!K.Darf(Recht.Rabatt))
            {
                Hilfen.Fehler(this, new UnauthorizedAccessException("Für Rabatte fehlt die Berechtigung."));
                return;
            }
            // For a receipt discount the dialog's base is the whole receipt total, _k.SummeCent.
            var rabatt = RabattDialog.Zeigen(this, "Rabatt auf den ganzen Bon", _k.SummeCent);
            if (rabatt is not (var proz, var wert))
                return;
            await Ausfuehren(() =>
            {
                _k.RabattBon(proz, wert);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Applies a discount typed as a number: bon picks the whole receipt or the reference line,
        /// and euro picks an amount or a percentage.
        /// </summary>
        private async Task RabattFest(string wert, bool bon, bool euro)
        {
            await Ausfuehren(() =>
            {
                Pruefe(Recht.Rabatt);
                // A comma becomes a dot before invariant parsing, so "2,5" reads as 2.5. Zero,
                // negative and unreadable values are rejected.
                if (!decimal.TryParse(wert.Replace(',', '.'), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var zahl) || zahl <= 0)
                    throw new ArgumentException($"„{wert}“ ist kein gültiger Rabatt.");
                // Exactly one of proz and cent is set: "10" as percent gives proz 10, and "2,5" as
                // euro gives cent 250.
                decimal? proz = euro ? null : zahl;
                // decimal Math.Round rounds half to even: 0.125 € gives 12.5 and becomes 12 cents.
                long? cent = euro ? (long)Math.Round(zahl * 100) : null;
                if (bon)
                    _k.RabattBon(proz, cent);
                else
                    _k.RabattPosition((Bezugszeile() ?? throw new InvalidOperationException("Keine Zeile für den Rabatt.")).PosNr, proz, cent);
                return Task.CompletedTask;
            });
        }

        private async void Zusatztext(object sender, RoutedEventArgs e)
        {
            var zeile = Bezugszeile();
            if (zeile is null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Bitte zuerst einen Artikel buchen oder eine Zeile markieren."));
                return;
            }
            // The prompt is prefilled with the line's current extra text, or empty if it has none.
            var text = Hilfen.Abfragen(this, "Zusatztext", $"Zusatztext zu „{zeile.Text}“ (erscheint auf dem Beleg, leer = entfernen):", zeile.Zusatztext ?? "");
            // Null means the prompt was cancelled; an empty string is still passed on.
            if (text is null)
                return;
            await ZusatztextSetzen(text);
        }

        private async Task ZusatztextSetzen(string text)
        {
            await Ausfuehren(() =>
            {
                // The reference line is resolved again here instead of being taken from the
                // caller, so only the text is needed.
                var zeile = Bezugszeile() ?? throw new InvalidOperationException("Keine Zeile für den Zusatztext.");
                _k.Zusatztext(zeile.PosNr, text);
                return Task.CompletedTask;
            });
        }

        private async void BonParken(object sender, RoutedEventArgs e)
        {
            await Ausfuehren(() =>
            {
                _k.Parken();
                _letzterBon = null;
                return Task.CompletedTask;
            });
        }

        private async void GeparkteBons(object sender, RoutedEventArgs e)
        {
            // Parked receipts can be retrieved only when no receipt is open, so two receipts are
            // never active at once.
            if (_k.Aktuell is not null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Bitte den aktuellen Bon zuerst abschließen oder parken."));
                return;
            }
            // The dialog gets the parked receipts and K.Zeitzone. Null means nothing was chosen.
            var id = GeparkteDialog.Zeigen(this, _k.Geparkte(), K.Zeitzone);
            if (id is null)
                return;
            await Ausfuehren(() =>
            {
                _k.Zurueckholen(id.Value);
                _letzterBon = null;
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// The keypad buffer prefills the receipt number only if it is all digits; an empty buffer
        /// also passes this test and gives "".
        /// </summary>
        private void RueckgabeBon(object sender, RoutedEventArgs e) =>
            RueckgabeZuBon(_eingabe.All(char.IsDigit) ? _eingabe : "");

        /// <summary>
        /// Used both by the button and by a scanned receipt barcode in SucheAusfuehren.
        /// </summary>
        private async void RueckgabeZuBon(string vorbelegung)
        {
            if (!K.Darf(Recht.Retoure))
            {
                Hilfen.Fehler(this, new UnauthorizedAccessException("Für Rückgaben fehlt die Berechtigung."));
                return;
            }
            var wahl = RueckgabeDialog.Zeigen(this, _k, vorbelegung);
            // The dialog returns the receipt and its (line number, quantity) choices.
            if (wahl is not (var bon, var eintraege))
                return;
            await Ausfuehren(async () =>
            {
                _eingabe = "";
                _letzterBon = null;
                // Returns are booked one after another. If one throws, the loop stops and the
                // remaining entries are not booked.
                foreach (var (nr, menge) in eintraege)
                    await _k.RueckgabeBuchenAsync(bon, nr, menge, K.Angemeldet?.Anzeige);
            });
        }

        private async void Bar(object sender, RoutedEventArgs e) => await BarBezahlen();

        private async Task BarBezahlen()
        {
            // Nothing happens without an open receipt or while _beschaeftigt is set.
            if (_k.Aktuell is null || _beschaeftigt)
                return;
            // GastVorZahlung can stop the payment before the dialog opens.
            if (!await GastVorZahlung())
                return;
            var einst = K.Stamm.KassenEinstellungen();
            var vorschlag = "";
            if (_eingabe.Length > 0)
            {
                try { vorschlag = Hilfen.Euro(BetragAusEingabe()); } catch (ArgumentException) { }
            }
            // The dialog gets the open amount in cents and the keypad buffer as the suggested
            // amount tendered.
            var dlg = ZahlDialog.Zeigen(this, _k.OffenCent, vorschlag, einst);
            if (dlg.Wahl == ZahlDialog.Ergebnis.Abbruch)
            {
                Suchfeld.Focus();
                return;
            }
            await Ausfuehren(async () =>
            {
                _eingabe = "";
                // TeilBar returns a finished transaction only when the part payment settles the
                // receipt. Otherwise the drawer is opened and the receipt stays open.
                if (dlg.Wahl == ZahlDialog.Ergebnis.Teil)
                {
                    if (await _k.TeilBar(dlg.BetragCent!.Value) is { } ergebnis)
                        Abgeschlossen(ergebnis);
                    else
                        Bondrucker.SchubladeBeiTeilzahlung(this);
                    return;
                }
                // BetragCent is nullable and passed on as is to _k.Bar.
                Abgeschlossen(await _k.Bar(dlg.BetragCent));
            });
        }

        private async void Karte(object sender, RoutedEventArgs e)
        {
            if (_k.Aktuell is null || _beschaeftigt)
                return;
            if (!await GastVorZahlung())
                return;
            // A negative open amount is a payout, which is refused for card payment.
            if (_k.OffenCent < 0)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Auszahlungen bitte bar vornehmen."));
                return;
            }
            // With an open amount of exactly 0, no card-type dialog appears and Kreditkarte is
            // used.
            var art = Zahlart.Kreditkarte;
            if (_k.OffenCent > 0)
            {
                if (KartenartDialog.Zeigen(this, _k.OffenCent) is not { } gewaehlt)
                {
                    Suchfeld.Focus();
                    return;
                }
                art = gewaehlt;
            }
            // The terminal is used only for a positive amount and a type that UeberTerminal
            // accepts. A declined terminal payment returns before anything is booked.
            var terminalAbgelehnt = _k.OffenCent > 0 && UeberTerminal(art) && !await TerminalZahlen(_k.OffenCent);
            if (terminalAbgelehnt)
            {
                Suchfeld.Focus();
                return;
            }
            await Ausfuehren(async () =>
            {
                Abgeschlossen(await _k.Karte(art));
            });
        }

        /// <summary>
        /// Finishes a paid transaction: it resets input state, shows the result, prints or offers
        /// the receipt, then calls the gastro follow-up.
        /// </summary>
        private void Abgeschlossen(Vorgang v)
        {
            _letzterBon = v;
            _eingabe = "";
            _menge = null;
            _rueckgabe = false;
            // Non-zero change is shown first. Otherwise a negative total shows "Auszahlen" with
            // the amount without sign, for example −500 cents shown as a positive amount.
            if (v.RueckgeldCent != 0)
            {
                SummeTitel.Text = "Rückgeld";
                SummeText.Text = Hilfen.Euro(v.RueckgeldCent) + " €";
            }
            else
            {
                SummeTitel.Text = v.SummeCent < 0 ? "Auszahlen" : "Bezahlt";
                SummeText.Text = Hilfen.Euro(Math.Abs(v.SummeCent)) + " €";
            }
            // Only the first payment's tendered amount is shown; with no payments the "gegeben"
            // part is omitted.
            var gegeben = v.Zahlungen.FirstOrDefault()?.GegebenCent;
            SummeZusatz.Text = $"Bon {v.BonNr}  ·  Summe {Hilfen.Euro(v.SummeCent)} €"
                + (gegeben is not null ? "  ·  gegeben " + Hilfen.Euro(gegeben.Value) + " €" : "");
            Kundendisplay.Zeigen(null, v);
            // Beleg auf Papier / elektronisch / ohne Bon – je nach Auswahl des Gastes.
            switch (BelegAuswahl.Abholen())
            {
                // Each guest choice calls Bondrucker.Drucken. Only the EBon case shows the
                // e-receipt dialog instead of calling NachZahlung, and the default case passes
                // null as the last print argument.
                case BelegWahl.OhneBon:
                    Bondrucker.Drucken(this, v, false, false);
                    EBonKasse.NachZahlung(v);
                    break;
                case BelegWahl.Papier:
                    Bondrucker.Drucken(this, v, false, true);
                    EBonKasse.NachZahlung(v);
                    break;
                case BelegWahl.EBon:
                    Bondrucker.Drucken(this, v, false, false);
                    EBonKasse.Zeigen(this, v);
                    break;
                default:
                    Bondrucker.Drucken(this, v, false, null);
                    EBonKasse.NachZahlung(v);
                    break;
            }
            // Runs after the receipt output.
            GastroNachZahlung(v);
        }

        private void BonAufWunsch(object sender, RoutedEventArgs e)
        {
            // Falls back to the last completed transaction in K.Vorgaenge when _letzterBon has
            // been cleared.
            Bondrucker.AufWunschDrucken(this, _letzterBon ?? K.Vorgaenge.LetzterAbgeschlossener());
            Suchfeld.Focus();
        }

        private void EBonAufWunsch(object sender, RoutedEventArgs e)
        {
            EBonKasse.Zeigen(this, _letzterBon ?? K.Vorgaenge.LetzterAbgeschlossener());
            Suchfeld.Focus();
        }

        private void LetzterBon(object sender, RoutedEventArgs e)
        {
            var v = _letzterBon ?? K.Vorgaenge.LetzterAbgeschlossener();
            if (v is null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Es gibt noch keinen Bon."));
                return;
            }
            var cfg = K.Stamm.BelegEinstellungen();
            // Without a configured printer name, OhneDruckerZeigen handles the display and nothing
            // else runs.
            if (string.IsNullOrWhiteSpace(cfg.DruckerName))
            {
                Bondrucker.OhneDruckerZeigen(this, v, cfg);
                return;
            }
            // The receipt is shown on screen first, with true as the fourth argument to
            // Belegdruck.Zeilen; a printed copy is offered afterwards.
            Hilfen.BelegZeigen(this, $"Bon {v.BonNr}",
                Belegdruck.Zeilen(v, cfg.Firma, K.Zeitzone, true, cfg));
            if (!string.IsNullOrWhiteSpace(cfg.DruckerName) && MessageBox.Show(this, "Bonkopie drucken?", "Bon",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Bondrucker.Drucken(this, v, true, null);
        }

        /// <summary>Abrechnung: öffnet ein kleines Menü.</summary>
        private void Abrechnung(object sender, RoutedEventArgs e)
        {
            // Allowed only with no receipt open; the display is refreshed after the menu closes.
            if (_k.Aktuell is not null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Bitte zuerst den offenen Bon abschließen oder abbrechen."));
                return;
            }
            AbrechnungMenue.Zeigen(this);
            Anzeigen();
            Suchfeld.Focus();
        }

        private void Ziffer(object sender, RoutedEventArgs e) =>
            ZifferAnhaengen((string)((ContentControl)sender).Content);

        /// <summary>Hängt ein Zeichen an die Eingabezeile.</summary>
        private void ZifferAnhaengen(string z)
        {
            // A second comma is ignored, so one decimal separator at most.
            if (z == "," && _eingabe.Contains(','))
                return;
            // The buffer holds at most 13 characters, enough for a 13-digit code; further keys are
            // ignored.
            if (_eingabe.Length >= 13)
                return;
            _eingabe += z;
            // Typing while no receipt is open drops the remembered finished transaction.
            if (_k.Aktuell is null && _letzterBon is not null)
                _letzterBon = null;
            Anzeigen();
        }

        private async void Mal(object sender, RoutedEventArgs e)
        {
            // With a non-empty buffer, × stores it as the pending quantity. If MengeLesen throws,
            // the buffer is not cleared.
            if (_eingabe.Length > 0)
            {
                // Menge für den nächsten Artikel vormerken.
                Hilfen.Versuchen(this, () =>
                {
                    _menge = Kassiervorgang.MengeLesen(_eingabe);
                    _eingabe = "";
                    Anzeigen();
                });
                return;
            }
            // Sonst: Menge der Bezugszeile ändern.
            var z = Bezugszeile();
            if (z is null)
            {
                Hilfen.Fehler(this, new ArgumentException("Erst die Menge eintippen, dann ×."));
                return;
            }
            // The prompt shows the absolute quantity with at most three decimals, using the De
            // format: 2.5 shows as "2,5". MengeSetzen restores the sign.
            var neu = Hilfen.Abfragen(this, "Menge ändern", $"Neue Menge für „{z.Text}“:", Math.Abs(z.Menge).ToString("0.###", De));
            if (neu is not null)
                await MengeSetzen(neu);
        }

        private async void Eingabe(object sender, RoutedEventArgs e)
        {
            if (_eingabe.Length == 0)
                return;
            // Keypad Enter uses the same routing as the search box, but clears _eingabe instead of
            // relying on the search box.
            await SucheAusfuehren(_eingabe, ausZiffernblock: true);
        }

        private void Zuruecksetzen(object sender, RoutedEventArgs e)
        {
            // Acts as backspace on the buffer; with an empty buffer it clears the pending quantity
            // and return mode instead.
            if (_eingabe.Length > 0)
                _eingabe = _eingabe[..^1];
            else
            {
                _menge = null;
                _rueckgabe = false;
            }
            Anzeigen();
        }

        /// <summary>Getippte Zeichen gehen ins Suchfeld, wenn kein Textfeld den Fokus hat.</summary>
        private void TextEingabe(object sender, TextCompositionEventArgs e)
        {
            // Typing into any TextBox is left alone. Other typed text is appended to the search
            // box with the caret at the end.
            if (Keyboard.FocusedElement is TextBox)
                return;
            Suchfeld.Focus();
            Suchfeld.Text += e.Text;
            Suchfeld.CaretIndex = Suchfeld.Text.Length;
            // Marked handled so the text is not processed a second time.
            e.Handled = true;
        }

        private async void TasteGedrueckt(object sender, KeyEventArgs e)
        {
            // F12 is handled before the F1–F11 range and is not gated by _beschaeftigt here;
            // BarBezahlen checks that flag itself.
            if (e.Key == Key.F12)
            {
                e.Handled = true;
                await BarBezahlen();
                return;
            }
            if (e.Key is (>= Key.F1 and <= Key.F11) && !_beschaeftigt)
            {
                e.Handled = true;
                await FunktionstasteAusfuehren(e.Key);
                return;
            }
            // Enter runs the search-box text only when focus is outside every text box and the
            // search box is not empty.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is not TextBox && Suchfeld.Text.Length > 0)
            {
                e.Handled = true;
                await SucheAusfuehren(Suchfeld.Text);
                return;
            }
            // Escape clears the keypad buffer, pending quantity, return mode and search box, then
            // returns to the group view.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _eingabe = "";
                _menge = null;
                _rueckgabe = false;
                Suchfeld.Clear();
                ZurueckZurGruppe();
                Anzeigen();
                return;
            }
            // Numpad * acts as the × key only outside the search box, so "*" can still be typed
            // there for the "3*code" syntax.
            if (e.Key == Key.Multiply && Keyboard.FocusedElement != Suchfeld)
            {
                e.Handled = true;
                Mal(sender, new RoutedEventArgs());
            }
        }

        /// <summary>Kassiererwechsel: neuen Bediener anmelden.</summary>
        private void KassiererWechseln(object sender, RoutedEventArgs e)
        {
            if (_k.Aktuell is not null)
            {
                Hilfen.Fehler(this, new InvalidOperationException("Kassiererwechsel erst nach Abschluss des Bons."));
                return;
            }
            // The new operator is taken over only when the dialog returns true.
            var dlg = new AnmeldeFenster { Owner = this };
            if (dlg.ShowDialog() != true)
                return;
            K.Angemeldet = dlg.Bediener;
            K.StatusMelden();
            Anzeigen();
        }

        private void Schliessen(object sender, RoutedEventArgs e) => Close();

        private void BeimSchliessen(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // When GastroSchliessen returns true, the open-receipt check is skipped.
            if (GastroSchliessen(e))
                return;
            if (_k.Aktuell is null)
                return;
            // Closing is cancelled while a receipt is open.
            e.Cancel = true;
            Hilfen.Fehler(this, new InvalidOperationException("Es ist noch ein Bon offen. Bitte bezahlen oder abbrechen."));
        }

        /// <summary>
        /// Throwing ends the calling delegate, so no step after a failed check runs.
        /// </summary>
        private static void Pruefe(Recht recht)
        {
            if (!K.Darf(recht))
                throw new UnauthorizedAccessException("Dafür fehlt die Berechtigung. Bitte einen Schichtleiter oder Chef holen.");
        }
    }
}
