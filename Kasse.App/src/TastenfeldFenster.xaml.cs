/*
 * Code-behind of a WPF window for editing the cash register's key layout (Tastenfeld). It covers
 * pages of article and command keys in a grid, 16 group keys that jump to a page, layout
 * parameters, automatic filling, and saving, import and export. All edits change the object in
 * _feld; the selection lives in _seite, _platz and _grp, and the editor fields (_hg, _schrift,
 * _bild and the _grp… fields) mirror the selected key until it is saved. Most handlers follow one
 * order: change _feld, call Geaendert, redraw with RasterZeichnen or GruppenZeichnen, then reload
 * the editor with TasteLaden or GruppeLaden. Closing asks whether to save unsaved changes.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Das Tastenfeld: Seiten ansehen, Tasten belegen, Farben und Bilder, Gruppentasten,
/// Parameter und automatische Vorlage.
/// </summary>
public partial class TastenfeldFenster : Window
{
    /// <summary>Grundfarbe einer Taste und einer Gruppentaste.</summary>
    private const string Standardfarbe = "#E0E0E0";

    /// <summary>
    /// Reads KassenKontext.Aktuell on every access, so master data and the logged-in user come from
    /// whatever context is current at call time.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// The layout being edited; it is replaced as a whole by AllesAutomatisch and Importieren and
    /// reaches storage only through SpeichernIntern.
    /// </summary>
    private Tastenfeld _feld;
    /// <summary>
    /// Page shown in the grid, kept within 0..MaxSeiten by SeiteWechseln; page 0 is the fixed A–Z
    /// page and cannot be edited.
    /// </summary>
    private int _seite;
    /// <summary>
    /// Set by Geaendert and cleared only after a successful save; the Closing handler asks to save
    /// only while it is true.
    /// </summary>
    private bool _geaendert;
    private int? _platz;                                   // markierte Taste (0-based)
    /// <summary>
    /// Editor state of the selected key (background, font colour, image); it is written to _feld
    /// only by TasteSpeichern.
    /// </summary>
    private string _hg = Standardfarbe;
    private string? _schrift;                              // null = automatisch
    private string? _bild;
    /// <summary>
    /// Colour pattern for new keys and for SeiteEinfaerben; a font of null means the font colour is
    /// derived from the background.
    /// </summary>
    private (string Hg, string? Schrift) _muster = ("#BBDEFB", null);
    private int? _grp;                                     // markierte Gruppentaste (0-based)
    /// <summary>
    /// Editor state of the selected group key, loaded by GruppeLaden and written to _feld only by
    /// GrpSpeichern.
    /// </summary>
    private string _grpHg = Standardfarbe;
    private string? _grpSchrift;
    private string? _grpBild;
    /// <summary>
    /// Product group linked to the group key; set when one is picked in "aus Warengruppe" or loaded
    /// from an existing group key.
    /// </summary>
    private int? _grpWarengruppe;
    /// <summary>
    /// True while TasteLaden or GruppeLaden fill controls from code, so that the TextChanged and
    /// SelectionChanged handlers ignore those changes.
    /// </summary>
    private bool _laden;

    public TastenfeldFenster()
    {
        InitializeComponent();
        _feld = K.Stamm.Tastenfeld();
        // The start page is raised to at least 1, so the window never opens on the fixed A–Z page.
        _seite = Math.Max(1, _feld.Parameter.Startseite);

        // Both combo boxes share one list of entries that show number and name of each product
        // group.
        var gruppen = K.Stamm.Warengruppen()
            .Select(g => new GruppenEintrag(g, $"{g.Nr}  {g.Bezeichnung}")).ToList();
        SeitenGruppe.ItemsSource = gruppen;
        GrpAusWarengruppe.ItemsSource = gruppen;

        // The two colour pickers report a chosen colour; the radio buttons decide whether it goes
        // to the font or the background, and switching them refreshes the picker.
        TastenFarben.Gewaehlt += TastenFarbeGewaehlt;
        GrpFarben.Gewaehlt += GruppenFarbeGewaehlt;
        ZielSchrift.Checked += (_, _) => FarbenZeigen();
        ZielHintergrund.Checked += (_, _) => FarbenZeigen();
        GrpZielSchrift.Checked += (_, _) => GrpFarbenZeigen();
        GrpZielHintergrund.Checked += (_, _) => GrpFarbenZeigen();
        // Yes saves and keeps the window open if saving fails, Cancel keeps it open, and No closes
        // it without saving.
        Closing += (_, e) =>
        {
            if (!_geaendert) return;
            var antwort = MessageBox.Show(this, "Änderungen am Tastenfeld speichern?",
                "Tastenfeld", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (antwort == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (antwort == MessageBoxResult.Yes && !SpeichernIntern()) e.Cancel = true;
        };

        AllesAnzeigen();
        MusterZeigen();
    }

    /// <summary>
    /// Marks the layout as changed and shows the given status text, or a default notice when none
    /// is given.
    /// </summary>
    private void Geaendert(string? meldung = null)
    {
        _geaendert = true;
        Status.Text = meldung ?? "Nicht gespeicherte Änderungen";
    }

    // ---- ansehen ---------------------------------------------------------

    private void AllesAnzeigen()
    {
        // Fills the parameter boxes from the layout and clears both selections before redrawing,
        // so each editor falls back to its "please click" prompt.
        var p = _feld.Parameter;
        ParSpalten.Text = p.Spalten.ToString();
        ParZeilen.Text = p.Zeilen.ToString();
        ParSchrift.Text = p.Schriftgroesse.ToString();
        ParSeiten.Text = p.MaxSeiten.ToString();
        ParStart.Text = p.Startseite.ToString();
        GrpSichtbar.Text = p.GruppenSichtbar.ToString();
        GrpSchrift.Text = p.GruppenSchriftgroesse.ToString();
        _platz = null;
        _grp = null;
        TasteLaden();
        RasterZeichnen();
        GruppenZeichnen();
        GruppeLaden();
    }

    private void RasterZeichnen()
    {
        var p = _feld.Parameter;
        SeitenFeld.Text = _seite.ToString();
        // Collects the group keys whose target is the current page, so the info line names them.
        var ziele = _feld.GruppenGeordnet().Where(g => g.Seite == _seite)
            .Select(g => g.Bezeichnung).ToList();
        SeitenInfo.Text = _seite == 0
            ? "Seite 0 ist fest mit den Buchstaben A–Z belegt (Artikel nach Anfangsbuchstaben)."
            : $"belegt bis Seite {_feld.LetzteBelegteSeite}"
              + (ziele.Count > 0 ? " · Ziel der Gruppentaste " + string.Join(", ", ziele) : "");
        // The editing panel is disabled on page 0 because its keys are fixed.
        BearbeitenBox.IsEnabled = _seite > 0;
        Raster.Children.Clear();
        Raster.Columns = p.Spalten;
        Raster.Rows = p.Zeilen;
        // Builds Spalten × Zeilen buttons; the Tag holds the 0-based key index that TasteGeklickt
        // reads back.
        for (int i = 0; i < p.Spalten * p.Zeilen; i++)
        {
            var knopf = new Button
            {
                Margin = new Thickness(2),
                FontSize = p.Schriftgroesse,
                Tag = i,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(2),
            };
            // With a grid that has two buttons more than TastenJeSeite, for example 6 × 5 = 30 and
            // 28 keys per page, index 28 becomes "back" and index 29 "forward".
            if (i >= _feld.TastenJeSeite) // die letzten beiden Tasten blättern auf jeder Seite
            {
                int richtung = i == _feld.TastenJeSeite ? -1 : 1;
                knopf.Content = richtung < 0 ? "◀ zurück" : "vor ▶";
                knopf.Click += (_, _) => SeiteWechseln(_seite + richtung);
                knopf.ToolTip = "Blättern (in der Kasse genauso)";
            }
            else if (_seite == 0) // die Buchstaben-A–Z-Seite ist fest
            {
                // Indices 0 to 25 show the letters A to Z; any further buttons on page 0 stay
                // blank, and all of them are disabled.
                knopf.Content = i < 26 ? ((char)('A' + i)).ToString() : "";
                knopf.IsEnabled = false;
            }
            else
            {
                var t = _feld.Hole(_seite, i);
                knopf.Content = TastenInhalt(t, p.Schriftgroesse);
                // A free slot is white with grey text; a set key uses its own background and font
                // colour.
                knopf.Background = t == null ? Brushes.White : Hilfen.Pinsel(t.Hintergrund);
                knopf.Foreground = t == null ? Brushes.Gray : SchriftPinsel(t.Hintergrund, t.Schrift);
                knopf.ToolTip = t == null ? $"Taste {i + 1}: frei" : $"Taste {i + 1}: {Beschreibung(t.Inhalt)}";
                // The selected key gets a thick border in the window's accent colour.
                if (i == _platz)
                {
                    knopf.BorderBrush = (Brush)FindResource("Akzent");
                    knopf.BorderThickness = new Thickness(4);
                }
                knopf.Click += TasteGeklickt;
            }
            Raster.Children.Add(knopf);
        }
    }

    /// <summary>
    /// Builds the button content: an optional image above the label, or an empty text block for a
    /// free slot.
    /// </summary>
    private static object TastenInhalt(Taste? t, int schrift)
    {
        var stapel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (t == null)
        {
            stapel.Children.Add(new TextBlock { Text = "", FontSize = schrift });
            return stapel;
        }
        var artikel = t.ArtikelNr != null ? K.Stamm.Artikel(t.ArtikelNr) : null;
        // Hilfen.TastenBild picks the image path from the key's own image, its article number and
        // the article's image; nothing is shown when the file does not exist.
        var bild = Hilfen.TastenBild(t.Bild, t.ArtikelNr, artikel?.Bild);
        if (bild != null && File.Exists(bild))
            try
            {
                // A file that cannot be read, has an unsupported format or gives an invalid URI
                // leaves the button with its text only.
                stapel.Children.Add(new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(bild)),
                    MaxHeight = 40
                });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException) { }
        // Keys without an article whose command reads as a page jump get an arrow in front of
        // their label.
        var sprung = t.ArtikelNr == null
            && TastenBefehl.Deuten(t.Kommando)?.Art == BefehlArt.Seite;
        stapel.Children.Add(new TextBlock
        {
            Text = (sprung ? "➜ " : "") + t.Beschriftung,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            FontSize = schrift
        });
        return stapel;
    }

    /// <summary>
    /// An explicit font colour wins; otherwise Hilfen.Schrift chooses one from the background.
    /// </summary>
    private static Brush SchriftPinsel(string hintergrund, string? schrift)
        => schrift != null ? Hilfen.Pinsel(schrift) : Hilfen.Schrift(hintergrund);

    private void SeiteWechseln(int seite)
    {
        // Out-of-range targets are clamped: with MaxSeiten 10, "vor" on page 10 or typing 15 stays
        // on or goes to page 10, and "zurück" on page 0 stays on 0.
        seite = Math.Clamp(seite, 0, _feld.Parameter.MaxSeiten);
        // When the page does not change, only the page box is reset, which also undoes an
        // out-of-range entry that clamps back to the current page.
        if (seite == _seite) { SeitenFeld.Text = _seite.ToString(); return; }
        _seite = seite;
        _platz = null;
        TasteLaden();
        RasterZeichnen();
    }

    private void SeiteZurueck(object sender, RoutedEventArgs e) => SeiteWechseln(_seite - 1);
    private void SeiteVor(object sender, RoutedEventArgs e) => SeiteWechseln(_seite + 1);

    private void SeitenFeldTaste(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the page box acts like leaving the box and is marked handled.
        if (e.Key == System.Windows.Input.Key.Enter) { SeitenFeldVerlassen(sender, e); e.Handled = true; }
    }

    private void SeitenFeldVerlassen(object sender, RoutedEventArgs e)
    {
        // Text that is not a number puts the current page number back into the box.
        if (int.TryParse(SeitenFeld.Text.Trim(), out int seite)) SeiteWechseln(seite);
        else SeitenFeld.Text = _seite.ToString();
    }

    private void SeiteEinfuegen(object sender, RoutedEventArgs e)
    {
        if (_seite == 0) return;
        // The current page number now refers to the new empty page, which is what the redraw
        // shows; the key selection stays as it was.
        _feld.SeiteEinfuegen(_seite);
        Geaendert($"Leere Seite {_seite} eingefügt; Gruppentasten und Sprungtasten wurden angepasst.");
        RasterZeichnen();
        GruppenZeichnen();
    }

    private void SeiteLoeschen(object sender, RoutedEventArgs e)
    {
        if (_seite == 0) return;
        if (MessageBox.Show(this, $"Seite {_seite} mit allen Tasten löschen? Die folgenden Seiten rücken nach.",
                "Seite löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The following pages move up one number, so _seite now shows the page that followed, and
        // the selection is cleared.
        _feld.SeiteLoeschen(_seite);
        _platz = null;
        Geaendert($"Seite {_seite} gelöscht.");
        TasteLaden();
        RasterZeichnen();
        GruppenZeichnen();
    }

    // ---- Belegung --------------------------------------------------------

    /// <summary>Belegt ab der gewählten Taste die Artikel der gewählten Warengruppe;
    /// passen sie nicht auf die gewählte Seite, geht es auf den folgenden Seiten weiter.</summary>
    private void SeiteAutomatisch(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
            if (_seite == 0) throw new InvalidOperationException("Seite 0 ist fest belegt.");
            if (SeitenGruppe.SelectedItem is not GruppenEintrag ziel)
                throw new ArgumentException("Bitte eine Warengruppe wählen.");
            // "ab Taste" is entered 1-based: 5 becomes index 4; valid entries run from 1 to
            // TastenJeSeite.
            int ab = Hilfen.ZahlLesen(SeitenAb.Text, "ab Taste") - 1;
            if (ab < 0 || ab >= _feld.TastenJeSeite)
                throw new ArgumentException($"„ab Taste“: 1 bis {_feld.TastenJeSeite}.");
            // Returns how many keys were filled and the last page used; articles of the group are
            // ordered by name.
            var (belegt, letzte) = _feld.AutomatischBelegenMitSeiten(_seite, ab, K.Stamm.Artikel(),
                ziel.G, Sortierung.Bezeichnung, false);
            // When the fill ran past the current page, the message says which pages were filled.
            Geaendert(letzte > _seite
                ? $"{belegt} Artikel auf Seite {_seite} bis {letzte} belegt (blättern mit „vor“)."
                : $"{belegt} Tasten belegt.");
            TasteLaden();
            RasterZeichnen();
            GruppenZeichnen();
        });
    }

    private void SeiteEinfaerben(object sender, RoutedEventArgs e)
    {
        if (_seite == 0) return;
        // Colours every key on the current page with the colour pattern.
        _feld.SeiteEinfaerben(_seite, _muster.Hg, _muster.Schrift);
        Geaendert("Seite im Farbmuster eingefärbt.");
        TasteLaden(); RasterZeichnen();
    }

    private void SeiteLeeren(object sender, RoutedEventArgs e)
    {
        if (_seite == 0) return;
        if (MessageBox.Show(this, $"Alle Tasten auf Seite {_seite} leeren?", "Seite leeren",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _feld.SeiteLeeren(_seite);
        Geaendert();
        TasteLaden(); RasterZeichnen();
    }

    private void TasteGeklickt(object sender, RoutedEventArgs e)
    {
        // The Tag set in RasterZeichnen gives the index of the clicked key.
        int platz = (int)((Button)sender).Tag!;
        // In swap mode with another key already selected, the two keys change places, swap mode is
        // switched off and the selection follows the clicked key.
        if (TauschModus.IsChecked == true && _platz is { } quelle && quelle != platz)
        {
            _feld.Tauschen(_seite, quelle, platz);
            TauschModus.IsChecked = false;
            _platz = platz;
            Geaendert($"Taste {quelle + 1} und {platz + 1} getauscht.");
        }
        else _platz = platz;
        TasteLaden();
        RasterZeichnen();
        // Focus goes to the content box so an article number can be typed right after clicking.
        InhaltFeld.Focus();
    }

    private void TasteLaden()
    {
        // Fills the editor from the selected key; with no selection or a free slot the fields are
        // empty.
        _laden = true;
        var t = _platz is { } p ? _feld.Hole(_seite, p) : null;
        PlatzInfo.Text = _platz is { } q ? $"Seite {_seite}, Taste {q + 1}" + (t == null ? " (frei)" : "")
                                         : "Bitte links eine Taste anklicken.";
        InhaltFeld.Text = t?.Inhalt ?? "";
        BeschriftungFeld.Text = t?.Beschriftung ?? "";
        // A free slot starts with the colour pattern; a set key keeps its own colours, including a
        // font of null meaning automatic.
        _hg = t?.Hintergrund ?? _muster.Hg;
        _schrift = t == null ? _muster.Schrift : t.Schrift;
        _bild = t?.Bild;
        InhaltInfo.Text = t == null ? "" : Beschreibung(t.Inhalt);
        _laden = false;
        FarbenZeigen();
    }

    private void FarbenZeigen()
    {
        Vorschau.Background = Hilfen.Pinsel(_hg);
        VorschauText.Foreground = SchriftPinsel(_hg, _schrift);
        VorschauText.Text = BeschriftungFeld.Text.Length > 0 ? BeschriftungFeld.Text : "Vorschau";
        // The shared picker shows the colour of the chosen target; an automatic font is passed as
        // an empty string.
        TastenFarben.Farbe = ZielSchrift.IsChecked == true ? _schrift ?? "" : _hg;
        // Taste.BildAuto is shown as the automatic image by article number; a file path shows only
        // its file name.
        BildText.Text = _bild == null ? "kein Bild"
            : _bild == Taste.BildAuto ? "auto (Bild zur Artikelnummer)" : Path.GetFileName(_bild);
    }

    private void TastenFarbeGewaehlt(string farbe)
    {
        // The chosen colour goes to the font or the background, depending on the radio buttons.
        if (ZielSchrift.IsChecked == true) _schrift = farbe; else _hg = farbe;
        FarbenZeigen();
    }

    private void SchriftAutomatisch(object sender, RoutedEventArgs e) { _schrift = null; FarbenZeigen(); }

    private void BeschriftungGeaendert(object sender, System.Windows.Controls.TextChangedEventArgs e)
    { if (!_laden && IsLoaded) FarbenZeigen(); }

    private void MusterZeigen()
    {
        MusterVorschau.Background = Hilfen.Pinsel(_muster.Hg);
        MusterText.Foreground = SchriftPinsel(_muster.Hg, _muster.Schrift);
    }

    /// <summary>
    /// Copies the pattern into the editor; AlsMuster does the reverse. Neither changes _feld.
    /// </summary>
    private void WieMuster(object sender, RoutedEventArgs e) { _hg = _muster.Hg; _schrift = _muster.Schrift; FarbenZeigen(); }
    private void AlsMuster(object sender, RoutedEventArgs e) { _muster = (_hg, _schrift); MusterZeigen(); }

    private void BildWaehlen(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        // The chosen file path is only held in _bild; it reaches the key when TasteSpeichern runs.
        if (dialog.ShowDialog(this) == true) { _bild = dialog.FileName; FarbenZeigen(); }
    }

    private void BildAuto(object sender, RoutedEventArgs e) { _bild = Taste.BildAuto; FarbenZeigen(); }
    private void BildEntfernen(object sender, RoutedEventArgs e) { _bild = null; FarbenZeigen(); }

    /// <summary>
    /// Describes a key's content in words: an article number is tried first, then a command; empty
    /// or blank content gives an empty text.
    /// </summary>
    private static string Beschreibung(string inhalt)
    {
        if (string.IsNullOrWhiteSpace(inhalt)) return "";
        var artikel = K.Stamm.Artikel(inhalt.Trim());
        // For an article it shows name and gross price, and warns when it is deactivated.
        if (artikel != null)
            return $"Artikel: {artikel.Bezeichnung}, {Hilfen.Euro(artikel.VkBruttoCent)} €"
                   + (artikel.Aktiv ? "" : " (deaktiviert!)");
        var befehl = TastenBefehl.Deuten(inhalt);
        // Each kind of command gets its own text; macro entries that are no known article are
        // marked as unknown.
        return befehl?.Art switch
        {
            BefehlArt.Seite => befehl.Seite == 0 ? "Sprung auf Seite 0 (A–Z)" : $"Sprung auf Seite {befehl.Seite}",
            BefehlArt.Makro => "Mehrere Artikel mit einem Tastendruck: "
                               + string.Join(", ", befehl.Liste.Select(n => K.Stamm.Artikel(n)?.Bezeichnung ?? n + " (unbekannt!)")),
            BefehlArt.Suche => befehl.Wort == "ARTGRP"
                ? "Suchliste: alle Artikel der Warengruppe " + befehl.Wert
                : befehl.Wort == "ARTBEZ"
                    ? "Suchliste: Bezeichnung enthält „" + befehl.Wert + "“"
                    : "Suchliste: Artikelnummer enthält „" + befehl.Wert + "“",
            BefehlArt.EbeneVor => "Eine Seite weiter",
            BefehlArt.EbeneZurueck => "Eine Seite zurück",
            BefehlArt.Funktion => TastenBefehl.Bekannt.FirstOrDefault(k => k.Wort == befehl.Wort).Beschreibung
                                  is { } b ? "Funktion: " + b
                                  : "Funktion " + befehl.Wort + " (folgt mit Meilenstein 3)",
            _ => "Unbekannt: weder Artikelnummer noch Kommando",
        };
    }

    private void InhaltVerlassen(object sender, RoutedEventArgs e) => InhaltPruefen();

    private void InhaltTaste(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the content box saves the key at once.
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;
        TasteSpeichern(sender, e);
    }

    /// <summary>Wird im Inhaltsfeld eine Artikelnummer eingetragen, übernimmt die Taste die Daten
    /// des Artikels, sofern die Beschriftung leer ist oder die Taste bisher einen anderen Artikel trägt.</summary>
    private void InhaltPruefen()
    {
        // Updates the description and may pull in the article's data.
        var text = InhaltFeld.Text.Trim();
        InhaltInfo.Text = Beschreibung(text);
        // The article is taken over when the label is empty or the selected key holds another
        // article: a key with article 100 labelled "Cola" takes over 110 when it is typed, but
        // typing 100 again keeps the custom label.
        if (K.Stamm.Artikel(text) is { } a && (BeschriftungFeld.Text.Length == 0 ||
            _platz is { } p && _feld.Hole(_seite, p)?.ArtikelNr != a.Nummer))
            ArtikelUebernehmen(a);
    }

    private void ArtikelUebernehmen(ArtikelStamm a)
    {
        // Sets number and name; the background comes from the product group's key colour when that
        // group exists.
        InhaltFeld.Text = a.Nummer;
        BeschriftungFeld.Text = a.Bezeichnung;
        if (K.Stamm.Warengruppe(a.WarengruppeNr) is { } g)
            _hg = g.TastenFarbe; // Artikeltaste = Farbe der Warengruppe
        // An article image is used only when the key has no image yet, so a chosen image is kept.
        if (_bild == null && a.Bild != null) _bild = a.Bild;
        InhaltInfo.Text = Beschreibung(a.Nummer);
        FarbenZeigen();
    }

    private void ArtikelWaehlen(object sender, RoutedEventArgs e)
    {
        // The selection dialog returns an article or nothing; nothing leaves the editor unchanged.
        if (TastenAuswahl.Artikel(this) is { } a) ArtikelUebernehmen(a);
    }

    /// <summary>Übernimmt ein gewähltes Kommando; die Beschriftung nur, wenn sie leer ist
    /// oder die Taste noch frei.</summary>
    private void KommandoWaehlen(object sender, RoutedEventArgs e)
    {
        // The dialog is given MaxSeiten for page jumps; the method returns when no command and
        // label come back.
        if (TastenAuswahl.Kommando(this, _feld.Parameter.MaxSeiten) is not var (kommando, beschriftung))
            return;
        InhaltFeld.Text = kommando;
        // The suggested label replaces the text only when the label is empty or the selected slot
        // is still free.
        if (BeschriftungFeld.Text.Length == 0 || _feld.Hole(_seite, _platz ?? -1) is null)
            BeschriftungFeld.Text = beschriftung;
        InhaltInfo.Text = Beschreibung(kommando);
        FarbenZeigen();
    }

    private void TasteSpeichern(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        // Every check throws inside Hilfen.Versuchen, so nothing is written to _feld when any of
        // them fails.
        if (_platz is not { } platz) throw new ArgumentException("Bitte zuerst links eine Taste anklicken.");
        string inhalt = InhaltFeld.Text.Trim();
        string beschriftung = BeschriftungFeld.Text.Trim();
        if (inhalt.Length == 0)
            throw new ArgumentException("Bitte eine Artikelnummer oder ein Kommando eintragen "
                                        + "(Knöpfe „Artikel …“ und „Kommando …“).");
        string? artikelNr = null, kommando = null;
        // Content is first looked up as an article number; only when that fails is it read as a
        // command.
        var artikel = K.Stamm.Artikel(inhalt);
        if (artikel != null)
        {
            // A deactivated article cannot be placed; a missing label is filled with the article's
            // name.
            if (!artikel.Aktiv) throw new InvalidOperationException($"Artikel {artikel.Nummer} ist deaktiviert.");
            artikelNr = artikel.Nummer;
            if (beschriftung.Length == 0) beschriftung = artikel.Bezeichnung;
        }
        else
        {
            var befehl = TastenBefehl.Deuten(inhalt);
            if (befehl.Art == BefehlArt.Unbekannt)
                throw new ArgumentException($"„{inhalt}“ ist weder eine Artikelnummer noch ein Kommando.");
            if (befehl.Art == BefehlArt.Makro)
            {
                if (befehl.Liste.Count == 0)
                    throw new ArgumentException("Nach „M:“ bitte Artikelnummern mit Semikolon getrennt eintragen, z. B. M:100;110.");
                // Every macro entry must be an existing, active article; all invalid numbers are
                // listed together.
                var ungueltigeArtikel = befehl.Liste.Where(n => K.Stamm.Artikel(n) is not { Aktiv: true }).ToList();
                if (ungueltigeArtikel.Count > 0)
                    throw new ArgumentException("Im Makro unbekannt oder deaktiviert: " + string.Join(", ", ungueltigeArtikel) + ".");
                // Ein Makro schreibt den Preis fest: Preiseingabe ist so nicht möglich.
                if (befehl.Liste.Select(n => K.Stamm.Artikel(n)).FirstOrDefault(x => x?.PreiseingabeAnKasse == true) is { } mitPreis)
                    throw new ArgumentException($"„{mitPreis.Bezeichnung}“ verlangt eine Preiseingabe und kann nicht in einem Makro liegen.");
            }
            // A page jump may not target a page above MaxSeiten.
            if (befehl.Art == BefehlArt.Seite && befehl.Seite > _feld.Parameter.MaxSeiten)
                throw new ArgumentException($"Seite {befehl.Seite} gibt es nicht (Höchstzahl {_feld.Parameter.MaxSeiten}).");
            // Function commands are stored as word plus value as read by TastenBefehl.Deuten; all
            // other commands keep the trimmed input.
            kommando = befehl.Art == BefehlArt.Funktion ? befehl.Wort + befehl.Wert : inhalt;
            if (beschriftung.Length == 0) beschriftung = inhalt;
        }
        // The key takes the editor's colours and image; exactly one of article number and command
        // is set.
        _feld.Setzen(new Taste(_seite, platz, artikelNr, kommando, beschriftung, _hg, _schrift, _bild));
        Geaendert($"Taste {platz + 1} gespeichert.");
        // Saving key 5 (index 4) moves the selection to key 6 when that slot is free and still on
        // the page; otherwise the saved key stays selected.
        if (platz + 1 < _feld.TastenJeSeite && _feld.Hole(_seite, platz + 1) == null)
            _platz = platz + 1; // weiter zur nächsten freien Taste
            TasteLaden();
            RasterZeichnen();
            InhaltFeld.Focus();
        });
    }

    private void TasteLoeschen(object sender, RoutedEventArgs e)
    {
        if (_platz is not { } platz) return;
        // Clears the selected key; the selection stays on the now free slot.
        _feld.Loeschen(_seite, platz);
        Geaendert($"Taste {platz + 1} geleert.");
        TasteLaden();
        RasterZeichnen();
    }

    private void Bewegen(int dx, int dy)
    {
        if (_platz is not { } platz || _seite == 0) return;
        // Verschieben returns the key's new index; when it is unchanged nothing is marked and
        // nothing is redrawn.
        int neu = _feld.Verschieben(_seite, platz, dx, dy);
        if (neu == platz) return;
        _platz = neu;
        Geaendert();
        TasteLaden();
        RasterZeichnen();
    }

    /// <summary>
    /// dx moves by columns and dy by rows, so up is (0, −1) and right is (1, 0).
    /// </summary>
    private void NachOben(object sender, RoutedEventArgs e) => Bewegen(0, -1);
    private void NachUnten(object sender, RoutedEventArgs e) => Bewegen(0, 1);
    private void NachLinks(object sender, RoutedEventArgs e) => Bewegen(-1, 0);
    private void NachRechts(object sender, RoutedEventArgs e) => Bewegen(1, 0);

    // ---- Gruppentasten ----------------------------------------------------

    private void GruppenZeichnen()
    {
        // Always draws 16 group slots, set or free; a free slot shows only its 1-based number.
        GruppenRaster.Children.Clear();
        for (int i = 0; i < 16; i++)
        {
            var g = _feld.Gruppe(i);
            var knopf = new Button
            {
                Tag = i,
                Margin = new Thickness(2),
                MinWidth = 0,
                FontSize = _feld.Parameter.GruppenSchriftgroesse,
                Content = new TextBlock
                {
                    Text = g == null ? $"({i + 1})" : $"{g.Bezeichnung}\n→ Seite {g.Seite}",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                },
                Background = g == null ? Brushes.White : Hilfen.Pinsel(g.Farbe),
                Foreground = g == null ? Brushes.Gray : SchriftPinsel(g.Farbe, g.Schrift),
            };
            if (i == _grp)
            {
                knopf.BorderBrush = (Brush)FindResource("Akzent");
                knopf.BorderThickness = new Thickness(4);
            }
            // Set group keys at or beyond GruppenSichtbar get a hint that the register shows them
            // only after paging.
            if (i >= _feld.Parameter.GruppenSichtbar && g != null)
                knopf.ToolTip = "In der Kasse erst nach Blättern sichtbar";
            // The click selects the group key and reloads the editor; the full redraw moves the
            // highlighted border.
            knopf.Click += (_, _) => { _grp = (int)knopf.Tag!; GruppeLaden(); GruppenZeichnen(); };
            GruppenRaster.Children.Add(knopf);
        }
    }

    private void GruppeLaden()
    {
        _laden = true;
        // Fills the group editor from the selected slot; a free slot gets the default colour and
        // no image or product group.
        var g = _grp is { } p ? _feld.Gruppe(p) : null;
        GrpInfo.Text = _grp is { } q ? $"Gruppentaste {q + 1}" + (g == null ? " (frei)" : "")
                                     : "Bitte oben eine Gruppentaste anklicken.";
        GrpText.Text = g?.Bezeichnung ?? "";
        // A free slot suggests the current page as target, or page 1 while page 0 is shown.
        GrpSeite.Text = (g?.Seite ?? Math.Max(1, _seite)).ToString();
        _grpHg = g?.Farbe ?? Standardfarbe;
        _grpSchrift = g?.Schrift;
        _grpBild = g?.Bild;
        _grpWarengruppe = g?.WarengruppeNr;
        // Resetting the combo box under _laden keeps GruppeAusWarengruppe from firing for it.
        GrpAusWarengruppe.SelectedItem = null;
        _laden = false;
        GrpFarbenZeigen();
    }

    private void GrpFarbenZeigen()
    {
        GrpVorschau.Background = Hilfen.Pinsel(_grpHg);
        GrpVorschauText.Foreground = SchriftPinsel(_grpHg, _grpSchrift);
        GrpVorschauText.Text = GrpText.Text.Length > 0 ? GrpText.Text : "Vorschau";
        // As with article keys, an automatic font is shown as an empty string in the picker.
        GrpFarben.Farbe = GrpZielSchrift.IsChecked == true ? _grpSchrift ?? "" : _grpHg;
        GrpBildText.Text = _grpBild == null ? "kein Bild" : Path.GetFileName(_grpBild);
    }

    private void GruppenFarbeGewaehlt(string farbe)
    {
        if (GrpZielSchrift.IsChecked == true) _grpSchrift = farbe; else _grpHg = farbe;
        GrpFarbenZeigen();
    }

    private void GrpSchriftAutomatisch(object sender, RoutedEventArgs e) { _grpSchrift = null; GrpFarbenZeigen(); }

    private void GrpTextGeaendert(object sender, System.Windows.Controls.TextChangedEventArgs e)
    { if (!_laden && IsLoaded) GrpFarbenZeigen(); }

    /// <summary>Nach „aus Warengruppe“ übernimmt die Gruppentaste Bezeichnung und Farbe der
    /// Warengruppe; „Sprung zu Tasten-Seite“ zeigt die erste Seite mit Artikeln dieser Warengruppe.</summary>
    private void GruppeAusWarengruppe(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores the reset in GruppeLaden and a cleared selection.
        if (_laden || GrpAusWarengruppe.SelectedItem is not GruppenEintrag ziel) return;
        GrpText.Text = ziel.G.Bezeichnung;
        _grpWarengruppe = ziel.G.Nr;
        _grpHg = ziel.G.TastenFarbe;
        _grpSchrift = null;
        // Finds every page that holds a key with an article of this product group.
        var nummern = K.Stamm.Artikel().Where(a => a.WarengruppeNr == ziel.G.Nr)
            .Select(a => a.Nummer).ToHashSet();
        var seiten = _feld.Tasten.Where(t => t.ArtikelNr != null && nummern.Contains(t.ArtikelNr))
            .Select(t => (int?)t.Seite);
        var erste = seiten.Min();
        // With matches, the lowest page becomes the target: articles on pages 4 and 2 give page 2.
        if (erste is { } s)
            GrpSeite.Text = s.ToString();
        else
        {
            // Die Warengruppe steht noch auf keiner Tasten-Seite: anbieten, eine freie Seite
            // mit ihren Artikeln zu belegen.
            int freieSeite = Enumerable.Range(1, _feld.Parameter.MaxSeiten)
                .FirstOrDefault(s => _feld.Tasten.All(t => t.Seite != s));
            if (freieSeite > 0 && MessageBox.Show(this,
                    $"Für „{ziel.G.Bezeichnung}“ gibt es noch keine Tasten-Seite. Seite {freieSeite} jetzt mit den Artikeln der Gruppe belegen?",
                    "Gruppentaste", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The page is filled from key 0; like SeiteAutomatisch, articles that do not fit run
                // on to the following pages.
                _feld.AutomatischBelegen(freieSeite, 0, K.Stamm.Artikel(), ziel.G, Sortierung.Bezeichnung, false);
                // Only after the page was filled is it set as target; when the user says no, the
                // target box keeps its previous value.
                GrpSeite.Text = freieSeite.ToString();
                Geaendert($"Seite {freieSeite} mit {ziel.G.Bezeichnung} belegt.");
                RasterZeichnen();
            }
        }
        GrpFarbenZeigen();
    }

    private void GrpSeiteAnsehen(object sender, RoutedEventArgs e)
    {
        // A numeric target switches to that page and to the first tab; other text is ignored.
        if (int.TryParse(GrpSeite.Text.Trim(), out var s)) { SeiteWechseln(s); Reiter.SelectedIndex = 0; }
    }

    private void GrpBildWaehlen(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        // As with article keys, the image path is only held in the editor until GrpSpeichern.
        if (dialog.ShowDialog(this) == true) { _grpBild = dialog.FileName; GrpFarbenZeigen(); }
    }

    private void GrpBildEntfernen(object sender, RoutedEventArgs e) { _grpBild = null; GrpFarbenZeigen(); }

    private void GrpSpeichern(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        if (_grp is not { } p) throw new ArgumentException("Bitte oben eine Gruppentaste anklicken.");
        // The target page is read from the box; ZahlLesen names the field for its error message.
        int seite = Hilfen.ZahlLesen(GrpSeite.Text, "Sprung zu Tasten-Seite");
        var alt = _feld.Gruppe(p);
        // When no product group was picked, the one the slot had before is kept.
        _feld.GruppeSetzen(new TastenGruppe(p, GrpText.Text.Trim(), _grpHg, seite,
            _grpWarengruppe ?? alt?.WarengruppeNr, _grpSchrift, _grpBild));
        Geaendert($"Gruppentaste {p + 1} gespeichert.");
        // A target page without any keys is saved anyway, with a hint added to the status line.
        if (_feld.Tasten.All(t => t.Seite != seite) && seite > 0)
            Status.Text += $" Hinweis: Seite {seite} hat noch keine Tasten.";
        GruppenZeichnen();
        GruppeLaden();
        RasterZeichnen();
        });
    }

    private void GrpLoeschen(object sender, RoutedEventArgs e)
    {
        if (_grp is not { } p) return;
        // The editor then shows the slot as free.
        _feld.GruppeLoeschen(p);
        Geaendert();
        GruppenZeichnen();
        GruppeLaden();
    }

    private void GrpVerschieben(int richtung)
    {
        if (_grp is not { } p) return;
        // GruppeVerschieben returns the new position, and the selection follows the moved group
        // key.
        _grp = _feld.GruppeVerschieben(p, richtung);
        Geaendert();
        GruppenZeichnen();
        GruppeLaden();
    }

    private void GrpLinks(object sender, RoutedEventArgs e) => GrpVerschieben(-1);
    private void GrpRechts(object sender, RoutedEventArgs e) => GrpVerschieben(1);

    private void GruppenParameter(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        // A copy of the parameters with the two group values replaced; Pruefen validates it before
        // it replaces the current parameters.
        var p = _feld.Parameter with
        {
            GruppenSichtbar = Hilfen.ZahlLesen(GrpSichtbar.Text, "Sichtbare Gruppentasten"),
            GruppenSchriftgroesse = Hilfen.ZahlLesen(GrpSchrift.Text, "Schriftgröße")
        };
        p.Pruefen();
        _feld.Parameter = p;
        Geaendert("Gruppentasten-Parameter übernommen.");
        GruppenZeichnen();
        });
    }

    // ---- Parameter und Vorlage ---------------------------------------------

    private void ParameterUebernehmen(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        // A copy with the five grid values replaced, so other parameter fields stay as they were.
        var p = _feld.Parameter with
        {
            Spalten = Hilfen.ZahlLesen(ParSpalten.Text, "Spalten"),
            Zeilen = Hilfen.ZahlLesen(ParZeilen.Text, "Zeilen"),
            Schriftgroesse = Hilfen.ZahlLesen(ParSchrift.Text, "Schriftgröße"),
            MaxSeiten = Hilfen.ZahlLesen(ParSeiten.Text, "Höchstzahl Seiten"),
            Startseite = Hilfen.ZahlLesen(ParStart.Text, "Startseite")
        };
        p.Pruefen();
        // Two buttons of each page page back and forth, so 6 × 5 leaves 28 keys; changing to 5 × 5
        // leaves 23, and keys at index 23 to 27 fall out.
        int neueJeSeite = p.Spalten * p.Zeilen - 2;
        // Keys beyond the new key count or on a page above the new MaxSeiten are counted; the same
        // rule removes them after confirmation.
        int entfallen = _feld.Tasten.Count(t => t.Index >= neueJeSeite || t.Seite > p.MaxSeiten);
        if (entfallen > 0 && MessageBox.Show(this,
                $"{entfallen} Tasten passen nicht mehr ins neue Raster und werden entfernt. Fortfahren?",
                "Tastenfeld aktualisieren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _feld.Tasten.RemoveAll(t => t.Index >= neueJeSeite || t.Seite > p.MaxSeiten);
        _feld.Parameter = p;
        _platz = null;
        // The current page is lowered when MaxSeiten shrinks below it; the selection is cleared.
        _seite = Math.Min(_seite, p.MaxSeiten);
        Geaendert($"Raster {p.Spalten} × {p.Zeilen} übernommen.");
        TasteLaden();
        RasterZeichnen();
        GruppenZeichnen();
        });
    }

    private void AllesAutomatisch(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        // Confirmation is asked only when keys or group keys already exist.
        if ((_feld.Tasten.Count > 0 || _feld.Gruppen.Count > 0) &&
            MessageBox.Show(this, "Die bisherige Belegung (Artikeltasten und Gruppentasten) wird komplett ersetzt. Fortfahren?",
                "Automatische Belegung", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Sort order: article number if chosen, otherwise price if chosen, otherwise name.
        var auto = new AutoBelegung(AutoDrei.IsChecked == true, AutoObenTastenfeld.IsChecked == true,
            SortNr.IsChecked == true ? Sortierung.Artikelnummer : SortPreis.IsChecked == true ? Sortierung.Preis : Sortierung.Bezeichnung,
            AutoSeite1.IsChecked == true, AutoBild.IsChecked == true);
        // The template builds a new layout from main groups, product groups and articles and keeps
        // the current parameters.
        _feld = TastenfeldVorlage.Erzeugen(K.Stamm.Hauptwarengruppen(), K.Stamm.Warengruppen(),
            K.Stamm.Artikel(), auto, _feld.Parameter);
        // Opens the new layout on its start page, at least page 1, and resets both selections via
        // AllesAnzeigen.
        _seite = Math.Max(1, _feld.Parameter.Startseite);
        AllesAnzeigen();
        var meldung = $"{_feld.Tasten.Count} Tasten auf {_feld.LetzteBelegteSeite} Seiten und {_feld.Gruppen.Count} Gruppentasten erzeugt.";
        AutoInfo.Text = meldung + " Zum Übernehmen „Speichern“ drücken.";
        Geaendert(meldung);
        });
    }

    // ---- Speichern, Export, Import ------------------------------------------

    private bool SpeichernIntern()
    {
        // Returns the result of Hilfen.Versuchen, which the Closing handler uses to keep the
        // window open when saving fails.
        return Hilfen.Versuchen(this, () =>
        {
        // The logged-in user is passed with the layout; _geaendert is cleared only when this call
        // completes.
        K.Stamm.TastenfeldSpeichern(_feld, K.Angemeldet);
        _geaendert = false;
        Status.Text = $"Gespeichert um {DateTime.Now:HH:mm}. Die Kasse zeigt das neue Tastenfeld beim nächsten Öffnen.";
        });
    }

    /// <summary>
    /// Indented JSON is used for the full export.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private void Speichern(object sender, RoutedEventArgs e) => SpeichernIntern();

    private void Exportieren(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Tastenfeld CSV (*.csv)|*.csv|Tastenfeld vollständig (*.json)|*.json",
            FileName = "tastenfeld.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        // The file extension decides the format: .json writes the whole object, anything else
        // writes CSV in UTF-8.
        if (dialog.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(_feld, Json));
        else File.WriteAllText(dialog.FileName, TastenfeldCsv.Schreiben(_feld), System.Text.Encoding.UTF8);
        Status.Text = "Exportiert: " + Path.GetFileName(dialog.FileName);
        });
    }

    private void Importieren(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Tastenfeld (*.csv;*.json)|*.csv;*.json" };
        if (dialog.ShowDialog(this) != true) return;
        if ((_feld.Tasten.Count > 0 || _feld.Gruppen.Count > 0) &&
            MessageBox.Show(this, "Das aktuelle Tastenfeld wird durch die Datei ersetzt. Fortfahren?",
                "Import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        IReadOnlyList<string> hinweise;
        if (dialog.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Both an empty result and invalid JSON become a FormatException with a message
                // for the user.
                _feld = JsonSerializer.Deserialize<Tastenfeld>(File.ReadAllText(dialog.FileName))
                        ?? throw new FormatException("Die Datei ist leer.");
            }
            catch (JsonException)
            {
                throw new FormatException("Die Datei ist kein gültiges Tastenfeld.");
            }
            // After a JSON import, keys whose article number is unknown in this master data are
            // listed as hints; the keys are kept.
            hinweise = _feld.Tasten.Where(t => t.ArtikelNr != null && K.Stamm.Artikel(t.ArtikelNr) == null)
                .Select(t => $"Seite {t.Seite}, Taste {t.Index + 1}: Artikel {t.ArtikelNr} gibt es hier nicht.").ToList();
        }
        else
        {
            // Latin-1-Dateien tragen € und ä als U+FFFD: erst als UTF-8, bei Ersatzzeichen Latin-1.
            string text = File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8);
            if (text.Contains('�')) text = File.ReadAllText(dialog.FileName, System.Text.Encoding.Latin1);
            // The CSV reader gets a check for whether an article number exists and returns the
            // layout and its hints.
            var (feld, hinw) = TastenfeldCsv.Lesen(text, nr => K.Stamm.Artikel(nr) is not null);
            _feld = feld;
            hinweise = hinw;
        }
        // The imported layout is shown from its start page, at least page 1; it becomes permanent
        // only on save.
        _seite = Math.Max(1, _feld.Parameter.Startseite);
        AllesAnzeigen();
        Geaendert($"Importiert: {_feld.Tasten.Count} Tasten, {_feld.Gruppen.Count} Gruppentasten. Zum Übernehmen „Speichern“ drücken.");
        // Hints are shown in a separate text window after the layout is displayed.
        if (hinweise.Count > 0) Hilfen.TextZeigen(this, "Hinweise zum Import", string.Join(Environment.NewLine, hinweise));
        });
    }

    private void Schliessen(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Entry for both product group combo boxes: the product group and its text "number  name".
    /// </summary>
    private sealed record GruppenEintrag(Warengruppe G, string Anzeige);
}
