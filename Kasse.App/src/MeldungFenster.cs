/*
 * Builds a WPF window that gathers the data for reporting cash registers and TSE units to the tax
 * office under § 146a Abs. 4 AO: taxpayer and business-site fields, one grid for registers, one
 * for TSE units, and a status line. The record in _m is the working copy; every action replaces it
 * through with-expressions, Uebernehmen merges the four text boxes into it, and Neu redraws both
 * grids and the status line from it. Nothing is persisted until Speichern or Gemeldet hands _m to
 * K.Stamm. Each button except Schließen runs its action through Hilfen.Versuchen, and the actions
 * report bad input by throwing. The same data can be shown as text, printed or saved as CSV.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Kasse.Core;
using Kasse.Core.Stammdaten;
using System.Windows.Controls.Primitives;

namespace Kasse.App;

/// <summary>Die Meldung an das Finanzamt nach AEAO zu § 146a: Kassen und TSE einzeln, mit Daten.</summary>
public sealed class MeldungFenster : Window
{
    /// <summary>
    /// Working copy of the report data, never edited in place but replaced as a whole; the grids
    /// show it only after Neu runs.
    /// </summary>
    private Meldedaten _m;
    /// <summary>
    /// Editable taxpayer and business-site fields; their text reaches _m only when Uebernehmen
    /// runs.
    /// </summary>
    private readonly TextBox _stnr, _name, _strasse, _plzOrt;
    private readonly DataGrid _kassen, _tses;
    /// <summary>
    /// Status line that Neu fills with the last report date, open deadlines and missing data.
    /// </summary>
    private readonly TextBlock _stand;

    /// <summary>
    /// Read again on every access, so each call works with whatever context KassenKontext.Aktuell
    /// holds at that moment.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// Columns are not generated automatically, so a grid shows only the columns added through
    /// Spalte, and it is read-only because changes go through the dialogs.
    /// </summary>
    private static DataGrid Tabelle() => new() { AutoGenerateColumns = false, IsReadOnly = true, Height = 150, SelectionMode = DataGridSelectionMode.Single };

    /// <summary>
    /// The binding path must match a property name on KasseZeile or TseZeile, for example "Bsi" or
    /// "AusserBetrieb".
    /// </summary>
    private static void Spalte(DataGrid g, string kopf, string pfad, double breite) =>
        g.Columns.Add(new DataGridTextColumn { Header = kopf, Binding = new System.Windows.Data.Binding(pfad), Width = breite });

    public MeldungFenster()
    {
        _stnr = new(); _name = new(); _strasse = new(); _plzOrt = new();
        _kassen = Tabelle(); _tses = Tabelle();
        _stand = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 8), FontSize = 15 };

        Title = "Kasse beim Finanzamt anmelden: Meldebogen für den Steuerberater (§ 146a Abs. 4 AO)";
        Width = 980; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource("FensterStil");

        // Saved report values win; any blank field falls back to the company data from the receipt
        // settings, and a missing tax number becomes an empty string.
        _m = K.Stamm.Meldedaten();
        var unternehmer = K.Stamm.BelegEinstellungen().Firma;
        _stnr.Text = string.IsNullOrWhiteSpace(_m.Steuernummer) ? (unternehmer.Steuernummer ?? "") : _m.Steuernummer;
        _name.Text = string.IsNullOrWhiteSpace(_m.BetriebsstaetteName) ? unternehmer.Name : _m.BetriebsstaetteName;
        _strasse.Text = string.IsNullOrWhiteSpace(_m.BetriebsstaetteStrasse) ? unternehmer.Strasse : _m.BetriebsstaetteStrasse;
        _plzOrt.Text = string.IsNullOrWhiteSpace(_m.BetriebsstaettePlzOrt) ? unternehmer.PlzOrt : _m.BetriebsstaettePlzOrt;

        // The Software column shows KasseZeile.Software, which joins the software name and its
        // version.
        Spalte(_kassen, "Seriennummer", "Seriennummer", 180);
        Spalte(_kassen, "Software", "Software", 180);
        Spalte(_kassen, "Angeschafft", "Angeschafft", 120);
        Spalte(_kassen, "Außer Betrieb", "AusserBetrieb", 120);
        Spalte(_kassen, "Grund", "Grund", 220);
        Spalte(_tses, "Seriennummer", "Seriennummer", 260);
        Spalte(_tses, "BSI-Zertifizierungs-ID", "Bsi", 220);
        Spalte(_tses, "In Betrieb", "InBetrieb", 120);
        Spalte(_tses, "Außer Betrieb", "AusserBetrieb", 120);

        var panel = new StackPanel { Margin = new(16) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8),
            Text = "Jede Kasse und jede TSE muss dem Finanzamt innerhalb eines Monats nach Anschaffung bzw. "
                 + "Außerbetriebnahme mitgeteilt werden – in Mein ELSTER unter „Mitteilung über elektronische"
                 + " Aufzeichnungssysteme (§ 146a Abs. 4 AO)“. Hier sammeln Sie alle Angaben; der Meldebogen"
                 + " zeigt sie in der Reihenfolge des Formulars. Zum Weitergeben an den Steuerberater:"
                 + " „Drucken / als PDF“ und als Drucker „Microsoft Print to PDF“ wählen."
        });

        var stamm = new GroupBox { Header = "Steuerpflichtiger und Betriebsstätte" };
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(200) }, new ColumnDefinition() } };
        Zeile(grid, "Steuernummer", _stnr);
        Zeile(grid, "Name der Betriebsstätte", _name);
        Zeile(grid, "Straße, Nr.", _strasse);
        Zeile(grid, "PLZ Ort", _plzOrt);
        stamm.Content = grid;
        panel.Children.Add(stamm);

        // Each tuple becomes one button under its grid; see Gruppe.
        panel.Children.Add(Gruppe("Kassen (elektronische Aufzeichnungssysteme)", _kassen,
            ("Diese Kasse eintragen", KasseNeu), ("Bearbeiten", KasseBearbeiten), ("Außer Betrieb nehmen", KasseAusserBetrieb)));
        panel.Children.Add(Gruppe("Technische Sicherheitseinrichtungen (TSE)", _tses,
            ("Aktuelle TSE eintragen", TseNeu), ("Bearbeiten", TseBearbeiten), ("Außer Betrieb nehmen", TseAusserBetrieb)));
        panel.Children.Add(_stand);

        var knoepfe = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // Merges the text boxes first so the report text reflects what is currently typed, not the
        // last saved state.
        Knopf("Meldebogen anzeigen", () => { Uebernehmen(); Hilfen.TextZeigen(this, "Meldebogen", _m.Meldebogen(Heute)); });
        Knopf("Drucken / als PDF …", Drucken);
        Knopf("Als CSV speichern …", CsvSpeichern);
        Knopf("In ELSTER gemeldet (heute)", Gemeldet);
        Knopf("Speichern", Speichern, haupt: true);
        var schliessen = new Button { Content = "Schließen", IsCancel = true };
        schliessen.Click += (_, _) => Close();
        knoepfe.Children.Add(schliessen);
        panel.Children.Add(knoepfe);

        // The scroll viewer keeps the whole form reachable when its height exceeds the window
        // height.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Fills both grids and the status line from the loaded data.
        Neu();

        // Declared after its calls but usable there as a local function; it adds the button to
        // knoepfe, which is already assigned by the time the calls run.
        void Knopf(string text, Action aktion, bool haupt = false)
        {
            var taste = new Button { Content = text };
            // Only the main action gets the HauptTaste style.
            if (haupt) taste.Style = (Style)Application.Current.FindResource("HauptTaste");
            taste.Click += (_, _) => Hilfen.Versuchen(this, aktion);
            knoepfe.Children.Add(taste);
        }
    }

    /// <summary>
    /// Recomputed on each access from the local system date.
    /// </summary>
    private static DateOnly Heute => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The button row is added to the DockPanel before the grid and docked at the bottom, so the
    /// grid, as the last child, fills the remaining space.
    /// </summary>
    private GroupBox Gruppe(string titel, DataGrid tabelle, params (string Text, Action Aktion)[] knoepfe)
    {
        var rahmen = new DockPanel();
        var reihe = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (text, aktion) in knoepfe)
        {
            var taste = new Button { Content = text };
            taste.Click += (_, _) => Hilfen.Versuchen(this, aktion);
            reihe.Children.Add(taste);
        }
        DockPanel.SetDock(reihe, Dock.Bottom);
        rahmen.Children.Add(reihe);
        rahmen.Children.Add(tabelle);
        return new GroupBox { Header = titel, Content = rahmen, Margin = new(0, 12, 0, 0) };
    }

    /// <summary>
    /// Rebuilds the grid rows as new wrapper lists from _m, which also clears any grid selection,
    /// then recomputes the status from Offen and Fehlend.
    /// </summary>
    private void Neu()
    {
        _kassen.ItemsSource = _m.Kassen.Select(k => new KasseZeile(k)).ToList();
        _tses.ItemsSource = _m.Tses.Select(t => new TseZeile(t)).ToList();
        var offen = _m.Offen();
        var fehlend = _m.Fehlend();
        // For example, never reported, no open deadlines and nothing missing gives "Noch nicht
        // gemeldet. Keine offenen Meldungen." in the "Gut" brush; any open deadline or missing
        // item switches to "Schlecht".
        _stand.Text = (_m.ZuletztGemeldet is { } letzte ? $"Zuletzt gemeldet am {letzte:dd.MM.yyyy}. " : "Noch nicht gemeldet. ")
                    + (offen.Count == 0 ? "Keine offenen Meldungen." : "Offen: " + string.Join("; ", offen.Select(o => $"{o.Was} (Frist {o.Bis:dd.MM.yyyy})")))
                    + (fehlend.Count > 0 ? "\nEs fehlt noch: " + string.Join(", ", fehlend) : "");
        _stand.Foreground = (Brush)FindResource(offen.Count > 0 || fehlend.Count > 0 ? "Schlecht" : "Gut");
    }

    /// <summary>
    /// Copies the trimmed text box values into a new copy of _m; the register and TSE lists stay as
    /// they are.
    /// </summary>
    private void Uebernehmen() => _m = _m with
    {
        Steuernummer = _stnr.Text.Trim(),
        BetriebsstaetteName = _name.Text.Trim(),
        BetriebsstaetteStrasse = _strasse.Text.Trim(),
        BetriebsstaettePlzOrt = _plzOrt.Text.Trim()
    };

    /// <summary>
    /// Merges the text boxes before saving so typed but unmerged changes are not lost, then
    /// refreshes the status, which may now show fewer missing items.
    /// </summary>
    private void Speichern()
    {
        Uebernehmen();
        K.Stamm.MeldedatenSpeichern(_m, K.Angemeldet);
        Neu();
    }

    /// <summary>
    /// Accepts only the day.month.year form with surrounding whitespace trimmed, for example
    /// "03.11.2024"; anything else throws with the field name, so no partial change is applied.
    /// </summary>
    private static DateOnly Datum(string text, string feld)
    {
        if (!DateOnly.TryParseExact(text.Trim(), "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            throw new ArgumentException($"{feld}: bitte als TT.MM.JJJJ eingeben.");
        return d;
    }

    /// <summary>
    /// A blank field means no date, which for Außerbetriebnahme marks the unit as still in service.
    /// </summary>
    private static DateOnly? DatumOderLeer(string text, string feld) =>
        string.IsNullOrWhiteSpace(text) ? null : Datum(text, feld);

    private void KasseNeu()
    {
        // Im Kontext steckt die angeschlossene Kasse; steht sie schon auf der Liste, wird nichts doppelt angelegt.
        if (_m.Kassen.Any(k => k.Seriennummer == KassenKontext.KasseSeriennummer))
            throw new InvalidOperationException("Diese Kasse ist schon eingetragen.");
        _m = _m with
        {
            Kassen = [.. _m.Kassen, new MeldeKasse
            {
                Seriennummer = KassenKontext.KasseSeriennummer,
                SoftwareVersion = SoftwareInfo.Version,
                Angeschafft = Heute
            }]
        };
        // Count - 1 is the entry just appended, so the user completes its remaining fields right
        // away.
        KasseBearbeitenIndex(_m.Kassen.Count - 1);
    }

    private void KasseBearbeiten()
    {
        // SelectedIndex is -1 when no row is selected.
        if (_kassen.SelectedIndex < 0) throw new ArgumentException("Bitte eine Kasse auswählen.");
        KasseBearbeitenIndex(_kassen.SelectedIndex);
    }

    /// <summary>
    /// The form values come back in the order the fields are listed, so werte[0] to werte[8] map to
    /// Seriennummer through Grund; null means the dialog was cancelled.
    /// </summary>
    private void KasseBearbeitenIndex(int i)
    {
        var k = _m.Kassen[i];
        var werte = Hilfen.Formular(this, "Kasse",
            ("Seriennummer", k.Seriennummer), ("Art", k.Art), ("Hersteller", k.Hersteller), ("Modell", k.Modell),
            ("Software", k.Software), ("Softwareversion", k.SoftwareVersion),
            ("Anschaffung (TT.MM.JJJJ)", k.Angeschafft.ToString("dd.MM.yyyy")),
            ("Außerbetriebnahme (leer = in Betrieb)", k.AusserBetrieb?.ToString("dd.MM.yyyy") ?? ""),
            ("Grund der Außerbetriebnahme", k.Grund ?? ""));
        // Neu runs in every case, also on cancel or a bad date, so that an entry just appended by
        // KasseNeu appears in the grid.
        try
        {
            if (werte is null) return;
            // A date that cannot be parsed throws here, before the list is replaced, so the entry
            // at i keeps its previous values.
            var neu = new MeldeKasse
            {
                Seriennummer = werte[0].Trim(), Art = werte[1].Trim(), Hersteller = werte[2].Trim(),
                Modell = werte[3].Trim(), Software = werte[4].Trim(), SoftwareVersion = werte[5].Trim(),
                Angeschafft = Datum(werte[6], "Anschaffung"), AusserBetrieb = DatumOderLeer(werte[7], "Außerbetriebnahme"),
                Grund = string.IsNullOrWhiteSpace(werte[8]) ? null : werte[8].Trim()
            };
            var liste = _m.Kassen.ToList();
            liste[i] = neu;
            // Writes into a new list copy and a new record, leaving the earlier _m unchanged.
            _m = _m with { Kassen = liste };
        }
        finally { Neu(); }
    }

    /// <summary>
    /// Only the decommissioning date and reason change; every other field of the selected register
    /// is kept by the with-expression.
    /// </summary>
    private void KasseAusserBetrieb()
    {
        if (_kassen.SelectedIndex < 0) throw new ArgumentException("Bitte eine Kasse auswählen.");
        var werte = Hilfen.Formular(this, "Kasse außer Betrieb nehmen",
            ("Datum (TT.MM.JJJJ)", Heute.ToString("dd.MM.yyyy")),
            ("Grund (z. B. Defekt, Verkauf, Diebstahl)", ""));
        if (werte is null) return;
        var liste = _m.Kassen.ToList();
        // The selected index still points at the right row because the grid is not rebuilt until
        // Neu runs below.
        liste[_kassen.SelectedIndex] = liste[_kassen.SelectedIndex] with
        {
            AusserBetrieb = Datum(werte[0], "Datum"),
            Grund = werte[1].Trim()
        };
        _m = _m with { Kassen = liste };
        Neu();
    }

    /// <summary>
    /// The serial number comes from the TSE currently attached to the context; a second entry with
    /// the same number is refused.
    /// </summary>
    private void TseNeu()
    {
        var nr = K.Tse.Seriennummer;
        if (_m.Tses.Any(t => t.Seriennummer == nr))
            throw new InvalidOperationException("Diese TSE ist schon eingetragen.");
        _m = _m with
        {
            Tses = [.. _m.Tses, new MeldeTse { Seriennummer = nr, InBetrieb = Heute }]
        };
        // Opens the edit form for the entry just appended.
        TseBearbeitenIndex(_m.Tses.Count - 1);
    }

    private void TseBearbeiten()
    {
        if (_tses.SelectedIndex < 0) throw new ArgumentException("Bitte eine TSE auswählen.");
        TseBearbeitenIndex(_tses.SelectedIndex);
    }

    private void TseBearbeitenIndex(int i)
    {
        var t = _m.Tses[i];
        var werte = Hilfen.Formular(this, "TSE",
            ("Seriennummer", t.Seriennummer),
            ("BSI-Zertifizierungs-ID (steht im Zertifikat, z. B. BSI-K-TR-…)", t.BsiZertifizierungsId),
            ("Inbetriebnahme (TT.MM.JJJJ)", t.InBetrieb.ToString("dd.MM.yyyy")),
            ("Außerbetriebnahme (leer = in Betrieb)", t.AusserBetrieb?.ToString("dd.MM.yyyy") ?? ""));
        // Neu also runs on cancel so an entry just appended by TseNeu shows up in the grid.
        if (werte is null) { Neu(); return; }
        var liste = _m.Tses.ToList();
        liste[i] = new MeldeTse
        {
            Seriennummer = werte[0].Trim(), BsiZertifizierungsId = werte[1].Trim(),
            InBetrieb = Datum(werte[2], "Inbetriebnahme"), AusserBetrieb = DatumOderLeer(werte[3], "Außerbetriebnahme")
        };
        _m = _m with { Tses = liste };
        Neu();
    }

    private void TseAusserBetrieb()
    {
        // SelectedIndex is -1 when no row is selected.
        if (_tses.SelectedIndex < 0) throw new ArgumentException("Bitte eine TSE auswählen.");
        // A cancelled prompt returns null and leaves the data unchanged.
        var datum = Hilfen.Abfragen(this, "TSE außer Betrieb", "Datum der Außerbetriebnahme (TT.MM.JJJJ):", Heute.ToString("dd.MM.yyyy"));
        if (datum is null) return;
        var liste = _m.Tses.ToList();
        liste[_tses.SelectedIndex] = liste[_tses.SelectedIndex] with { AusserBetrieb = Datum(datum, "Datum") };
        _m = _m with { Tses = liste };
        Neu();
    }

    /// <summary>
    /// The report date can be set only when nothing is missing and the user confirms the transfer;
    /// then the data is saved first and a journal entry with the register and TSE counts follows.
    /// </summary>
    private void Gemeldet()
    {
        Uebernehmen();
        var fehlend = _m.Fehlend();
        if (fehlend.Count > 0)
            throw new InvalidOperationException("Vor der Meldung fehlt noch: " + string.Join(", ", fehlend));
        if (MessageBox.Show(this, "Haben Sie die Angaben heute in Mein ELSTER übermittelt?", "Meldung",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _m = _m with { ZuletztGemeldet = Heute };
        K.Stamm.MeldedatenSpeichern(_m, K.Angemeldet);
        // Angemeldet may be null, in which case no display name is passed to the journal.
        K.Journal.Schreiben("MeldungFinanzamt", new { Datum = Heute, Kassen = _m.Kassen.Count, Tses = _m.Tses.Count }, K.Angemeldet?.Anzeige);
        Neu();
    }

    /// <summary>
    /// Unlike Gemeldet, printing with missing data is allowed after a warning, and the missing
    /// items are also listed on the printout.
    /// </summary>
    private void Drucken()
    {
        Uebernehmen();
        var fehlend = _m.Fehlend();
        if (fehlend.Count > 0 && MessageBox.Show(this, "Es fehlt noch: " + string.Join(", ", fehlend) + "\n\nTrotzdem drucken?",
                "Meldebogen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        // Page size follows the chosen printer's printable area; an infinite column width keeps
        // the document in a single column instead of splitting it into newspaper columns.
        var dokument = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
            PagePadding = new Thickness(72, 60, 60, 60),
            PageWidth = dialog.PrintableAreaWidth, PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = double.PositiveInfinity
        };
        dokument.Blocks.Add(new Paragraph(new Run("Mitteilung über elektronische Aufzeichnungssysteme"))
        { FontSize = 18, FontWeight = FontWeights.Bold, Margin = new(0, 0, 0, 2) });
        dokument.Blocks.Add(new Paragraph(new Run($"nach § 146a Abs. 4 AO · Stand {Heute:dd.MM.yyyy} · erstellt mit Kassova {SoftwareInfo.Version}"))
        { Foreground = Brushes.DimGray, Margin = new(0, 0, 0, 14) });

        dokument.Blocks.Add(Abschnitt("Steuerpflichtiger und Betriebsstätte",
            ("Steuernummer", _m.Steuernummer), ("Betriebsstätte", _m.BetriebsstaetteName),
            ("Anschrift", _m.BetriebsstaetteStrasse + ", " + _m.BetriebsstaettePlzOrt), ("Anzahl Aufzeichnungssysteme", _m.Kassen.Count.ToString())));
        // Registers and TSE units are numbered separately, each starting at 1.
        var nr = 0;
        foreach (var k in _m.Kassen)
            dokument.Blocks.Add(Abschnitt($"Elektronisches Aufzeichnungssystem {++nr}",
                ("Art", k.Art), ("Hersteller", k.Hersteller), ("Modell", k.Modell), ("Seriennummer", k.Seriennummer),
                ("Software / Version", k.Software + " " + k.SoftwareVersion),
                ("Anschaffung", k.Angeschafft.ToString("dd.MM.yyyy")),
                ("Außerbetriebnahme", k.AusserBetrieb is { } ab ? $"{ab:dd.MM.yyyy} ({k.Grund})" : "–")));
        nr = 0;
        foreach (var t in _m.Tses)
            dokument.Blocks.Add(Abschnitt($"Technische Sicherheitseinrichtung {++nr}",
                ("Seriennummer", t.Seriennummer), ("BSI-Zertifizierungs-ID", t.BsiZertifizierungsId),
                ("Inbetriebnahme", t.InBetrieb.ToString("dd.MM.yyyy")),
                ("Außerbetriebnahme", t.AusserBetrieb?.ToString("dd.MM.yyyy") ?? "–")));

        // Die Meldung selbst erfolgt in Mein ELSTER; der Bogen ist die Unterlage des Steuerberaters.
        if (fehlend.Count > 0)
            dokument.Blocks.Add(new Paragraph(new Run("Achtung, es fehlt noch: " + string.Join(", ", fehlend)))
            { Foreground = Brushes.DarkRed, FontWeight = FontWeights.SemiBold });
        dokument.Blocks.Add(new Paragraph(new Run("Bitte innerhalb eines Monats nach Anschaffung bzw. Außerbetriebnahme über Mein ELSTER übermitteln."))
        { Foreground = Brushes.DimGray, Margin = new(0, 18, 0, 0) });

        // The FlowDocument is printed through its paginator, which splits it into pages of the
        // size set above.
        dialog.PrintDocument(((IDocumentPaginatorSource)dokument).DocumentPaginator, "Meldebogen 146a");
    }

    /// <summary>
    /// Builds a two-column table with a shaded header row spanning both columns; labels get a fixed
    /// width of 190, and any blank value is shown as an em dash.
    /// </summary>
    private static Block Abschnitt(string titel, params (string, string)[] zeilen)
    {
        var tabelle = new Table { CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new(1), Margin = new(0, 0, 0, 12) };
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(190) });
        tabelle.Columns.Add(new TableColumn());
        var gruppe = new TableRowGroup();
        var kopf = new TableRow { Background = new SolidColorBrush(Color.FromRgb(223, 228, 233)) };
        kopf.Cells.Add(new TableCell(new Paragraph(new Run(titel)) { FontWeight = FontWeights.Bold })
        { ColumnSpan = 2, Padding = new(6, 4, 6, 4), BorderBrush = Brushes.Black, BorderThickness = new(0, 0, 0, 1) });
        gruppe.Rows.Add(kopf);
        foreach (var (bez, wert) in zeilen)
        {
            var zeile = new TableRow();
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(bez))) { Padding = new(6, 3, 6, 3), BorderBrush = Brushes.Gray, BorderThickness = new(0, 0, 1, 1) });
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(string.IsNullOrWhiteSpace(wert) ? "—" : wert))) { Padding = new(6, 3, 6, 3), BorderBrush = Brushes.Gray, BorderThickness = new(0, 0, 0, 1) });
            gruppe.Rows.Add(zeile);
        }
        tabelle.RowGroups.Add(gruppe);
        return tabelle;
    }

    /// <summary>
    /// Merges the text boxes first so the CSV matches what is on screen; the default file name
    /// carries today's date as year-month-day.
    /// </summary>
    private void CsvSpeichern()
    {
        Uebernehmen();
        var dialog = new SaveFileDialog { FileName = $"Meldung-146a-{Heute:yyyy-MM-dd}.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dialog.ShowDialog(this) != true) return;
        // UTF8Encoding(true) writes a byte order mark so readers detect the encoding of umlauts.
        File.WriteAllText(dialog.FileName, _m.Csv(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Each call adds one auto-height row and puts the label in column 0 and the field in column 1
    /// of that row; the third call, for example, fills row 2.
    /// </summary>
    private static void Zeile(Grid g, string text, TextBox feld)
    {
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var bezeichnung = new Label { Content = text };
        Grid.SetRow(bezeichnung, g.RowDefinitions.Count - 1);
        Grid.SetRow(feld, g.RowDefinitions.Count - 1);
        Grid.SetColumn(feld, 1);
        g.Children.Add(bezeichnung);
        g.Children.Add(feld);
    }

    /// <summary>
    /// Flat string view of a register for grid binding; the property names are the binding paths
    /// used in the constructor.
    /// </summary>
    private sealed record KasseZeile(MeldeKasse K)
    {
        public string Seriennummer => K.Seriennummer;
        public string Software => K.Software + " " + K.SoftwareVersion;
        public string Angeschafft => K.Angeschafft.ToString("dd.MM.yyyy");
        public string AusserBetrieb => K.AusserBetrieb?.ToString("dd.MM.yyyy") ?? "";
        public string Grund => K.Grund ?? "";
    }

    /// <summary>
    /// Flat string view of a TSE unit for grid binding; Bsi is the shortened name the column binds
    /// to.
    /// </summary>
    private sealed record TseZeile(MeldeTse T)
    {
        public string Seriennummer => T.Seriennummer;
        public string Bsi => T.BsiZertifizierungsId;
        public string InBetrieb => T.InBetrieb.ToString("dd.MM.yyyy");
        public string AusserBetrieb => T.AusserBetrieb?.ToString("dd.MM.yyyy") ?? "";
    }
}
