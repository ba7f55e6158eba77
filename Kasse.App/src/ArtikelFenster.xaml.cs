/*
 * Code-behind for the article master window. A search list feeds an edit form: selecting an entry
 * makes Anzeigen copy the record into the fields, and Speichern turns the fields back into a
 * record through Lesen and stores it through the current KassenKontext. While Anzeigen fills the
 * form, the _laedt flag stops the group-change and margin handlers from reacting to half-filled
 * fields. The window also exports a CSV file, copies picked images into the data folder and can
 * start a new article from a copy of the current one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Microsoft.Win32;

namespace Kasse.App;

/// <summary>
/// Artikelstamm. Schlüssel ist die Nummer.
/// </summary>
public partial class ArtikelFenster : Window
{
    /// <summary>
    /// Resolved on every access, so each call reads whichever context is current at that moment.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;
    /// <summary>
    /// Path of the image currently shown; Lesen writes it into the record, so an image change is
    /// stored only when Speichern runs.
    /// </summary>
    private string? _bild;
    /// <summary>
    /// Set while Anzeigen fills fields; GruppeGewaehlt and KalkulationNeu do nothing while it is
    /// true.
    /// </summary>
    private bool _laedt;

    public ArtikelFenster()
    {
        InitializeComponent();

        var gruppen = K.Stamm.Warengruppen();
        // Both combo boxes share the same list instance.
        GruppeFeld.ItemsSource = gruppen;
        FilterGruppeAuswahl.ItemsSource = gruppen;

        // Items follow the order of WarengruppenFenster.Waehlbar, because SelectedIndex is
        // converted with SteuerIndex and SteuerAusIndex; the item order must match that mapping.
        SteuerFeld.ItemsSource = WarengruppenFenster.Waehlbar.Select(WarengruppenFenster.SteuerText).ToList();
        // Index 0 is the extra "wie im Haus" entry, so Anzeigen adds 1 and Lesen subtracts 1 when
        // converting to a tax category.
        SteuerAusserHausFeld.ItemsSource = new[] { "wie im Haus" }.Concat(
            WarengruppenFenster.Waehlbar.Select(WarengruppenFenster.SteuerText)).ToList();
        KombiSteuerFeld.ItemsSource = WarengruppenFenster.Waehlbar.Select(WarengruppenFenster.SteuerText).ToList();

        // Ohne Warengruppe kein Artikel - erst dann gibt es einen vernünftigen Steuerschlüssel.
        if (gruppen.Count == 0)
        {
            // Deferred to Loaded, so the hint appears with the window already shown as its owner.
            Loaded += (_, _) => MessageBox.Show(this,
                "Bitte legen Sie zuerst unter Stammdaten → Haupt- und Warengruppen mindestens eine Warengruppe an.",
                "Hinweis");
        }
        // Fills the list on open, which either selects the first article or prepares a blank one.
        Suchen(null, null);
    }

    // --- Suche/Liste ------------------------------------------------------------------

    private void FilterGeaendert(object sender, RoutedEventArgs e)
    {
        // Ignores filter events raised before the window has loaded; the constructor already runs
        // the first search itself.
        if (IsLoaded) Suchen(null, null);
    }

    private void Suchen(object? sender, RoutedEventArgs? e)
    {
        // The group restriction applies only while the checkbox is ticked; otherwise null searches
        // every group.
        var warengruppe = FilterGruppe.IsChecked == true
            ? FilterGruppeAuswahl.SelectedItem as Warengruppe : null;
        var liste = K.Stamm.Suchen(SuchText.Text, warengruppe?.Nr);
        Liste.ItemsSource = liste;
        Anzahl.Text = $"{liste.Count} Artikel";
        // Selecting index 0 raises Auswahl and fills the form; an empty result switches to a blank
        // new article instead.
        if (liste.Count > 0) Liste.SelectedIndex = 0;
        else Neu(null, null);
    }

    private void Auswahl(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as set by Neu and Kopie, is ignored, so the form keeps what those
        // methods displayed.
        if (Liste.SelectedItem is ArtikelStamm a) Anzeigen(a);
    }

    private void Anzeigen(ArtikelStamm a)
    {
        _laedt = true;
        NummerFeld.Text = a.Nummer;
        Nummer2Feld.Text = a.Nummer2 ?? "";
        BezeichnungFeld.Text = a.Bezeichnung;
        Bezeichnung2Feld.Text = a.Bezeichnung2 ?? "";
        GruppeFeld.SelectedItem = K.Stamm.Warengruppen().FirstOrDefault(g => g.Nr == a.WarengruppeNr);
        LagerFeld.IsChecked = a.Lagerfuehrung;
        // Zero is shown as empty, and Dezimal reads empty back as 0, so the value round-trips.
        MindestFeld.Text = a.Mindestbestand == 0 ? "" : a.Mindestbestand.ToString("0.###");
        SollFeld.Text = a.Sollbestand == 0 ? "" : a.Sollbestand.ToString("0.###");
        LagerortFeld.Text = a.Lagerort ?? "";
        BestandText.Text = string.IsNullOrEmpty(a.Nummer)
            ? "" : $"Bestand: {K.Stamm.Bestand(a.Nummer):0.###} {a.Einheit}";

        // Written as "Nr x Menge" pairs separated by ';', the same format StuecklisteLesen parses,
        // e.g. "1234x2".
        StuecklisteFeld.Text = string.Join("; ", a.Stueckliste.Select(t => $"{t.ArtikelNr}x{t.Menge:0.###}"));
        // Written as "AbMenge=Preis" pairs, the same format StaffelLesen parses.
        StaffelFeld.Text = string.Join("; ", a.Staffel.Select(t => $"{t.AbMenge:0.###}={Hilfen.Euro(t.PreisCent)}"));
        VkFeld.Text = Hilfen.Euro(a.VkBruttoCent);
        Vk2Feld.Text = a.Vk2BruttoCent is { } v2 ? Hilfen.Euro(v2) : "";
        EinheitFeld.Text = a.Einheit;
        SteuerFeld.SelectedIndex = WarengruppenFenster.SteuerIndex(a.Steuerkategorie);
        SteuerAusserHausFeld.SelectedIndex = a.SteuerkategorieAusserHaus is { } ah ? WarengruppenFenster.SteuerIndex(ah) + 1 : 0;
        KombiProzentFeld.Text = a.KombiAnteilProzent?.ToString("0.##") ?? "";
        KombiSteuerFeld.SelectedIndex = WarengruppenFenster.SteuerIndex(a.KombiSteuerkategorie);
        KombiTextFeld.Text = a.KombiText ?? "";
        PfandFeld.Text = a.PfandCent == 0 ? "" : Hilfen.Euro(a.PfandCent);
        PfandBonFeld.IsChecked = a.PfandBonDrucken;
        BarcodesFeld.Text = string.Join(", ", a.Barcodes);
        RabattFeld.IsChecked = a.Rabattfaehig;
        PreiseingabeFeld.IsChecked = a.PreiseingabeAnKasse;
        ZusatztextFeld.IsChecked = a.ZusatztextErforderlich;
        // Only 16 and 18 have entries; any other age shows as index 0, which Lesen saves as 0.
        AlterFeld.SelectedIndex = a.Mindestalter switch { 16 => 1, 18 => 2, _ => 0 };

        // Lesen parses this with the current culture and turns unparsable text into null without
        // an error.
        BasismengeFeld.Text = a.Basismenge?.ToString() ?? "";
        BasiseinheitFeld.Text = a.EinheitBasismenge ?? "";
        LieferantFeld.Text = a.LieferantNr ?? "";
        LieferantenNrFeld.Text = a.LieferantenArtikelNr ?? "";
        EkFeld.Text = a.EkNettoCent == 0 ? "" : Hilfen.Euro(a.EkNettoCent);

        BildSetzen(a.Bild);
        // The flag must be cleared first, otherwise KalkulationNeu would return at once and leave
        // the margin stale.
        _laedt = false;
        KalkulationNeu(null, null);
    }

    // --- Feld → Artikel ---------------------------------------------------------------

    private ArtikelStamm Lesen()
    {
        // Every invalid input throws ArgumentException; callers run Lesen inside Hilfen.Versuchen.
        if (GruppeFeld.SelectedItem is not Warengruppe gruppe)
            throw new ArgumentException("Bitte eine Warengruppe wählen.");

        // Starts from the stored record with the typed number if there is one, so properties not
        // on the form keep their stored values; Aktiv is forced to true. Kombi percent accepts a
        // comma, since "12,5" becomes "12.5" and is parsed invariantly.
        var a = (K.Stamm.Artikel(NummerFeld.Text.Trim()) ?? new ArtikelStamm()) with
        {
            Nummer = NummerFeld.Text.Trim(),
            Nummer2 = Leer(Nummer2Feld.Text),
            Bezeichnung = BezeichnungFeld.Text.Trim(),
            Bezeichnung2 = Leer(Bezeichnung2Feld.Text),
            WarengruppeNr = gruppe.Nr,
            VkBruttoCent = Hilfen.CentLesen(VkFeld.Text, "VK-Preis"),
            Vk2BruttoCent = string.IsNullOrWhiteSpace(Vk2Feld.Text) ? null : Hilfen.CentLesen(Vk2Feld.Text, "VK 2"),
            Lagerfuehrung = LagerFeld.IsChecked == true,
            Mindestbestand = Dezimal(MindestFeld.Text, "Mindestbestand"),
            Sollbestand = Dezimal(SollFeld.Text, "Sollbestand"),
            Lagerort = Leer(LagerortFeld.Text),
            Stueckliste = StuecklisteLesen(StuecklisteFeld.Text),
            Staffel = StaffelLesen(StaffelFeld.Text),
            Einheit = string.IsNullOrWhiteSpace(EinheitFeld.Text) ? "Stk" : EinheitFeld.Text.Trim(),
            Steuerkategorie = WarengruppenFenster.SteuerAusIndex(SteuerFeld.SelectedIndex),
            SteuerkategorieAusserHaus = SteuerAusserHausFeld.SelectedIndex <= 0 ? null :
            WarengruppenFenster.SteuerAusIndex(SteuerAusserHausFeld.SelectedIndex - 1),
            KombiAnteilProzent = string.IsNullOrWhiteSpace(KombiProzentFeld.Text) ? null :
            decimal.TryParse(KombiProzentFeld.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var kp)
                ? kp : throw new ArgumentException("Kombi-Anteil bitte als Zahl in Prozent, z. B. 25."),
            KombiSteuerkategorie = WarengruppenFenster.SteuerAusIndex(KombiSteuerFeld.SelectedIndex),
            KombiText = Leer(KombiTextFeld.Text),
            PfandCent = Hilfen.CentLesen(PfandFeld.Text, "Pfandbetrag"),
            PfandBonDrucken = PfandBonFeld.IsChecked == true,
            Barcodes = BarcodesFeld.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Rabattfaehig = RabattFeld.IsChecked == true,
            PreiseingabeAnKasse = PreiseingabeFeld.IsChecked == true,
            ZusatztextErforderlich = ZusatztextFeld.IsChecked == true,
            Mindestalter = AlterFeld.SelectedIndex switch { 1 => 16, 2 => 18, _ => 0 },
            Basismenge = decimal.TryParse(BasismengeFeld.Text, out var bm) ? bm : null,
            EinheitBasismenge = Leer(BasiseinheitFeld.Text),
            LieferantNr = Leer(LieferantFeld.Text),
            LieferantenArtikelNr = Leer(LieferantenNrFeld.Text),
            EkNettoCent = Hilfen.CentLesen(EkFeld.Text, "EK-Preis"),
            Bild = _bild,
            Aktiv = true,
        };
        return a;
    }

    /// <summary>
    /// Whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Leer(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static decimal Dezimal(string? s, string feld)
    {
        // Empty input counts as 0. '.' is replaced by ',' before parsing as German, so "2.5" and
        // "2,5" both give 2.5; other text throws with the field name.
        if (string.IsNullOrWhiteSpace(s)) return 0;
        return decimal.TryParse(s.Trim().Replace('.', ','), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out var v)
            ? v
            : throw new ArgumentException($"{feld}: „{s}“ ist keine Zahl.");
    }

    /// <summary>„1234x1;5678x2.5" → Stückliste; jeder Artikel muss im Artikelstamm vorhanden sein.</summary>
    private static IReadOnlyList<StuecklistenTeil> StuecklisteLesen(string? s) => (s ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(t =>
        {
            // The last 'x', 'X' or '*' separates number from quantity: "1234x2" gives 1234 and 2,
            // while "1234" alone gets quantity 1.
            var i = t.LastIndexOfAny(new[] { 'x', 'X', '*' });
            var nr = (i < 0 ? t : t[..i]).Trim();
            // Each component must already exist in the master, otherwise the whole input is
            // rejected.
            if (K.Stamm.Artikel(nr) is null)
                throw new ArgumentException($"Stückliste: Artikel {nr} gibt es nicht.");
            return new StuecklistenTeil(nr, i < 0 ? 1 : Dezimal(t[(i + 1)..], "Stückliste"));
        })
        .ToList();

    /// <summary>„1=4,00; 5=3,50" → Staffelpreise ab Menge.</summary>
    private static IReadOnlyList<Preisstaffel> StaffelLesen(string? s) => (s ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(t =>
        {
            // Splits at the first '='; "5=3,50" gives AbMenge 5 and a price read by
            // Hilfen.CentLesen. The result is sorted ascending by AbMenge whatever the input
            // order.
            var i = t.IndexOf('=');
            if (i < 0) throw new ArgumentException($"Preisstaffel: „{t}“ bitte als Menge=Preis.");
            return new Preisstaffel(Dezimal(t[..i], "Preisstaffel"), Hilfen.CentLesen(t[(i + 1)..], "Preisstaffel"));
        })
        .OrderBy(p => p.AbMenge)
        .ToList();

    private void Speichern(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
            var a = Lesen();
            K.Stamm.ArtikelSpeichern(a, K.Angemeldet);
            // Refreshes the list and then reselects the saved article by number; if the current
            // filter hides it, the lookup yields null and nothing is selected.
            Suchen(null, null);
            Liste.SelectedItem = ((IEnumerable<ArtikelStamm>)Liste.ItemsSource!).FirstOrDefault(x => x.Nummer == a.Nummer);
        });
    }

    private void Neu(object? sender, RoutedEventArgs? e)
    {
        // Clearing the selection first keeps Auswahl from redisplaying the previous article.
        Liste.SelectedItem = null;
        // Proposes the first group and its default tax key; with no groups, Nr 0 and Allgemein are
        // used.
        var g = GruppeFeld.Items.Count > 0 ? (Warengruppe)GruppeFeld.Items[0] : null;
        Anzeigen(new ArtikelStamm
        {
            WarengruppeNr = g?.Nr ?? 0,
            Steuerkategorie = g?.StandardSteuerkategorie ?? Steuerkategorie.Allgemein,
        });
        NummerFeld.Focus();
    }

    /// <summary>Artikel als Vorlage für einen neuen übernehmen - ohne Nummer und Barcodes.</summary>
    private void Kopie(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
            // Lesen validates the form, so the copy includes unsaved edits, and an invalid form
            // aborts the copy.
            var a = Lesen();
            Liste.SelectedItem = null;
            Anzeigen(a with { Nummer = "", Barcodes = Array.Empty<string>() });
            NummerFeld.Focus();
        });
    }

    private void GruppeGewaehlt(object sender, SelectionChangedEventArgs e)
    {
        // Bei einem neuen Artikel den Steuerschlüssel der Gruppe vorschlagen; bestehende nie ändern.
        if (!_laedt && GruppeFeld.SelectedItem is Warengruppe g && K.Stamm.Artikel(NummerFeld.Text.Trim()) is null)
            SteuerFeld.SelectedIndex = WarengruppenFenster.SteuerIndex(g.StandardSteuerkategorie);
    }

    private void Deaktivieren(object sender, RoutedEventArgs e)
    {
        // Acts on the list selection, not on the form contents.
        if (Liste.SelectedItem is not ArtikelStamm a) return;
        if (MessageBox.Show(this,
                $"Artikel {a.Nummer} „{a.Bezeichnung}“ deaktivieren? Er bleibt für alte Belege erhalten.",
                "Deaktivieren", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The list is refreshed only when Hilfen.Versuchen reports success.
        if (Hilfen.Versuchen(this, () => K.Stamm.ArtikelDeaktivieren(a.Nummer, K.Angemeldet)))
            Suchen(null, null);
    }

    private void Import(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the import window closes; the list is refreshed whatever its
        // result.
        new ImportFenster { Owner = this }.ShowDialog();
        Suchen(null, null);
    }

    // --- Export -----------------------------------------------------------------------

    private void Exportieren(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "CSV-Datei|*.csv", FileName = "artikel.csv" };
        if (dlg.ShowDialog(this) != true) return;
        var zeilen = new System.Text.StringBuilder("ArtNr;Bezeichnung;Warengruppe;MwSt;VK-Preis;EK-Preis;Einheit;EAN\r\n");
        // An empty search with no group exports every article the search returns, independent of
        // the current filter.
        foreach (var a in K.Stamm.Suchen(""))
        {
            // The rate is taken for the current time; basis points divided by 100 give percent,
            // e.g. 1900 becomes 19.
            var satz = K.Steuern.Fuer(a.Steuerkategorie, DateTimeOffset.UtcNow).SatzBasispunkte / 100m;
            // Only Bezeichnung is quoted, with inner quotes doubled; barcodes are joined with
            // commas inside one field.
            zeilen.Append($"{a.Nummer};\"{a.Bezeichnung.Replace("\"", "\"\"")}\";{a.WarengruppeNr};{satz};" +
                          $"{Hilfen.Euro(a.VkBruttoCent)};{Hilfen.Euro(a.EkNettoCent)};{a.Einheit};{string.Join(",", a.Barcodes)}\r\n");
        }
        // Only the write runs inside Versuchen; UTF8Encoding(true) writes a byte order mark.
        Hilfen.Versuchen(this, () =>
            File.WriteAllText(dlg.FileName, zeilen.ToString(), new System.Text.UTF8Encoding(true)));
    }

    // --- Bild -------------------------------------------------------------------------

    private void BildWaehlen(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Bilder|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog(this) != true) return;
        var ordner = Path.Combine(KassenKontext.Datenordner, "Bilder");
        Directory.CreateDirectory(ordner);
        // A new GUID name keeps the extension, so the record points at its own copy in the data
        // folder, independent of the source file.
        var ziel = Path.Combine(ordner, Guid.NewGuid().ToString("N") + Path.GetExtension(dlg.FileName));
        File.Copy(dlg.FileName, ziel);
        BildSetzen(ziel);
    }

    private void BildEntfernen(object sender, RoutedEventArgs e) => BildSetzen(null);

    private void BildSetzen(string? pfad)
    {
        _bild = pfad;
        // If the file is missing, there is no preview, but _bild keeps the path; OnLoad decodes
        // the whole image when it is loaded.
        BildVorschau.Source = pfad is not null && File.Exists(pfad)
            ? new BitmapImage(new Uri(pfad)) { CacheOption = BitmapCacheOption.OnLoad }
            : null;
    }

    /// <summary>Rohertrag: Brutto-VK abzüglich Steuer und Einkaufspreis.</summary>
    private void KalkulationNeu(object? sender, TextChangedEventArgs? e)
    {
        // Skipped while Anzeigen fills fields, and while RohertragFeld is still null during
        // InitializeComponent.
        if (_laedt || RohertragFeld is null) return;
        try
        {
            var vk = Hilfen.CentLesen(VkFeld.Text, "VK");
            var ek = Hilfen.CentLesen(EkFeld.Text, "EK");
            var satz = K.Steuern.Fuer(WarengruppenFenster.SteuerAusIndex(SteuerFeld.SelectedIndex),
                DateTimeOffset.UtcNow).SatzBasispunkte;
            // Net is gross minus the tax contained in it. For example, if SteuerAusBrutto gives
            // 190 for 1190 at 1900 basis points, netto is 1000; with ek 600, roh is 400 and the
            // margin shows 40,0 %.
            var netto = vk - Steuerberechnung.SteuerAusBrutto(vk, satz);
            var roh = netto - ek;
            // A net of zero shows a dash instead of dividing by zero.
            RohertragFeld.Text = netto == 0 ? "–" : $"{Hilfen.Euro(roh)} € ({roh * 100m / netto:0.0} %)";
        }
        catch (Exception) { RohertragFeld.Text = "–"; }
    }

    private void Schliessen(object sender, RoutedEventArgs e) => Close();
}
