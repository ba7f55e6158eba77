/*
 * Exports a range of closed days as a DSFinV-K ZIP archive from a single static entry point.
 * Zeigen asks for a start and an end Z number and loads the closings with their receipts for that
 * range. It then asks for a save path, takes the TSE data from the last signed transaction, and
 * writes the ZIP and a journal entry. Cancelling any prompt returns before anything is written.
 * Afterwards the TSE's own TAR export can optionally be saved next to the ZIP.
 */
namespace Kasse.App;

using System.Windows;
using System.Windows.Controls;
using Kasse.Core;
using Kasse.Core.Abschluss;
using Kasse.Core.Export;
using Kasse.Core.Fiskal;

/// <summary>DSFinV-K-Export aller Z-Abschlüsse eines Bereichs.</summary>
public static class DsfinvkDialog
{
    /// <summary>
    /// Resolves the current context on every access, so each use below sees whatever
    /// KassenKontext.Aktuell holds at that moment.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Zeigen(Window besitzer) => Hilfen.Versuchen(besitzer, () =>
    {
        var abschluesse = K.Abschluss.Abschluesse();
        // Exceptions thrown inside the lambda are passed to Hilfen.Versuchen instead of escaping
        // Zeigen.
        if (abschluesse.Count == 0) throw new InvalidOperationException("Es gibt noch keinen Z-Abschluss. Exportiert werden immer abgeschlossene Tage.");
        string? von = Hilfen.Abfragen(besitzer, "DSFinV-K-Export",
            $"Vorhandene Z-Abschlüsse: 1 bis {abschluesse[^1].ZNr} (letzter am {TimeZoneInfo.ConvertTime(abschluesse[^1].BisUtc, K.Zeitzone):dd.MM.yyyy}).\n\nVon Z-Nummer:", "1");
        if (von is null) return;
        // The default end is the last closing's Z number; if that number is null, the field starts
        // empty.
        string? bis = Hilfen.Abfragen(besitzer, "DSFinV-K-Export", "Bis Z-Nummer:", abschluesse[^1].ZNr?.ToString() ?? "");
        if (bis is null) return;
        // Both answers are parsed only here, after both prompts; MitBelegen returns one pair per
        // closing, each holding that closing's transactions in Item2.
        var belege = K.Abschluss.MitBelegen(Hilfen.ZahlLesen(von, "Von"), Hilfen.ZahlLesen(bis, "Bis"));
        if (belege.Count == 0) throw new ArgumentException("In diesem Bereich gibt es keine Z-Abschlüsse.");

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"DSFinV-K_{KassenKontext.KasseSeriennummer}_Z{von}-{bis}.zip",
            Filter = "ZIP (*.zip)|*.zip",
            Title = "DSFinV-K-Export speichern"
        };
        if (dlg.ShowDialog(besitzer) != true) return;

        // Signaturfelder von der letzten Transaktion mit Signatur im Bereich.
        TseTransaktion? letzte = belege.SelectMany(b => b.Item2).Select(v => v.TseAbschluss).LastOrDefault(t => t is not null);
        // If no transaction in the range carries a signature, the export receives null TSE data.
        var tse = letzte is null ? null : new DsfinvkExport.TseDaten(letzte.TseSeriennummer, letzte.SignaturAlgorithmus, letzte.Zeitformat, letzte.OeffentlicherSchluessel);
        var dateien = DsfinvkExport.Erzeugen(belege, K.Stamm.BelegEinstellungen().Firma,
            new DsfinvkExport.Kassendaten(KassenKontext.KasseSeriennummer, "Beispielfirma GmbH", "Kassova",
                "Beispielfirma GmbH", SoftwareInfo.Version, "DEU"),
            K.Steuern, K.Zeitzone, tse, K.Stamm.Kunde, K.Vorgaenge.Laden, K.Vorgaenge.NachBonNr);
        // The using block disposes the stream once the ZIP is written, so the file is closed
        // before it is journalled or the TAR is added.
        using (var datei = File.Create(dlg.FileName)) DsfinvkExport.AlsZip(dateien, datei);
        K.Journal.Schreiben("DsfinvkExport", new { Z_von = von, Z_bis = bis, Datei = Path.GetFileName(dlg.FileName) }, K.Angemeldet?.Anzeige);
        if (MessageBox.Show(besitzer, "DSFinV-K-Export gespeichert.\n\nSoll zusätzlich der TSE-Export (TAR) daneben gespeichert werden?",
            "DSFinV-K", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // Blocks the calling thread until the TSE export completes.
            byte[] tar = K.Tse.ExportTar().GetAwaiter().GetResult();
            // For example, "DSFinV-K_X_Z1-5.zip" becomes "DSFinV-K_X_Z1-5.tse.tar" in the same
            // folder.
            File.WriteAllBytes(Path.ChangeExtension(dlg.FileName, ".tse.tar"), tar);
        }
    });
}
