/*
 * Lets the user pick a CSV or text file, map each article field to a column number, and run the
 * article import into the master data. The constructor builds one label and text box per entry in
 * Felder and loads the saved mapping of the selected definition. Choosing a file decodes it once
 * into _inhalt, which both header detection and the import then read. Mappings are kept per
 * definition (1 to 3) as JSON files in the data folder, and switching the radio button reloads
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Stammdaten;
using Microsoft.Win32;

namespace Kasse.App;

/// <summary>Importiert Artikel aus einer CSV-Datei in die Stammdaten.</summary>
public partial class ImportFenster : Window
{
    /// <summary>
    /// Read on every access, so each use gets whatever context is current at that moment.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Felder in der Reihenfolge, wie sie im Fenster erscheinen.</summary>
    private static readonly (ImportFeld Feld, string Name)[] Felder =
    [
        (ImportFeld.Artikelnummer, "Artikelnummer"),
        (ImportFeld.Artikelnummer2, "Artikelnummer 2"),
        (ImportFeld.Bezeichnung, "Artikelbezeichnung"),
        (ImportFeld.Bezeichnung2, "Zusatzbezeichnung"),
        (ImportFeld.Warengruppe, "Warengruppe (Nummer)"),
        (ImportFeld.MwSt, "MwSt (%)"),
        (ImportFeld.EkNetto, "EK-Preis (netto)"),
        (ImportFeld.VkBrutto, "VK-Preis (brutto)"),
        (ImportFeld.Einheit, "Einheit"),
        (ImportFeld.Basismenge, "Basismenge"),
        (ImportFeld.EinheitBasismenge, "Einheit Basismenge"),
        (ImportFeld.Pfandbetrag, "Pfandbetrag"),
        (ImportFeld.Ean1, "EAN 1"),
        (ImportFeld.Ean2, "EAN 2"),
        (ImportFeld.Ean3, "EAN 3"),
        (ImportFeld.Rabattfaehig, "Rabattfähig? (ja/nein)"),
        (ImportFeld.PreiseingabeAnKasse, "Preiseingabe an Kasse? (ja/nein)"),
        (ImportFeld.Mindestalter, "Mindestalter (16/18)"),
        (ImportFeld.LieferantNr, "Lieferanten-Nr."),
        (ImportFeld.LieferantenArtikelNr, "Lieferanten-ArtNr"),
        (ImportFeld.Bilddatei, "Bilddatei"),
    ];

    /// <summary>Felder auf dem Fenster, je <see cref="ImportFeld"/> eine Spaltennummer einzutragen.</summary>
    private readonly Dictionary<ImportFeld, TextBox> _spalten = new();

    /// <summary>
    /// Decoded text of the last chosen file; stays null until a file is picked, and Ermitteln and
    /// Starten refuse to run while it is null.
    /// </summary>
    private string? _inhalt;

    public ImportFenster()
    {
        InitializeComponent();

        // The same index sets the grid row and the Felder entry, so the array order is the
        // on-screen order; each text box is also registered in _spalten under its field.
        for (var zeile = 0; zeile < Felder.Length; zeile++)
        {
            FeldRaster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new Label { Content = Felder[zeile].Name };
            var nr = new TextBox { Width = 60 };
            Grid.SetRow(name, zeile);
            Grid.SetRow(nr, zeile);
            Grid.SetColumn(nr, 1);
            FeldRaster.Children.Add(name);
            FeldRaster.Children.Add(nr);
            _spalten[Felder[zeile].Feld] = nr;
        }

        // Loads the saved mapping once the text boxes exist; with neither Def2 nor Def3 checked,
        // DefinitionNr falls back to 1.
        DefinitionLaden();
    }

    /// <summary>Die gewählte Definition: 1, 2 oder 3.</summary>
    private int DefinitionNr =>
        Def2.IsChecked == true ? 2 :
        Def3.IsChecked == true ? 3 : 1;

    /// <summary>Dateipfad der gewählten Definition.</summary>
    private string DefinitionPfad =>
        Path.Combine(KassenKontext.Datenordner, $"import-definition-{DefinitionNr}.json");

    /// <summary>Beim Umschalten der Definition die gespeicherte Spaltenzuordnung laden.</summary>
    private void DefinitionGewaehlt(object sender, RoutedEventArgs e)
    {
        // Events raised before the window has loaded are skipped, because the constructor loads
        // the definition itself after building the fields.
        if (IsLoaded)
            DefinitionLaden();
    }

    /// <summary>Lädt die in der gewählten Definition gespeicherte Spaltenzuordnung in die Felder.</summary>
    private void DefinitionLaden()
    {
        // Clearing first means fields missing from the saved file end up empty instead of keeping
        // the previous definition's numbers; Leeren ignores its arguments, so null is passed.
        Leeren(null!, null!);
        if (!File.Exists(DefinitionPfad)) return;
        var zuordnung = JsonSerializer.Deserialize<Dictionary<ImportFeld, int>>(File.ReadAllText(DefinitionPfad));
        if (zuordnung is null) return;
        foreach (var (feld, spalte) in zuordnung)
            _spalten[feld].Text = spalte.ToString();
    }

    /// <summary>Die aktuelle Zuordnung: Feld zu angegebener Spalte.</summary>
    private Dictionary<ImportFeld, int> Zuordnung() =>
        _spalten.Where(s => int.TryParse(s.Value.Text, out var n) && n > 0)
            .ToDictionary(s => s.Key, s => int.Parse(s.Value.Text));

    /// <summary>Speichert die gewählte Zuordnung in <c>import-definition-{n}.json</c>.</summary>
    private void DefinitionSpeichern(object sender, RoutedEventArgs e)
    {
        // Overwrites the file with only the fields whose text is a positive integer, so empty,
        // zero or non-numeric boxes are not saved and come back empty on load.
        File.WriteAllText(DefinitionPfad, JsonSerializer.Serialize(Zuordnung()));
        MessageBox.Show(this, $"Import-Definition {DefinitionNr} gespeichert.", "Gespeichert");
    }

    /// <summary>Leert die Zuordnung.</summary>
    private void Leeren(object sender, RoutedEventArgs e)
    {
        foreach (var s in _spalten.Values)
            s.Text = "";
    }

    /// <summary>Wählt die CSV-Datei und zeigt die ersten Zeilen.</summary>
    private void DateiWaehlen(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CSV- oder Textdatei|*.csv;*.txt|Alle Dateien|*.*",
        };
        // Cancelling leaves the previous file name, content and preview unchanged.
        if (dlg.ShowDialog(this) != true)
            return;
        DateiFeld.Text = dlg.FileName;
        _inhalt = Lesen(dlg.FileName);
        Vorschau.Text = string.Join(Environment.NewLine, _inhalt.Split('\n').Take(30));
    }

    /// <summary>Liest die Datei als UTF-8, sonst als ANSI (Codepage 1252).</summary>
    private static string Lesen(string pfad)
    {
        var bytes = File.ReadAllBytes(pfad);
        try
        {
            // The decoder is strict, so invalid UTF-8, such as a lone ANSI umlaut byte, throws and
            // switches to the 1252 fallback; a leading BOM survives GetString and is trimmed here.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Codepage 1252 is not built into .NET; the provider must be registered before
            // GetEncoding(1252), otherwise that call throws. Registering again on a later call is
            // harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>Ermittelt die Spaltennummern anhand der Kopfzeile und trägt sie ein.</summary>
    private void Ermitteln(object sender, RoutedEventArgs e)
    {
        if (_inhalt is null)
        {
            MessageBox.Show(this, "Bitte zuerst eine Datei wählen.", "Hinweis");
            return;
        }

        // Only the first line is the header; its trailing '\r' is removed for CRLF files.
        var kopf = _inhalt.Split('\n')[0].TrimEnd('\r');
        var spalten = CsvImport.SpaltenErmitteln(kopf, CsvImport.TrennzeichenErkennen(kopf));
        // Only the fields that were detected are overwritten; the other boxes keep their current
        // numbers.
        foreach (var (feld, nr) in spalten)
            _spalten[feld].Text = nr.ToString();

        MessageBox.Show(this, $"{spalten.Count} Felder anhand der Kopfzeile zugeordnet. Bitte prüfen.", "Spalten ermitteln");
    }

    /// <summary>Startet den Import.</summary>
    private void Starten(object sender, RoutedEventArgs e)
    {
        if (_inhalt is null)
        {
            MessageBox.Show(this, "Bitte zuerst eine Datei wählen.", "Hinweis");
            return;
        }
        // Copied to a local variable, so the import uses the content as it was at the moment of
        // the click.
        var inhalt = _inhalt;
        var zuordnung = Zuordnung();
        // The import needs an article number column; without one it is not started.
        if (!zuordnung.ContainsKey(ImportFeld.Artikelnummer))
        {
            MessageBox.Show(this, "Die Spalte für die Artikelnummer fehlt.", "Hinweis");
            return;
        }
        Hilfen.Versuchen(this, () =>
        {
            var definition = new ImportDefinition($"Definition {DefinitionNr}", zuordnung, true, null);
            var ergebnis = CsvImport.Importieren(inhalt, definition, K.Stamm, K.Angemeldet, K.Steuern,
                DateTimeOffset.UtcNow);

            // Example: 5 new, 2 updated and 1 error give the summary line followed by one "Zeile
            // n: message" line for that error.
            var bericht = new StringBuilder(
                $"Import fertig: {ergebnis.Neu} neu, {ergebnis.Aktualisiert} aktualisiert, {ergebnis.Fehler.Count} Fehler.\r\n\r\n");
            foreach (var f in ergebnis.Fehler)
                bericht.Append($"Zeile {f.Zeile}: {f.Meldung}\r\n");
            // The report replaces the file preview in the same text box.
            Vorschau.Text = bericht.ToString();
        });
    }

    /// <summary>Schließt das Fenster.</summary>
    private void Schliessen(object sender, RoutedEventArgs e) => Close();
}
