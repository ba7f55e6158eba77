/*
 * Part of the till window: handlers for special sales (direct debit, goods vouchers, stored-value
 * cards, customer orders, bonus points, cashback) and the layout code for the function bar, the
 * receipt list and the group/tile navigation. Most handlers follow the same path: check the state
 * of _k or a permission in K, collect input through Hilfen dialogs, then pass an async lambda that
 * calls the sale object _k to Ausfuehren. Voucher, card and order handlers clear _letzterBon
 * before they call _k. The constructor builds _k from the shared KassenKontext, loads the key
 * field and draws the first page, and leaves screen-dependent setup to the Loaded event. Anzeigen
 * redraws the list, the totals, the counters and the customer display from _k.Aktuell and
 * _letzterBon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;
using Kasse.Core.Verkauf;

namespace Kasse.App
{
    public partial class KassenFenster
    {
        // Lastschrift: ohne Kunden wird zuerst ein Kunde gewählt.
        private async void Lastschrift(object sender, RoutedEventArgs e)
        {
            // Nothing happens without an open transaction or while _beschaeftigt is set.
            if (_k.Aktuell == null || _beschaeftigt) return;
            if (_k.Kunde == null)
            {
                // Without a customer, the picker runs first; if it ends with still no customer,
                // the handler stops before asking anything.
                await KundeWaehlenAufgabe();
                if (_k.Kunde == null) return;
            }
            // Only an explicit Yes continues; the prompt names the open amount and the customer's
            // display name.
            if (MessageBox.Show(this,
                Hilfen.Euro(_k.OffenCent) + " € per SEPA-Lastschrift von " + _k.Kunde.Anzeige +
                " einziehen?", "Lastschrift", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The transaction returned by SepaLastschrift is handed to Abgeschlossen.
            await Ausfuehren(async () => Abgeschlossen(
                await _k.SepaLastschrift()));
        }

        // ---- Warengutschein / Wertkarte ---------------------------------- //
        private async void Warengutschein()
        {
            // Permission is checked before any dialog, and a refusal is shown through
            // Hilfen.Fehler rather than thrown.
            if (!K.Darf(Recht.Gutscheine)) { Hilfen.Fehler(this, new System.UnauthorizedAccessException("Für Gutscheine fehlt die Berechtigung.")); return; }
            var f = Hilfen.Formular(this, "Warengutschein verkaufen",
                ("Artikelnummer oder EAN der Leistung", ""),
                ("Gutscheinnummer (leer = automatisch)", ""));
            // f is null when the form is cancelled; f[0] holds the article, and f[1] holds the
            // voucher number, which may be empty.
            if (f == null) return;
            await Ausfuehren(async () =>
            {
                // The article lookup runs inside the Ausfuehren call, so an unknown number raises
                // its ArgumentException there.
                var a = _k.Finden(f[0]) ?? throw new System.ArgumentException("Artikel " + f[0] + " gibt es nicht.");
                _letzterBon = null;
                await _k.WarengutscheinVerkaufen(a, f[1], K.Angemeldet?.Anzeige);
            });
        }

        private async void WarengutscheinEinloesen()
        {
            var nr = Hilfen.Abfragen(this, "Warengutschein einlösen", "Gutscheinnummer eintippen oder scannen:", "");
            // Empty or whitespace-only input ends the handler without calling _k.
            if (string.IsNullOrWhiteSpace(nr)) return;
            await Ausfuehren(async () =>
            {
                _letzterBon = null;
                await _k.WarengutscheinEinloesen(nr, K.Angemeldet?.Anzeige);
            });
        }

        // ---------------------------------------------------------------- //
        // Kundenbestellung: einen Bon als Auftrag ablegen oder eine
        // vorhandene Bestellung abholen bzw. anzahlen.
        // ---------------------------------------------------------------- //
        private async void Auftraege(object sender, RoutedEventArgs e)
        {
            var vorgang = _k.Aktuell;
            // Filing an order requires an open transaction with no payments, at least one visible
            // Umsatz position and a Yes answer. Every other case, including a No, goes on to the
            // pickup/deposit list. For example, a receipt with one article and no payment offers
            // to be filed, but after a partial payment the list opens directly.
            if (vorgang != null && vorgang.Zahlungen.Count == 0 &&
                Kassiervorgang.SichtbarePositionen(vorgang).Any(p => p.GvTyp == GvTyp.Umsatz) &&
                MessageBox.Show(this,
                    "Die Artikel dieses Bons als Kundenbestellung ablegen?\n(Nein = vorhandene Bestellung abholen oder anzahlen)",
                    "Kundenbestellung", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The name field is prefilled with the selected customer's display name, if there
                // is one.
                var form = Hilfen.Formular(this, "Kundenbestellung",
                    ("Name (falls kein Kunde gewählt)", _k.Kunde?.Anzeige ?? ""),
                    ("Abholtermin (TT.MM.JJJJ)", ""),
                    ("Notiz", ""));
                if (form == null) return;
                await Ausfuehren(async () =>
                {
                    // An empty field gives no date; otherwise the text must match dd.MM.yyyy
                    // exactly, else an ArgumentException is thrown inside Ausfuehren.
                    DateOnly? termin = form[1].Length == 0 ? null
                        : DateOnly.TryParseExact(form[1], "dd.MM.yyyy", out var t) ? t
                        : throw new System.ArgumentException("Termin bitte als TT.MM.JJJJ.");
                    // Empty name and note fields are passed as null, not as empty strings.
                    var auftrag = await _k.AlsAuftragAblegen(form[0].Length == 0 ? null : form[0],
                        termin, form[2].Length == 0 ? null : form[2]);
                    MessageBox.Show(this,
                        $"Kundenbestellung Nr. {auftrag.Nr} über {Hilfen.Euro(auftrag.SummeCent)} € ist angelegt." +
                        "\nFür eine Anzahlung erneut „Kundenbestellung“ wählen.", "Kundenbestellung");
                });
                // This return keeps a newly filed order from also opening the pickup list.
                return;
            }
            // Only open orders are fetched, and only the first 15 are listed; a number outside
            // that list can still be typed.
            var offen = K.Stamm.Auftraege();
            // With no open orders, an error is shown and no form opens.
            if (offen.Count == 0) { Hilfen.Fehler(this, new System.InvalidOperationException("Es gibt keine offenen Kundenbestellungen.")); return; }
            // Each line shows the number, then the linked customer's display name (empty if the
            // lookup finds none) or the free-text name, then the date as day and month, the total,
            // and the deposit only when it is above zero.
            var zeilen = string.Join("\n", offen.Take(15).Select(a =>
                a.Nr + "  " + (a.KundeNr != null ? K.Stamm.Kunde(a.KundeNr)?.Anzeige : a.Name) +
                "  " + a.Termin?.ToString("dd.MM.") + "  " + Hilfen.Euro(a.SummeCent) + " €" +
                (a.AnzahlungCent > 0 ? "  (angezahlt " + Hilfen.Euro(a.AnzahlungCent) + " €)" : "")));
            // With exactly one open order, its number is prefilled.
            var auswahl = Hilfen.Formular(this, "Kundenbestellung",
                ("Offene Bestellungen:\n" + zeilen + "\n\nNummer", offen.Count == 1 ? offen[0].Nr.ToString() : ""),
                ("Anzahlung in Euro (leer = abholen)", ""));
            // Cancelling or leaving the number empty ends the handler.
            if (auswahl == null || auswahl[0].Length == 0) return;
            await Ausfuehren(async () =>
            {
                // The number is parsed inside Ausfuehren, together with the booking.
                var nr = Hilfen.ZahlLesen(auswahl[0], "Nummer");
                _letzterBon = null;
                // A filled amount field books a deposit on that order; an empty field takes the
                // order over for pickup.
                if (auswahl[1].Length > 0)
                    await _k.AnzahlungBuchen(nr, Hilfen.CentLesen(auswahl[1], "Anzahlung"), K.Angemeldet?.Anzeige);
                else
                    await _k.AuftragUebernehmen(nr, K.Angemeldet?.Anzeige);
            });
        }

        // ---------------------------------------------------------------- //
        // Bonuspunkte: die Punkte des gewählten Kunden einlösen.
        // ---------------------------------------------------------------- //
        private async void Bonus()
        {
            var kunde = _k.Kunde;
            // Points belong to a customer, so a selected customer is required.
            if (kunde == null) { Hilfen.Fehler(this, new System.InvalidOperationException("Bitte zuerst den Kunden wählen.")); return; }
            var punktestand = K.Stamm.Bonuspunkte(kunde.Nummer);
            // The input is prefilled with the full balance.
            var eingabe = Hilfen.Abfragen(this, "Bonuspunkte",
                kunde.Anzeige + " hat " + punktestand + " Punkte.\nWie viele Punkte einlösen?", punktestand.ToString());
            if (string.IsNullOrWhiteSpace(eingabe)) return;
            // The Rabatt permission is checked by Pruefe inside the action, so only after the
            // points were entered. The action is synchronous and returns a completed task.
            await Ausfuehren(() => { Pruefe(Recht.Rabatt); _k.BonusEinloesen(Hilfen.ZahlLesen(eingabe, "Punkte")); return System.Threading.Tasks.Task.CompletedTask; });
        }

        private async void Wertkarte(object sender, RoutedEventArgs e)
        {
            // The same Gutscheine permission as for goods vouchers is checked before the form
            // opens.
            if (!K.Darf(Recht.Gutscheine)) { Hilfen.Fehler(this, new System.UnauthorizedAccessException("Für Wertkarten fehlt die Berechtigung.")); return; }
            var f = Hilfen.Formular(this, "Wertkarte aufladen",
                ("Kartennummer (scannen)", ""), ("Betrag in Euro", ""));
            if (f == null) return;
            await Ausfuehren(async () =>
            {
                _letzterBon = null;
                // f[1] is read as a cent amount and f[0] is the scanned card number.
                await _k.WertkarteAufladen(Hilfen.CentLesen(f[1], "Betrag"), f[0], K.Angemeldet?.Anzeige);
            });
        }

        /// Bargeldauszahlung (Cashback): der offene Betrag und das Bargeld
        /// werden per Karte bezahlt, das Bargeld an der Kasse ausgezahlt.
        private async void Cashback(object sender, RoutedEventArgs e)
        {
            // Cashback needs an open transaction with a positive open amount, so a refund receipt
            // cannot use it.
            if (_k.Aktuell == null || _beschaeftigt || _k.OffenCent <= 0) return;
            var eingabe = Hilfen.Abfragen(this, "Bargeldauszahlung",
                "Offen " + Hilfen.Euro(_k.OffenCent) + " €.\nWie viel Bargeld soll ausgezahlt werden?", "");
            if (string.IsNullOrWhiteSpace(eingabe)) return;
            long bargeld;
            // The cash amount is parsed before the card dialog, so bad input shows an error and no
            // card type is asked for.
            try { bargeld = Hilfen.CentLesen(eingabe, "Bargeld"); }
            catch (System.Exception ex) { Hilfen.Fehler(this, ex); return; }
            // The card dialog gets the open amount plus the cash, e.g. 1250 cents open and 2000
            // cents cash give 3250 cents. A null result cancels.
            if (KartenartDialog.Zeigen(this, _k.OffenCent + bargeld) is not { } kartenart) return;
            // For terminal card types, the terminal must report success for that same total before
            // anything is booked. Otherwise the handler ends without booking.
            if (UeberTerminal(kartenart) && !await TerminalZahlen(_k.OffenCent + bargeld)) return;

            await Ausfuehren(async () =>
            {
                var vorgang = await _k.KarteMitBargeld(kartenart, bargeld);
                Abgeschlossen(vorgang);
                // The cash entries carry the payout as a negative amount, so negating their sum
                // gives the amount to hand over; a sum of -2000 cents shows as 2000 cents.
                var auszahlungCent = -vorgang.Zahlungen.Where(z => z.Zahlart == Zahlart.Bar).Sum(z => z.BetragCent);
                MessageBox.Show(this, "Bitte " + Hilfen.Euro(auszahlungCent) + " € bar auszahlen.",
                    "Bargeldauszahlung", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        // ---------------------------------------------------------------- //
        // Die Knöpfe der Funktionsleiste paarweise nebeneinander, mit
        // umbrechendem Text. AutomationProperties.Name behält den vollen Text.
        // ---------------------------------------------------------------- //
        private void FunktionsLeisteVerdichten()
        {
            // The children are copied to a list first, because the panel is cleared and refilled
            // while they are walked.
            var knoepfe = FunktionsLeiste.Children.Cast<UIElement>().ToList();
            FunktionsLeiste.Children.Clear();
            UniformGrid? paar = null;
            foreach (var kind in knoepfe)
            {
                // Non-buttons, buttons without string content and buttons whose background is the
                // Akzent resource brush (compared by reference) stay full width. Each of them also
                // ends the current pair, so the next plain button starts a new row.
                if (kind is not Button k || k.Content is not string beschriftung ||
                    k.Background == (Brush)FindResource("Akzent"))
                {
                    paar = null;
                    FunktionsLeiste.Children.Add(kind);
                    continue;
                }
                // The accessible name is set from the original string before Content is replaced
                // by the wrapping TextBlock.
                AutomationProperties.SetName(k, beschriftung);
                k.Content = new TextBlock
                {
                    Text = beschriftung,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 13.5
                };
                k.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                k.Padding = new Thickness(4, 2, 4, 2);
                // MinWidth 0 lets a button shrink to half the bar width.
                k.MinWidth = 0;
                // A new two-column grid starts when no pair is open or the open one is full; five
                // plain buttons in a row give the pairs 1+2, 3+4 and 5 alone.
                if (paar == null || paar.Children.Count == 2)
                {
                    paar = new UniformGrid { Columns = 2 };
                    FunktionsLeiste.Children.Add(paar);
                }
                paar.Children.Add(k);
            }
        }

        /// <summary>
        /// Every use reads KassenKontext.Aktuell anew.
        /// </summary>
        private static KassenKontext K => KassenKontext.Aktuell;

        // Die Bonliste wächst mit der eingestellten Schriftgröße:
        // Höhe und Spaltenbreiten im selben Maß.
        private void BonlisteAnpassen()
        {
            var groesse = K.Stamm.KassenEinstellungen().BonlisteSchrift;
            Positionen.FontSize = groesse;
            // The row height is 1.8 times the font size, rounded, e.g. 20 gives 36.
            Positionen.MinRowHeight = Math.Round(groesse * 1.8);
            // 22 is the reference size with factor 1. Each call multiplies the current widths
            // again; the constructor runs it once, on Loaded.
            var faktor = groesse / 22.0;
            // Nur absolute Breiten skalieren: die Stern-Spalte (Bezeichnung) füllt
            // den Rest.
            foreach (var spalte in Positionen.Columns)
                if (spalte.Width.IsAbsolute)
                    spalte.Width = new DataGridLength(Math.Round(spalte.Width.Value * faktor));
        }

        private readonly TextBlock _tischInfo = new TextBlock
        {
            FontSize = 18, FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 2, 6, 6)
        };

        /// <summary>
        /// Group tabs in the order of GruppenGeordnet; their indices serve as button Tag and as
        /// _aktiverReiter.
        /// </summary>
        private List<TastenGruppe> _reiter = new();
        /// <summary>
        /// Active articles of the current list view, sorted by name.
        /// </summary>
        private List<ArtikelStamm> _liste = new();
        /// <summary>
        /// The typed input, shown in EingabeText by Anzeigen.
        /// </summary>
        private string _eingabe = "";

        public KassenFenster()
        {
            InitializeComponent();
            // The sale object works on the context's transaction store and master data.
            _k = new Kassiervorgang(K.Vorgaenge, K.Stamm);
            _feld = K.Stamm.Tastenfeld();
            // A key field without keys is replaced by one generated from the product groups and
            // articles.
            if (_feld.Tasten.Count == 0)
                _feld = TastenfeldVorlage.AusWarengruppen(K.Stamm.Warengruppen(), K.Stamm.Artikel());
            // The start page is clamped to 0..MaxSeiten, both ends included.
            _seite = Math.Clamp(_feld.Parameter.Startseite, 0, _feld.Parameter.MaxSeiten);
            _reiter = _feld.GruppenGeordnet().ToList();
            GruppenLeiste.Columns = _feld.Parameter.GruppenSichtbar;
            SeiteZeigen(_seite);
            Anzeigen();
            // Font scaling, the customer display, re-sending e-receipts and focus wait until the
            // window is loaded.
            Loaded += (_, _) =>
            {
                BonlisteAnpassen();
                Kundendisplay.Oeffnen(this);
                EBonKasse.Nachreichen();
                Suchfeld.Focus();
            };
            // The customer display is closed only when no _tisch is set.
            Closed += (_, _) => { if (_tisch == null) Kundendisplay.Schliessen(); };
        }

        private void Anzeigen()
        {
            var vorgang = _k.Aktuell;
            // Each refresh builds a new list of Zeile objects; without a transaction the list is
            // emptied.
            Positionen.ItemsSource = vorgang == null
                ? null
                : AnzeigeZeilen(vorgang).Select(p => new Zeile(p, false)).ToList();
            // The newest position is scrolled into view.
            if (Positionen.Items.Count > 0)
                Positionen.ScrollIntoView(Positionen.Items[^1]);

            // Once payments exist, a negative open amount switches the title to Auszahlen and
            // shows the absolute value; an OffenCent of -500 shows 500 cents.
            if (vorgang != null && vorgang.Zahlungen.Count > 0)
            {
                SummeTitel.Text = vorgang.OffenCent < 0 ? "Auszahlen" : "Noch offen";
                SummeText.Text = Hilfen.Euro(Math.Abs(vorgang.OffenCent)) + " €";
                SummeZusatz.Text = "Summe " + Hilfen.Euro(vorgang.SummeCent) + " €, bezahlt " +
                                   Hilfen.Euro(vorgang.BezahltCent) + " €";
            }
            else if (vorgang == null && _letzterBon != null)
            {
                // Die Summe des zuletzt bezahlten Bons bleibt stehen.
            }
            else
            {
                SummeTitel.Text = "Summe";
                SummeText.Text = Hilfen.Euro(_k.SummeCent) + " €";
                SummeZusatz.Text = "";
            }
            EingabeText.Text = _eingabe;
            ModusTextSetzen();
            RueckgabeTaste.Background = _rueckgabe
                ? (Brush)FindResource("AkzentHell")
                : (Brush)FindResource("Flaeche");
            KassiererText.Text = K.Angemeldet?.Anzeige ?? "—";
            TseHinweis.Text = "!! TSE-Ausfall !! Belege erhalten einen Ausfallvermerk.";
            TseRahmen.Visibility = K.Vorgaenge.TseAusgefallen ? Visibility.Visible : Visibility.Collapsed;

            // Gezählt wird nur die Menge der Artikelpositionen.
            var artikelMenge = vorgang == null ? 0m
                : Kassiervorgang.SichtbarePositionen(vorgang)
                    .Where(p => p.GvTyp == GvTyp.Umsatz).Sum(p => p.Menge);
            // Up to three decimals are shown, so weighed quantities count with their fraction.
            ArtikelZaehler.Text = artikelMenge.ToString("0.###", De) + " Art.";

            var geparkt = _k.Geparkte().Count;
            GeparkteTaste.Content = geparkt == 0 ? "Geparkte Bons" : "Geparkte Bons (" + geparkt + ")";
            KundeAnzeigen();
            GastroAnzeigen();
            // The last receipt goes to the customer display only while no transaction is open.
            Kundendisplay.Zeigen(vorgang, vorgang == null ? _letzterBon : null);
        }

        private void SeiteZeigen(int seite, int? reiter = null)
        {
            _seite = Math.Clamp(seite, 0, _feld.Parameter.MaxSeiten);
            _ansicht = Ansicht.Seite;
            // Without a given tab, the first tab pointing to this page becomes active; if none
            // does, the active tab stays.
            _aktiverReiter = reiter ?? (_reiter.FindIndex(g => g.Seite == _seite) is var i && i >= 0 ? i : _aktiverReiter);
            GruppenZeichnen();
            KachelnZeichnen();
        }

        private void ListeZeigen(IEnumerable<ArtikelStamm> artikel, string farbe, Ansicht ansicht = Ansicht.Liste)
        {
            _ansicht = ansicht;
            // Inactive articles are dropped, sorting ignores case in the current culture, and
            // paging restarts at 0.
            _liste = artikel.Where(a => a.Aktiv).OrderBy(a => a.Bezeichnung, StringComparer.CurrentCultureIgnoreCase).ToList();
            _listenFarbe = farbe;
            _listenSeite = 0;
            GruppenZeichnen();
            KachelnZeichnen();
        }

        private void GruppeGetippt(int index)
        {
            var reiter = _reiter[index];
            _aktiverReiter = index;
            // A target with a product group opens that group as a list; otherwise the target's
            // page, or the tab's own page, is shown.
            var ziel = _feld.ZielFuer(reiter, K.Stamm.Warengruppen());
            if (ziel.WarengruppeNr is { } gruppe)
                ListeZeigen(K.Stamm.Artikel().Where(a => a.WarengruppeNr == gruppe), reiter.Farbe);
            else
                SeiteZeigen(ziel.Seite ?? reiter.Seite, index);
        }

        private void GruppenZeichnen()
        {
            GruppenLeiste.Children.Clear();
            var sichtbar = _feld.Parameter.GruppenSichtbar;
            // Only a window of GruppenSichtbar tabs starting at _gruppenStart is drawn.
            for (var i = _gruppenStart; i < Math.Min(_reiter.Count, _gruppenStart + sichtbar); i++)
            {
                var index = i;
                var reiter = _reiter[index];
                // A tab is drawn active only when its index matches and a page or list view is
                // shown.
                var aktiv = index == _aktiverReiter && _ansicht is Ansicht.Seite or Ansicht.Liste;

                // Bild, falls gesetzt.
                var stapel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // The image is added only when BildLaden returns one.
                if (reiter.Bild != null && BildLaden(reiter.Bild) is { } bild)
                    stapel.Children.Add(new Image { Source = bild, MaxHeight = 44 });
                stapel.Children.Add(new TextBlock
                {
                    Text = reiter.Bezeichnung,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                });

                var knopf = new Button
                {
                    Content = stapel,
                    Background = Hilfen.Pinsel(reiter.Farbe),
                    Foreground = reiter.Schrift == null ? Hilfen.Schrift(reiter.Farbe) : Hilfen.Pinsel(reiter.Schrift),
                    Tag = index,
                    MinWidth = 0,
                    MinHeight = 90,
                    FontSize = _feld.Parameter.GruppenSchriftgroesse,
                    FontWeight = aktiv ? FontWeights.Bold : FontWeights.SemiBold,
                    // Aktiv: breiter Rand in Textfarbe.
                    BorderThickness = new Thickness(aktiv ? 4 : 1),
                    BorderBrush = aktiv ? (Brush)FindResource("Text") : (Brush)FindResource("Rand")
                };
                // The handler reads the index back from Tag and returns focus to the search field.
                knopf.Click += (_, _) => { GruppeGetippt((int)knopf.Tag); Suchfeld.Focus(); };
                GruppenLeiste.Children.Add(knopf);
            }
            // Empty borders fill the remaining cells so tab widths stay the same when fewer tabs
            // are left.
            while (GruppenLeiste.Children.Count < sichtbar)
                GruppenLeiste.Children.Add(new Border());
        }
    }
}
