/*
 * Builds a settings window that fills its controls from the stored receipt settings and till
 * settings in K.Stamm, then shows a receipt preview built from the current inputs. Every text,
 * click or selection change calls VorschauAktualisieren, which turns the receipt inputs into a
 * copy of the stored receipt settings through Lesen. A logo image is held in _logo, and _logoDatei
 * remembers the chosen file so the logo can be computed again. Speichern checks both settings sets
 * and writes both only when both pass and any confirmation was answered Yes; Testdruck prints from
 * the same Lesen result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Beleg;
using Kasse.Core.Verkauf;

namespace Kasse.App;

/// <summary>
/// Belegvorlage: Kopf- und Fußtext, erwünschte Zeichenzahl, QR-Code, Drucker, Druckmodus, Schublade.
/// </summary>
public partial class BelegEinstellungenFenster : Window
{
    /// <summary>Erst nach dem Laden wird die Vorschau aufgebaut.</summary>
    private readonly bool _bereit;

    /// <summary>Logo.</summary>
    private Rasterbild? _logo;

    /// <summary>Logodatei.</summary>
    private string? _logoDatei;

    /// <summary>
    /// Reads KassenKontext.Aktuell again on each access; no context is cached in the window.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    public BelegEinstellungenFenster()
    {
        InitializeComponent();
        var e = K.Stamm.BelegEinstellungen();
        var k = K.Stamm.KassenEinstellungen();
        // Added as boxed ints; if the stored width is not one of these three, no item is selected
        // and Lesen falls back to Belegdruck.Breite.
        foreach (var z in new[] { 32, 42, 48 }) Zeichen.Items.Add(z);
        // Only the texts go into the list, in the order of Modi, so a selected index maps straight
        // back to a Modi entry.
        foreach (var m in Modi) Modus.Items.Add(m.Text);
        foreach (var d in RawDrucker.Installierte()) Drucker.Items.Add(d);
        // In der Reihenfolge von Startmodus: der Index ist der gespeicherte Wert.
        foreach (var s in new[] { "beim Start fragen", "Büro", "Kasse" }) StartWahl.Items.Add(s);

        FirmaName.Text = e.Firma.Name; Strasse.Text = e.Firma.Strasse; PlzOrt.Text = e.Firma.PlzOrt;
        StNr.Text = e.Firma.Steuernummer ?? ""; UstId.Text = e.Firma.UstId ?? "";
        // Only whether a date is stored is shown; the date itself stays in storage, and Lesen
        // reuses it while the box stays ticked.
        StNrBeantragt.IsChecked = e.SteuernummerBeantragtSeit is not null;
        _logo = e.Logo;
        LogoZeigen();
        Kopf.Text = e.Kopftext; Fuss.Text = e.Fusstext;
        Zeichen.SelectedItem = e.Zeichen;
        Qr.IsChecked = e.QrCodeDrucken; BonBarcode.IsChecked = e.BonNrBarcode;
        Drucker.Text = e.DruckerName ?? "";
        // FindIndex gives -1 when no entry matches, which leaves nothing selected; Lesen then uses
        // DruckModus.Immer.
        Modus.SelectedIndex = System.Array.FindIndex(Modi, m => m.Modus == e.Modus);
        Schublade.IsChecked = e.SchubladeBeiBar;

        BonlisteSchrift.Text = k.BonlisteSchrift.ToString();
        (k.BetragInCent ? InCent : InEuro).IsChecked = true;
        SperreVersuche.Text = k.PinSperreNachFehlversuchen.ToString(); SperreMinuten.Text = k.PinSperreMinuten.ToString();
        WaagePreis.Text = k.WaagePreisPraefixe; WaageGewicht.Text = k.WaageGewichtPraefixe;
        SicherungOrdner.Text = k.SicherungOrdner ?? ""; SicherungBehalten.Text = k.SicherungBehalten.ToString();
        Display.IsChecked = k.Kundendisplay; DisplayTest.IsChecked = k.KundendisplayTestfenster; DisplayText.Text = k.KundendisplayText ?? "";
        ZvtHost.Text = k.ZvtHost ?? ""; ZvtPort.Text = k.ZvtPort.ToString(); ZvtPasswort.Text = k.ZvtPasswort; ZvtBeleg.IsChecked = k.ZvtBelegUeberKasse;
        Leergutsorten.Text = k.Leergutsorten;
        // The enum value is used as the list index, so this only works while StartWahl's entries
        // keep the enum order.
        StartWahl.SelectedIndex = (int)k.StartWirksam;
        BonusPunkte.Text = k.BonusPunkteJeEuro.ToString(); BonusCent.Text = k.BonusCentJePunkt.ToString();
        // One "key=value" line per entry, the format that FTastenLesen parses back on save.
        FTasten.Text = string.Join("\n", k.FTasten.Select(f => f.Key + "=" + f.Value));

        var r = e.Rechnung;
        Iban.Text = r.Iban ?? ""; Bic.Text = r.Bic ?? ""; Bank.Text = r.Bank ?? ""; Ansprechpartner.Text = r.Ansprechpartner ?? "";
        RTelefon.Text = r.Telefon ?? ""; REmail.Text = r.Email ?? ""; GlaeubigerId.Text = r.GlaeubigerId ?? "";
        RechnungA5.IsChecked = r.A5; Briefpapier.Text = r.BriefpapierRandOben.ToString(); Hinweis.Text = r.Hinweis ?? "";
        // While the controls were filled above, their change events already called
        // VorschauAktualisieren, which returned early; only from here on does a change rebuild the
        // preview.
        _bereit = true;
        VorschauAktualisieren();
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is returned trimmed, e.g. "  DE12
    /// " gives "DE12".
    /// </summary>
    private static string? Leer(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();

    // ---------- Das Formblatt aus den Eingaben ----------
    private BelegEinstellungen Lesen()
    {
        // The with-copy keeps every stored field these inputs do not cover; only the copy is
        // changed, not the stored settings.
        var r = new RechnungsAngaben
        {
            Iban = Leer(Iban)?.Replace(" ", "").ToUpperInvariant(),
            Bic = Leer(Bic)?.ToUpperInvariant(),
            Bank = Leer(Bank),
            Ansprechpartner = Leer(Ansprechpartner),
            Telefon = Leer(RTelefon),
            GlaeubigerId = Leer(GlaeubigerId)?.Replace(" ", "").ToUpperInvariant(),
            Email = Leer(REmail),
            A5 = RechnungA5.IsChecked == true,
            BriefpapierRandOben = string.IsNullOrWhiteSpace(Briefpapier.Text) ? 0 :
                (int.TryParse(Briefpapier.Text.Trim(), out var bp) && bp is >= 0 and <= 120 ? bp
                    : throw new System.ArgumentException("Briefpapier-Rand: 0 bis 120 mm.")),
            Hinweis = Hinweis.Text.Trim(),
        };
        // Briefpapier maps blank to 0, "15" to 15, and "130" or "x" to an ArgumentException.
        // SteuernummerBeantragtSeit survives only while the box is ticked and both tax numbers are
        // blank: an already stored date is kept, otherwise today's date is set. Entering either
        // number or unticking the box clears it. Stored settings are read again on each call, so
        // the copy starts from what is saved, not from an earlier Lesen.
        return K.Stamm.BelegEinstellungen() with
        {
            Rechnung = r,
            Firma = new Unternehmer(FirmaName.Text.Trim(), Strasse.Text.Trim(), PlzOrt.Text.Trim(),
                string.IsNullOrWhiteSpace(StNr.Text) ? null : StNr.Text.Trim(),
                string.IsNullOrWhiteSpace(UstId.Text) ? null : UstId.Text.Trim()),
            SteuernummerBeantragtSeit = StNrBeantragt.IsChecked == true
                                        && string.IsNullOrWhiteSpace(StNr.Text)
                                        && string.IsNullOrWhiteSpace(UstId.Text)
                ? K.Stamm.BelegEinstellungen().SteuernummerBeantragtSeit ?? System.DateOnly.FromDateTime(System.DateTime.Today)
                : null,
            Kopftext = Kopf.Text,
            Fusstext = Fuss.Text,
            Zeichen = Zeichen.SelectedItem is int z ? z : Belegdruck.Breite,
            QrCodeDrucken = Qr.IsChecked == true,
            BonNrBarcode = BonBarcode.IsChecked == true,
            Logo = _logo,
            DruckerName = string.IsNullOrWhiteSpace(Drucker.Text) ? null : Drucker.Text.Trim(),
            Modus = Modus.SelectedIndex >= 0 ? Modi[Modus.SelectedIndex].Modus : DruckModus.Immer,
            SchubladeBeiBar = Schublade.IsChecked == true,
        };
    }

    // ---------- Vorschau ----------
    private void VorschauAktualisieren()
    {
        // Vor dem Start feuern die Auswahländerungen, während die Felder noch roh sind.
        if (!_bereit) return;
        BelegEinstellungen e;
        // Eine halbfertige Eingabe lässt die bisherige Vorschau stehen; das Speichern meldet den Fehler.
        try { e = Lesen(); }
        catch (System.ArgumentException) { return; }
        // Uses the last completed transaction; with none yet, a fixed sample so the preview still
        // shows a full receipt.
        var v = K.Vorgaenge.LetzterAbgeschlossener() ?? Beispiel();
        var zeilen = Belegdruck.Zeilen(v, e.Firma, K.Zeitzone, true, e);

        // The content is replaced as a whole on each call, so the previous preview only stays when
        // the method returns early.
        Vorschau.Content = BonAnsicht.Erstellen(zeilen, 12);
    }

    /// <summary>Beispiel.</summary>
    private static Kasse.Core.Vorgaenge.Vorgang Beispiel() => new()
    {
        KasseSeriennummer = KassenKontext.KasseSeriennummer,
        BedienerId = "Beispiel",
        EroeffnetUtc = System.DateTimeOffset.UtcNow,
        Positionen =
        {
            new Kasse.Core.Vorgaenge.Position
            {
                // One item at 199 cents with 1900 basis points, i.e. 19 %, paid in cash with
                // exactly 199 cents given, so the sample shows no change due.
                PosNr = 1, Text = "Beispielartikel", Menge = 1, EinzelpreisCent = 199, BruttoCent = 199,
                SatzBasispunkte = 1900, SteuerKennzeichen = "A",
                Steuerkategorie = Kasse.Core.Steuer.Steuerkategorie.Allgemein,
            },
        },
        Zahlungen = { new Kasse.Core.Vorgaenge.Zahlung { Zahlart = Kasse.Core.Vorgaenge.Zahlart.Bar, BetragCent = 199, GegebenCent = 199 } },
    };

    /// <summary>
    /// These four handlers differ only in the event signature they match; each one just rebuilds
    /// the preview.
    /// </summary>
    private void Geaendert(object sender, TextChangedEventArgs e) => VorschauAktualisieren();
    private void Geklickt(object sender, RoutedEventArgs e) => VorschauAktualisieren();
    private void AuswahlGeaendert(object sender, SelectionChangedEventArgs e) => VorschauAktualisieren();
    private void Klick(object sender, RoutedEventArgs e) => VorschauAktualisieren();

    /// <summary>Wird angezeigt.</summary>
    private void LogoZeigen()
    {
        // A null logo clears the picture and shows the LogoLeer placeholder instead.
        LogoVorschau.Source = _logo == null ? null : LogoBild.Vorschau(_logo);
        LogoLeer.Visibility = _logo == null ? Visibility.Visible : Visibility.Collapsed;
        // When called from the constructor the window is not loaded yet, so no preview is built
        // there; the constructor builds it at the end.
        if (IsLoaded) VorschauAktualisieren();
    }

    /// <summary>Logodatei auswählen.</summary>
    private void LogoWaehlen(object sender, RoutedEventArgs e)
    {
        // Only image types in the filter can be picked; whether a file can actually be read is
        // found out in LogoNeuBerechnen.
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
        };
        // Cancelling keeps the current logo and file unchanged.
        if (d.ShowDialog(this) != true) return;
        // The path is kept so that LogoNeuBerechnen can load the same file again, e.g. when the
        // LogoStreuen box changes.
        _logoDatei = d.FileName;
        LogoNeuBerechnen(sender, e);
    }

    /// <summary>Logo aus der Datei neu berechnen.</summary>
    private void LogoNeuBerechnen(object sender, RoutedEventArgs e)
    {
        // A logo loaded from stored settings has no file in this window, so nothing is recomputed
        // for it until a file is chosen.
        if (_logoDatei == null) return;
        try { _logo = LogoBild.Laden(_logoDatei, LogoStreuen.IsChecked == true); }
        catch (System.Exception ex) when (ex is System.NotSupportedException or System.IO.IOException or System.ArgumentException
            or System.UriFormatException or System.Runtime.InteropServices.COMException)
        {
            // On a read failure the previous _logo stays in place and the preview is not rebuilt.
            Hilfen.Fehler(this, new System.InvalidOperationException("Das Bild lässt sich nicht lesen: " + ex.Message));
            return;
        }
        LogoZeigen();
    }

    private void LogoEntfernen(object sender, RoutedEventArgs e)
    {
        // Clearing the file too stops a later LogoNeuBerechnen from bringing the removed logo
        // back.
        _logo = null;
        _logoDatei = null;
        LogoZeigen();
    }

    /// <summary>
    /// The ArgumentExceptions thrown in this lambda, by the inputs here or by Lesen, end up in
    /// Hilfen.Versuchen, and nothing is written in that case.
    /// </summary>
    private void Speichern(object sender, RoutedEventArgs e) => Hilfen.Versuchen(this, () =>
    {
        var kasse = K.Stamm.KassenEinstellungen();
        // DirektInKasse is always saved as false here; a StartWahl index of -1 is clamped to 0,
        // the "beim Start fragen" entry.
        var neueKasse = kasse with
        {
            BetragInCent = InCent.IsChecked == true,
            BonlisteSchrift = Hilfen.ZahlLesen(BonlisteSchrift.Text, "Schriftgröße der Bonliste"),
            PinSperreNachFehlversuchen = Hilfen.ZahlLesen(SperreVersuche.Text, "Fehlversuche"),
            PinSperreMinuten = Hilfen.ZahlLesen(SperreMinuten.Text, "Sperrdauer"),
            WaagePreisPraefixe = WaagePreis.Text.Trim(),
            WaageGewichtPraefixe = WaageGewicht.Text.Trim(),
            FTasten = FTastenLesen(),
            DirektInKasse = false,
            Start = (Startmodus)System.Math.Max(0, StartWahl.SelectedIndex),
        };
        // Leergutsorten is kept only when Leergutsorte.Lesen accepts it, with carriage returns
        // stripped so lines stay split on '\n'; anything it rejects throws, and the save shows the
        // error.
        neueKasse = neueKasse with { Leergutsorten = Leergutsorte.Lesen(Leergutsorten.Text) != null ? Leergutsorten.Text.Trim().Replace("\r", "") : "" };
        // The port must be 1 to 65535. The password may be blank, which gives "000000", or exactly
        // six ASCII digits; "12345" throws. A "Sicherungen behalten" value of 0 is raised to 1.
        neueKasse = neueKasse with
        {
            ZvtHost = string.IsNullOrWhiteSpace(ZvtHost.Text) ? null : ZvtHost.Text.Trim(),
            ZvtPort = int.TryParse(ZvtPort.Text, out var zport) && zport is > 0 and < 65536
                ? zport : throw new System.ArgumentException("Terminal-Port bitte als Zahl (meist 20007)."),
            ZvtPasswort = ZvtPasswort.Text.Trim().Length is 0 or 6 && ZvtPasswort.Text.Trim().All(char.IsAsciiDigit)
                ? (ZvtPasswort.Text.Trim() is { Length: 6 } w ? w : "000000")
                : throw new System.ArgumentException("Terminal-Passwort: 6 Ziffern."),
            ZvtBelegUeberKasse = ZvtBeleg.IsChecked == true,
            Kundendisplay = Display.IsChecked == true,
            KundendisplayTestfenster = DisplayTest.IsChecked == true,
            KundendisplayText = string.IsNullOrWhiteSpace(DisplayText.Text) ? null : DisplayText.Text.Trim(),
            SicherungOrdner = string.IsNullOrWhiteSpace(SicherungOrdner.Text) ? null : SicherungOrdner.Text.Trim(),
            SicherungBehalten = System.Math.Max(1, Hilfen.ZahlLesen(SicherungBehalten.Text, "Sicherungen behalten")),
            BonusPunkteJeEuro = Hilfen.ZahlLesen(BonusPunkte.Text, "Bonuspunkte"),
            BonusCentJePunkt = Hilfen.ZahlLesen(BonusCent.Text, "Wert je Punkt"),
        };
        // Both sets are checked before any prompt or write, so a failure here leaves the stored
        // settings as they were.
        neueKasse.Pruefen();
        var beleg = Lesen();
        beleg.Pruefen();
        // Only a switch into Nie asks for confirmation; a till already set to it saves
        // without the prompt, and answering No returns before either settings set is written.
        if (beleg.Modus == DruckModus.Nie
            && K.Stamm.BelegEinstellungen().Modus != DruckModus.Nie
            && MessageBox.Show(this,
                "Bon nur auf Kundenwunsch drucken:\n\nNach heutigem Recht (§ 146a Abs. 2 AO) muss zu jedem Verkauf ein Beleg ausgegeben werden – auf Papier oder, wenn der Kunde zustimmt, elektronisch. Ohne Befreiung durch das Finanzamt ist „nur auf Kundenwunsch“ daher nur zulässig, wenn der Beleg elektronisch angeboten wird. Die geplante Neuregelung (elektronischer Beleg, Papier auf Verlangen) ist noch nicht beschlossen und soll erst ab 2028 gelten.\n\nTrotzdem einstellen?",
                "Belegausgabepflicht", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Sicherungsordner auf demselben Laufwerk wie die Kassendaten sichert gegen nichts – nur, wenn der Ordner neu auf diesen
        // Wert kommt.
        if (neueKasse.SicherungOrdner is { } ord && ord != kasse.SicherungOrdner && GleichesLaufwerk(ord, KassenKontext.Datenordner))
            MessageBox.Show(this,
                "Der Sicherungsordner liegt auf demselben Laufwerk wie die Kassendaten. Fällt die Festplatte aus, sind beide verloren.\n\n" +
                "Bitte zusätzlich auf einen USB-Stick, ein NAS oder ein anderes Laufwerk sichern (Aufbewahrungspflicht 10 Jahre).",
                "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Erst wenn beide Sätze stimmig sind, wird geschrieben – nie nur eine von zwei zusammengehörigen Einstellungen.
        K.Stamm.BelegEinstellungenSpeichern(beleg, K.Angemeldet);
        // The receipt settings are written first and the till settings second; both calls pass the
        // logged-in user K.Angemeldet.
        K.Stamm.KassenEinstellungenSpeichern(neueKasse, K.Angemeldet);
        K.StatusMelden();
    });

    /// <summary>
    /// The array order sets the order of the Modus list and the index mapping used in the
    /// constructor and in Lesen.
    /// </summary>
    private static readonly (DruckModus Modus, string Text)[] Modi =
    {
        (DruckModus.Immer, "immer"),
        (DruckModus.Fragen, "nachfragen"),
        (DruckModus.Nie, "nur auf Kundenwunsch (Taste „Bon drucken“)"),
    };

    /// <summary>Gleiches Laufwerk.</summary>
    private static bool GleichesLaufwerk(string a, string b)
    {
        try
        {
            // Relative paths are resolved against the current directory first, then the roots are
            // compared without case, e.g. "d:\Sicherung" and "D:\Kasse" both give "D:\", so the
            // result is true.
            return string.Equals(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(a)),
                System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(b)), System.StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Exception)
        {
            // Any path that cannot be resolved counts as a different drive, so no warning is shown
            // for it.
            return false;
        }
    }

    /// <summary>Funktionstasten-Belegung lesen.</summary>
    private System.Collections.Generic.Dictionary<string, string> FTastenLesen()
    {
        var werte = new System.Collections.Generic.Dictionary<string, string>();
        // Splitting on '\n' and trimming also removes a trailing '\r', and blank lines are
        // skipped.
        foreach (var zeile in FTasten.Text.Split('\n').Select(z => z.Trim()).Where(z => z.Length > 0))
        {
            var gleich = zeile.IndexOf('=');
            // The key is everything before the first '=', upper-cased, so "f3 = X" becomes "F3"; a
            // line without '=' uses the whole line as its key.
            var schluessel = (gleich < 0 ? zeile : zeile[..gleich]).Trim().ToUpperInvariant();
            // Nur F1–F11.
            if (schluessel.Length < 2 || schluessel[0] != 'F' || !int.TryParse(schluessel[1..], out var fnr) || fnr is < 1 or > 11)
                throw new System.ArgumentException($"Funktionstasten: „{zeile}“ – erlaubt sind F1 bis F11.");
            // Text after the first '=' is trimmed; further '=' signs stay part of the content.
            var inhalt = gleich < 0 ? "" : zeile[(gleich + 1)..].Trim();
            // Ein leerer Eintrag bleibt unbelegt.
            if (inhalt.Length == 0) continue;
            // Nur ein bekanntes Kommando – was die Kasse gar nicht kennt, griffe beim Druck sonst stumm ins Leere.
            if (Kasse.Core.Stammdaten.TastenBefehl.Deuten(inhalt) is not { Art: not Kasse.Core.Stammdaten.BefehlArt.Unbekannt })
                throw new System.ArgumentException($"Funktionstasten: „{inhalt}“ ist kein bekanntes Kommando.");
            // A key that appears twice keeps the content of its last line.
            werte[schluessel] = inhalt;
        }
        // Only keys with content are returned, so a key left blank is absent from the dictionary.
        return werte;
    }

    // ---------- Drucker ----------
    private void Testdruck(object sender, RoutedEventArgs e) => Hilfen.Versuchen(this,
        () => Bondrucker.Testdruck(this, Lesen()));

    /// <summary>
    /// Closes without saving; changed inputs that were not saved before are dropped.
    /// </summary>
    private void Schliessen(object sender, RoutedEventArgs e) => Close();
}
