/*
 * Builds and drives the touch key field of the register window: a grid that shows an A–Z index
 * page, a configured key page or a paged list of articles, followed by two paging tiles. Tile
 * clicks go to KachelGetippt. Key-field commands are parsed by TastenBefehl.Deuten and dispatched
 * to the window's sale, receipt, payment and gastro handlers. Booking an article checks rights,
 * price entry and age, books through _k with the pending quantity and return flag, resets that
 * input and leaves search or special view for the remembered page or list. The view state in
 * _ansicht, _seite, _liste, _listenSeite and _vorSuche is shared by all these methods, and the
 * grid must be redrawn after it changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;
using Kasse.Core.Verkauf;

namespace Kasse.App;

/// <summary>
/// Die Kasse als richtiges Fenster mit bunten Tasten für Maus und Touch.
/// </summary>
public partial class KassenFenster : Window
{
    /// <summary>
    /// Rebuilds the grid from scratch for the current view. Each branch fills the first n cells,
    /// padding gaps with empty Borders, and the two paging buttons are appended after them.
    /// </summary>
    void KachelnZeichnen()
    {
        var p = _feld.Parameter;
        Kacheln.Children.Clear();
        Kacheln.Columns = p.Spalten;
        Kacheln.Rows = p.Zeilen;
        int n = _feld.TastenJeSeite;

        string anzeige;
        // Page 0 of the page view is the built-in letter index, not a configured key page.
        if (_ansicht == Ansicht.Seite && _seite == 0)
        {
            anzeige = "A–Z";
            for (int i = 0; i < n; i++)
            {
                // Cells past Z stay empty so the grid keeps its shape. With fewer than 26 keys per
                // page, the later letters do not appear.
                if (i >= 26) { Kacheln.Children.Add(new Border()); continue; }
                string buchstabe = ((char)('A' + i)).ToString();
                var b = new Button
                {
                    Content = buchstabe,
                    FontSize = p.Schriftgroesse + 6,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(3),
                    MinWidth = 0,
                };
                // A letter shows every article whose description starts with it, compared
                // case-insensitively in the current culture.
                b.Click += (_, _) => ListeZeigen(K.Stamm.Artikel().Where(c => c.Bezeichnung
                    .StartsWith(buchstabe, StringComparison.CurrentCultureIgnoreCase)), null, Ansicht.Liste);
                Kacheln.Children.Add(b);
            }
        }
        else if (_ansicht == Ansicht.Seite)
        {
            anzeige = $"S. {_seite}";
            for (int i = 0; i < n; i++)
            {
                Taste? t = _feld.Hole(_seite, i);
                // Hole gives null for an unassigned slot, which keeps an empty cell.
                if (t == null) { Kacheln.Children.Add(new Border()); continue; }
                // Only keys bound to an article number look up an article. Command keys have none
                // and show just their label.
                ArtikelStamm? zuTaste = t.ArtikelNr != null ? K.Stamm.Artikel(t.ArtikelNr) : null;
                string text = t.Beschriftung;
                // The stored price is added unless the article expects its price at the register
                // and has none stored. A price-entry article with 0 cents shows only its label.
                if (zuTaste != null && (!zuTaste.PreiseingabeAnKasse || zuTaste.VkBruttoCent != 0))
                    text += "\n" + Hilfen.Euro(zuTaste.VkBruttoCent) + " €";
                // Here the tile's Tag is the key object itself. The image is chosen by TastenBild
                // from the key image, the article number and the article image.
                Button kachel = Kachel(text,
                    Hilfen.TastenBild(t.Bild, t.ArtikelNr, zuTaste?.Bild), t.Hintergrund, t, p.Schriftgroesse);
                // A key's own text colour overrides the one Kachel derives from the background.
                if (t.Schrift != null) kachel.Foreground = Hilfen.Pinsel(t.Schrift);
                Kacheln.Children.Add(kachel);
            }
        }
        else
        {
            // Ceiling division with at least one page: no articles give 1 page, and 25 articles
            // with n = 12 give (25 + 11) / 12 = 3.
            int seiten = Math.Max(1, (_liste.Count + n - 1) / n);
            anzeige = $"{_listenSeite + 1}/{seiten}";
            // Shows only the slice for the current list page. On page index 1 with n = 12,
            // articles 12 to 23 are shown.
            foreach (ArtikelStamm a in _liste.Skip(_listenSeite * n).Take(n))
            {
                // Colour precedence is the list colour, then the article's group key colour, then
                // white.
                string farbe = _listenFarbe ?? K.Stamm.Warengruppe(a.WarengruppeNr)?.TastenFarbe ?? "#FFFFFF";
                string beschriftung = a.PreiseingabeAnKasse && a.VkBruttoCent == 0
                    ? "Preis eingeben" : Hilfen.Euro(a.VkBruttoCent) + " €";
                // Here Tag is the article number, whereas key-page tiles carry the key object.
                Kacheln.Children.Add(Kachel(a.Bezeichnung + "\n" + beschriftung, a.Bild, farbe, a.Nummer, p.Schriftgroesse));
            }
            // The hint appears only in the plain list view. Other list-type views with no entries
            // show empty cells.
            if (_liste.Count == 0 && _ansicht == Ansicht.Liste)
                Kacheln.Children.Add(new TextBlock
                {
                    Text = "Diese Warengruppe hat noch keine aktiven Artikel.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 16, Margin = new Thickness(8),
                    Foreground = (Brush)FindResource("Text"),
                });
            while (Kacheln.Children.Count < n) Kacheln.Children.Add(new Border());
        }

        // Die Blätter-Kacheln gehören fest dazu – wer das Feld vollstellt,
        // findet sonst keine Taste mehr zum Weiterblättern.
        var zurueck = new Button { Content = "◀\nzurück", FontSize = 18, MinWidth = 0 };
        // Paging tiles come after the n content cells, so they sit at the end of the grid.
        zurueck.Click += (_, _) => Blaettern(-1);
        // The forward tile also carries the page indicator built in the branch above, such as
        // "2/3" or "S. 4".
        var vor = new Button { Content = anzeige + "\nvor ▶", FontSize = 18, FontWeight = FontWeights.SemiBold, MinWidth = 0 };
        vor.Click += (_, _) => Blaettern(1);
        Kacheln.Children.Add(zurueck);
        Kacheln.Children.Add(vor);
        // The mode line is refreshed on every redraw.
        ModusTextSetzen();
    }

    /// <summary>Das Bild einer Kachel – die Datei muss da sein, sonst bleibt die Kachel wie immer.</summary>
    static BitmapImage? BildLaden(string? pfad)
    {
        // Without a path or an existing file, the tile shows text only.
        if (pfad == null || !File.Exists(pfad)) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not kept open
            // afterwards.
            b.CacheOption = BitmapCacheOption.OnLoad;
            // Setting only the height keeps the aspect ratio and decodes a small bitmap instead of
            // the full photo.
            b.DecodePixelHeight = 120;       // Kachelbild, nicht das Originalfoto
            b.UriSource = new Uri(pfad);
            b.EndInit();
            return b;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException) { return null; }
    }

    /// <summary>
    /// Builds one coloured tile with an optional image above the text. The tag tells KachelGetippt
    /// what was tapped.
    /// </summary>
    Button Kachel(string text, string? bild, string farbe, object tag, int schrift)
    {
        var innen = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        BitmapImage? bilddatei = BildLaden(bild);
        if (bilddatei != null)
            innen.Children.Add(new Image { Source = bilddatei, MaxHeight = 60, Margin = new Thickness(0, 0, 0, 2) });
        innen.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, FontSize = schrift });
        var b = new Button
        {
            Content = innen,
            Background = Hilfen.Pinsel(farbe),
            Foreground = Hilfen.Schrift(farbe),
            Margin = new Thickness(3),
            Tag = tag,
            MinWidth = 0,            // kleine Felder dürfen enger werden als Feld-Breite/Spaltenzahl
        };
        b.Click += KachelGetippt;
        return b;
    }

    void Blaettern(int richtung)
    {
        // In the page view, paging moves between key pages. In the list views, it moves between
        // slices of _liste.
        if (_ansicht == Ansicht.Seite)
        {
            // Vom A–Z-Blatt aus kommt man mit "vor" auf das Feld.
            if (_seite == 0) { if (richtung > 0) SeiteZeigen(1); return; }
            // Clamped to 0 through max(1, LetzteBelegteSeite). With the last used page at 3,
            // forward on page 3 stays on 3, and back from page 1 reaches the A–Z page.
            SeiteZeigen(Math.Clamp(_seite + richtung, 0, Math.Max(1, _feld.LetzteBelegteSeite)));
        }
        else
        {
            // Uses the same ceiling count as the drawing code. With 3 pages, forward on page index
            // 2 stays at 2. The grid is redrawn directly because only the slice changes.
            int seiten = Math.Max(1, (_liste.Count + _feld.TastenJeSeite - 1) / _feld.TastenJeSeite);
            _listenSeite = Math.Clamp(_listenSeite + richtung, 0, seiten - 1);
            KachelnZeichnen();
        }
    }

    void ZurueckZurGruppe()
    {
        // Only search and special views are left. After a booking from a page or list, the view
        // stays as it is.
        if (_ansicht is not (Ansicht.Suche or Ansicht.Sonder)) return;
        if (_vorSuche.Ansicht == Ansicht.Liste)
            ListeZeigen(_vorSuche.Liste, _vorSuche.Farbe);
        else
            SeiteZeigen(_vorSuche.Seite);
    }

    void SucheMerken()
    {
        // Records only from a page or list, so a second search keeps the original place to return
        // to.
        if (_ansicht is Ansicht.Seite or Ansicht.Liste)
            _vorSuche = (_ansicht, _seite, _liste, _listenFarbe);
    }

    void GruppenZurueck(object sender, RoutedEventArgs e)
    {
        // Steps back a whole block of visible tabs without going below 0; a start of 5 with 4
        // visible becomes 1.
        if (_gruppenStart > 0)
        {
            _gruppenStart = Math.Max(0, _gruppenStart - _feld.Parameter.GruppenSichtbar);
            GruppenZeichnen();
        }
    }

    void GruppenVor(object sender, RoutedEventArgs e)
    {
        // Advances only if a tab exists beyond the visible block. With 10 tabs and 4 visible,
        // start 4 moves to 8, and start 8 stays.
        if (_gruppenStart + _feld.Parameter.GruppenSichtbar < _reiter.Count)
        {
            _gruppenStart += _feld.Parameter.GruppenSichtbar;
            GruppenZeichnen();
        }
    }

    void ModusTextSetzen()
    {
        // Collects every active mode; with none active, the mode line is empty.
        var teile = new List<string>();
        if (_ansicht == Ansicht.Sonder) teile.Add("Preis tippen, Artikel wählen");
        if (_ansicht == Ansicht.Suche) teile.Add("Suchergebnis");
        if (_rueckgabe) teile.Add("Rückgabe");
        // Up to three decimals with trailing zeros dropped, so a quantity of 2 shows as "2 ×".
        if (_menge != null) teile.Add(_menge.Value.ToString("0.###", De) + " ×");
        if (_k.Preisliste2) teile.Add("Preisliste 2");
        if (_k.UstFrei) teile.Add("STEUERFREI");
        ModusText.Text = string.Join("  ", teile);
    }

    async Task ArtikelNrBuchen(string nr)
    {
        ArtikelStamm? a = K.Stamm.Artikel(nr);
        // An unknown or inactive article only raises an error and books nothing.
        if (a == null || !a.Aktiv)
        {
            Hilfen.Fehler(this, new InvalidOperationException(
                $"Artikel {nr} gibt es nicht mehr. Bitte das Tastenfeld prüfen."));
            return;
        }
        // A price must be typed when in the special-article view or when the article requires
        // price entry.
        await ArtikelBuchen(a, _ansicht == Ansicht.Sonder || a.PreiseingabeAnKasse);
    }

    /// <summary>Führt ein Tastenfeld-Kommando aus – Kasse, Bon, Geld, Gastro. False, wenn es kein Befehl oder ein Artikel ist.</summary>
    async Task<bool> KommandoAusfuehren(string kommando)
    {
        // False lets the caller treat the key as an article key.
        TastenBefehl? befehl = TastenBefehl.Deuten(kommando);
        if (befehl == null || befehl.Art == BefehlArt.Artikel) return false;

        // One empty event-args object serves all the handlers below, which are written as click
        // handlers.
        var leer = new RoutedEventArgs();
        switch (befehl.Art)
        {
            case BefehlArt.Seite:
                SeiteZeigen(befehl.Seite);
                break;
            case BefehlArt.EbeneVor:
                // From a list or search view, the current key page is shown first, so paging then
                // moves between key pages.
                if (_ansicht != Ansicht.Seite) SeiteZeigen(_seite);   // zurück aufs Blatt
                Blaettern(1);
                break;
            case BefehlArt.EbeneZurueck:
                if (_ansicht != Ansicht.Seite) SeiteZeigen(_seite);
                Blaettern(-1);
                break;
            case BefehlArt.Suche:
                IEnumerable<ArtikelStamm> trefferListe = K.Stamm.Artikel();
                string? trefferFarbe = null;
                // ARTGRP filters by group number, and a non-numeric value gives no hits. ARTBEZ
                // matches part of the description. Any other word matches part of the article
                // number, ignoring case.
                trefferListe = befehl.Wort switch
                {
                    "ARTGRP" => int.TryParse(befehl.Wert, out int g)
                        ? trefferListe.Where(a => a.WarengruppeNr == g) : [],
                    "ARTBEZ" => trefferListe.Where(a =>
                        a.Bezeichnung.Contains(befehl.Wert, StringComparison.CurrentCultureIgnoreCase)),
                    _ => trefferListe.Where(a => a.Nummer.Contains(befehl.Wert, StringComparison.OrdinalIgnoreCase)),
                };
                // A group search also colours the whole list in that group's key colour.
                if (befehl.Wort == "ARTGRP" && int.TryParse(befehl.Wert, out int nummer))
                    trefferFarbe = K.Stamm.Warengruppe(nummer)?.TastenFarbe;   // die ganze Liste in der Gruppenfarbe
                ListeZeigen(trefferListe, trefferFarbe);
                // An empty result still switches to the list and then reports the error.
                if (_liste.Count == 0) Hilfen.Fehler(this, new ArgumentException("Die Suchliste ist leer."));
                break;
            case BefehlArt.Makro:
                // Books each listed article in order without price entry. The first missing or
                // inactive one stops the rest, and those already booked stay on the receipt.
                foreach (string artikelNr in befehl.Liste)
                {
                    ArtikelStamm? folgeArtikel = K.Stamm.Artikel(artikelNr);
                    if (folgeArtikel == null || !folgeArtikel.Aktiv)
                    {
                        Hilfen.Fehler(this, new InvalidOperationException($"Artikel {artikelNr} aus dieser Taste gibt es nicht mehr."));
                        break;
                    }
                    await ArtikelBuchen(folgeArtikel, false);
                }
                break;

            // ---------------------- Kasse, Bon, Geld ----------------------
            case BefehlArt.Funktion:
                // Words ending in a colon carry a value in befehl.Wert.
                switch (befehl.Wort)
                {
                    case "STORNO": Storno(this, leer); break;
                    case "STORNOALLES": BonAbbrechen(this, leer); break;
                    case "MENGE+1": PlusEins(this, leer); break;
                    case "SONDERARTIKEL": Sonderartikel(this, leer); break;
                    case "RUECKGABE": Rueckgabe(this, leer); break;
                    case "SUCHE": Suchfeld.Focus(); break;
                    case "BONKOPIE": LetzterBon(this, leer); break;
                    case "EBON": EBonAufWunsch(this, leer); break;
                    case "KASSIERERWECHSEL": KassiererWechseln(this, leer); break;
                    case "KASSENSTURZ":
                    case "AUSGABE": case "EINNAHME": case "ABRECHNUNG":
                        Abrechnung(this, leer); break;
                    case "OEFFNESCHUBLADE":
                        Hilfen.Versuchen(this, () =>
                        {
                            Pruefe(Recht.SchubladeOhneVerkauf);
                            K.Journal.Schreiben("SchubladeGeoeffnet", new { Grund = "ohne Verkauf" }, K.Angemeldet?.Anzeige);
                            Bondrucker.SchubladeOeffnen(this);
                        });
                        break;
                    case "KARTE":
                    case "ZVT": Karte(this, leer); break;
                    case "ZVT_ABSCHLUSS": ZvtAbschluss(this, leer); break;
                    case "ZVT_BELEGKOPIE": ZvtBelegkopie(this, leer); break;
                    case "BAR": Bar(this, leer); break;
                    case "RABATT_POS": RabattPosition(this, leer); break;
                    case "RABATT_GES": RabattBon(this, leer); break;
                    case "RABATT_POS:":
                        await RabattFest(befehl.Wert, false, false); break;
                    case "RABATT_GES:":
                        await RabattFest(befehl.Wert, true, false); break;
                    case "RABEUR:":
                        // Only the part before the first semicolon is used as the amount.
                        await RabattFest(befehl.Wert.Split(';')[0], false, true); break;
                    case "ZUSATZTEXT": Zusatztext(this, leer); break;
                    case "ZUSATZTEXT:": await ZusatztextSetzen(befehl.Wert); break;
                    case "BONPARKEN": BonParken(this, leer); break;
                    case "PARKBONZURUECK": GeparkteBons(this, leer); break;
                    case "RUECKGABEBON": RueckgabeBon(this, leer); break;
                    case "GUTSCHEINAUSG": GutscheinAusgeben(this, leer); break;
                    case "GUTSCHEINEINL": GutscheinEinloesen(this, leer); break;
                    case "KUNDE": KundeWaehlen(this, leer); break;
                    case "KDINFO": KundeInfo(this, leer); break;
                    case "ÜBERWEISUNG":
                    case "RECHNUNG": RechnungAbschliessen(this, leer); break;
                    case "FORDERUNGSAUFL": ForderungKassieren(); break;
                    case "PREISLISTE": PreislisteUmschalten(); break;
                    case "SETPREISVK2": await Vk2Setzen(); break;
                    case "USTFREI": UstFreiUmschalten(); break;
                    case "PFANDRUECK": Leergut(this, leer); break;
                    case "LEERGUTKISTEN": LeergutKisten(this, leer); break;
                    case "RABATTCOUPON": Coupon(this, leer); break;
                    case "FREMDGUTSCHEIN": Fremdgutschein(this, leer); break;
                    case "ABBUCHUNG": Lastschrift(this, leer); break;
                    case "CASHBACK": Cashback(this, leer); break;
                    case "WERTKARTE": Wertkarte(this, leer); break;
                    case "BONUS": Bonus(); break;
                    case "AUFTRAG": Auftraege(this, leer); break;
                    case "WARENGUTSCHEIN": Warengutschein(); break;
                    case "WARENGUTSCHEINEINL": WarengutscheinEinloesen(); break;

                    case "ZEILEHOCH": ZeileWechseln(-1); break;
                    case "ZEILERUNTER": ZeileWechseln(1); break;

                    default:
                        // Unknown words are tried as gastro commands before an error is shown. The
                        // method still returns true, so the key is not treated as an article.
                        if (GastroKommandos.Contains(befehl.Wort))
                            await GastroKommando(befehl.Wort);
                        else
                            Hilfen.Fehler(this, new NotSupportedException(
                                $"Die Funktion {befehl.Wort} ist vorgesehen und ist vorgesehen, aber in dieser Version noch nicht verfügbar."));
                        break;
                }
                break;
        }
        return true;
    }

    /// <summary>Die gewählte Zeile rauf oder runter.</summary>
    void ZeileWechseln(int richtung)
    {
        if (Positionen.Items.Count == 0) return;
        // With nothing selected, the first move in either direction selects the last row. With 5
        // rows and row 0 selected, moving up clamps to 0.
        int i = Positionen.SelectedIndex < 0
            ? Positionen.Items.Count - 1   // keine Zeile gewählt: die erste Bewegung nimmt die letzte
            : Positionen.SelectedIndex + richtung;
        Positionen.SelectedIndex = Math.Clamp(i, 0, Positionen.Items.Count - 1);
        Positionen.ScrollIntoView(Positionen.SelectedItem);
    }

    async Task ArtikelBuchen(ArtikelStamm a, bool mitPreis)
    {
        await Ausfuehren(async () =>
        {
            // Selling needs the sales right, and return mode also needs the return right.
            Pruefe(Recht.Verkaufen);
            if (_rueckgabe) Pruefe(Recht.Retoure);
            long? preis = null;
            if (mitPreis)
            {
                // An empty entry stops the booking before anything is posted.
                if (_eingabe.Length == 0)
                    throw new ArgumentException($"Für „{a.Bezeichnung}“ bitte zuerst den Preis eintippen (z. B. 12,50) und dann die Taste drücken.");
                preis = BetragAusEingabe();
            }
            // Answering No cancels the booking but keeps the typed input, quantity and return flag
            // for another try.
            if (a.Mindestalter > 0 && MessageBox.Show(this,
                $"„{a.Bezeichnung}“ ist erst ab {a.Mindestalter} Jahren erlaubt.\n\nAlter geprüft?",
                "Jugendschutz", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The quantity defaults to 1 and is negated in return mode, so 3 becomes -3.
            decimal menge = (_menge ?? 1) * (_rueckgabe ? -1 : 1);
            // The last receipt is cleared before booking.
            _letzterBon = null;
            Kasse.Core.Vorgaenge.Position? pos = await _k.Buchen(a, menge, preis, K.Angemeldet?.Anzeige);
            // The entry state is reset only after Buchen returned. If it throws, the input stays
            // for a retry.
            _eingabe = "";
            _menge = null;
            _rueckgabe = false;

            // No prompt appears without a booked position, and blank text sets nothing.
            if (a.ZusatztextErforderlich && pos != null)
            {
                string text = Hilfen.Abfragen(this, "Zusatztext", $"„{a.Bezeichnung}“ braucht einen Zusatztext (z. B. Seriennummer):", "");
                if (!string.IsNullOrWhiteSpace(text)) _k.Zusatztext(pos.PosNr, text);
            }
            // Returns to the remembered page or list if the booking came from search or special
            // view.
            ZurueckZurGruppe();
        });
    }

    /// <summary>Die eingetippte Zahl als Euro-Betrag.</summary>
    long BetragAusEingabe() => K.Stamm.KassenEinstellungen().BetragLesen(_eingabe);

    /// <summary>
    /// Runs the typed search field text as a search.
    /// </summary>
    async void Suchen(object sender, RoutedEventArgs e) => await SucheAusfuehren(Suchfeld.Text);

    async void SuchfeldTaste(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Enter triggers a search. Marking it handled stops further processing of the key.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // With an empty search field but digits typed on the keypad, the keypad input is searched
        // and flagged as such.
        if (Suchfeld.Text.Trim().Length == 0 && _eingabe.Length > 0)
            await SucheAusfuehren(_eingabe, ausZiffernblock: true);
        else
            await SucheAusfuehren(Suchfeld.Text);
    }
}
