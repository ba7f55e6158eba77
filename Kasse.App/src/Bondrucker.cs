/*
 * Sends receipts, free text and drawer-open commands to the raw receipt printer named in the
 * receipt settings, which are re-read on each call. When no printer name is set, receipts are
 * shown on screen instead, with the option to print them through the normal Windows print dialog.
 * A shared set records sales whose receipt was deliberately not printed; a later print on request
 * then outputs that receipt as an original rather than a copy, and removes the entry once printing
 * succeeds. Most methods catch InvalidOperationException and Win32Exception from the printer and
 * report them as an error. Other exceptions, and all exceptions in the test print, reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Windows;
using Kasse.Core.Beleg;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Bon drucken, Schublade öffnen, Testdruck: gemeinsamer Unterbau für Kasse, Vorgänge und Einstellungen.</summary>
internal static class Bondrucker
{
    /// <summary>Steht unter der Bildschirmanzeige des Bons, solange kein Bondrucker eingestellt ist (Handbuch: „Einstellungen → Drucker“).</summary>
    public const string DruckerHinweis = "Tipp: Es ist noch kein Bondrucker eingestellt. Unter Programm → "
        + "Einstellungen → Drucker wählen Sie ihn einmal aus (zum Ausprobieren geht auch „Microsoft Print to PDF“). "
        + "Danach druckt Dalvorio ohne Nachfrage.";

    /// <summary>Vorgänge, deren Kassenbon beim automatischen Druck nicht gedruckt wurde (Modus „Fragen“).</summary>
    private static readonly HashSet<Guid> Ungedruckt = [];

    /// <summary>
    /// Each access reads the current context anew rather than caching it.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// Druckt den Vorgang nach dem eingestellten Modus (5.6/4.6); die Schublade öffnet sich bei Barzahlung,
    /// wenn es so eingestellt ist. „Kopie“ druckt immer und ohne Schublade.
    /// </summary>
    public static void Drucken(Window? besitzer, Vorgang v, bool kopie = false, bool? drucken = null)
    {
        BelegEinstellungen e = K.Stamm.BelegEinstellungen();
        bool mitBar = v.Zahlungen.Any(z => z.Zahlart == Zahlart.Bar);
        // With no printer set, nothing is printed, no drawer opens and the sale is not recorded as
        // unprinted. The receipt appears on screen only when printing was explicitly requested.
        if (string.IsNullOrWhiteSpace(e.DruckerName))
        {
            if (drucken == true) { OhneDruckerZeigen(besitzer, v, e); }
            return;
        }
        // A copy never opens the drawer. Otherwise the drawer opens only for a sale with at least
        // one cash payment, and only when the setting is on.
        bool schublade = !kopie && e.SchubladeBeiBar && mitBar;
        // A copy always prints. Otherwise an explicit true or false wins; with none, the mode
        // decides: always print, ask the user, or else do not print. For example, in ask mode,
        // answering No on a cash sale with the drawer setting on leads to no print and only the
        // drawer command.
        bool soll = kopie || (drucken ?? (e.Modus == DruckModus.Immer
            || (e.Modus == DruckModus.Fragen && MessageBox.Show(besitzer, "Bon drucken?", "Bon",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)));
        // This is recorded before the try, so it holds even if a later drawer command fails.
        if (!kopie && !soll) { Ungedruckt.Add(v.Id); }
        try
        {
            if (soll)
            {
                List<DruckZeile> zeilen = Belegdruck.Zeilen(v, e.Firma, K.Zeitzone, simulatorTse: true, e).ToList();
                // Inserting at index 0 puts the copy marker above the receipt header.
                if (kopie) { zeilen.Insert(0, new DruckZeile(DruckArt.Mittig, "*** KOPIE ***")); }
                // The drawer opens with the print job. When nothing is printed, the separate
                // drawer command below still opens it.
                RawDrucker.Zeilen(e.DruckerName, zeilen, e.QrCodeDrucken, schublade: schublade, e.Logo);
            }
            else if (schublade)
            {
                RawDrucker.Schublade(e.DruckerName);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // The original printer message is kept and wrapped with a hint on how to reprint.
            Hilfen.Fehler(besitzer, new InvalidOperationException($"Bondruck fehlgeschlagen: {ex.Message}\n"
                + "Der Verkauf ist gespeichert. Den Bon können Sie über „Letzten Bon zeigen“ erneut drucken."));
        }
    }

    /// <summary>„Letzten Bon drucken“: letzten nicht gedruckten Bon nachholen; sonst als Kopie drucken.</summary>
    public static void AufWunschDrucken(Window? besitzer, Vorgang? v)
    {
        if (v is null) { Hilfen.Fehler(besitzer, new InvalidOperationException("Es gibt noch keinen Bon.")); return; }
        BelegEinstellungen e = K.Stamm.BelegEinstellungen();
        if (string.IsNullOrWhiteSpace(e.DruckerName))
        {
            OhneDruckerZeigen(besitzer, v, e);
            return;
        }
        // A receipt skipped earlier is printed as an original. Anything else, including a receipt
        // already printed, gets the copy marker.
        bool original = Ungedruckt.Contains(v.Id);
        try
        {
            List<DruckZeile> zeilen = Belegdruck.Zeilen(v, e.Firma, K.Zeitzone, simulatorTse: true, e).ToList();
            if (!original) { zeilen.Insert(0, new DruckZeile(DruckArt.Mittig, "*** KOPIE ***")); }
            // No drawer is opened on a reprint.
            RawDrucker.Zeilen(e.DruckerName, zeilen, e.QrCodeDrucken, false, e.Logo);
            // This is reached only after a successful print, so a failed attempt leaves the
            // receipt pending as an original.
            Ungedruckt.Remove(v.Id);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException($"Bondruck fehlgeschlagen: {ex.Message}"));
        }
    }

    /// <summary>Ohne eingerichteten Drucker: Bon auf dem Bildschirm zeigen; mit Hinweis auf einmalige Einrichtung.</summary>
    public static void OhneDruckerZeigen(Window? besitzer, Vorgang v, BelegEinstellungen e)
    {
        // The lines are built once and shared by the screen view and its print callback.
        IReadOnlyList<DruckZeile> zeilen = Belegdruck.Zeilen(v, e.Firma, K.Zeitzone, simulatorTse: true, e);
        Hilfen.BelegZeigen(besitzer, $"Bon {v.BonNr}", zeilen, drucken: w =>
        {
            try
            {
                // Printing from the screen view uses the Windows print dialog, so print-system
                // errors are caught here instead of Win32 errors.
                WindowsDruck.MitDialog(w, zeilen, $"Bon {v.BonNr}");
                Ungedruckt.Remove(v.Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or PrintSystemException)
            {
                Hilfen.Fehler(w, new InvalidOperationException($"Drucken fehlgeschlagen: {ex.Message}"));
            }
        }, DruckerHinweis);
    }

    /// <summary>Testdruck vom Reiter Einstellungen aus (Handbuch 19.12): Kopf, Trennstrich und Schriftbild/Umlaute.</summary>
    public static void Testdruck(Window? besitzer, BelegEinstellungen e)
    {
        // Unlike the other methods, this throws and catches nothing, leaving the caller to report
        // any error.
        if (string.IsNullOrWhiteSpace(e.DruckerName)) { throw new ArgumentException("Bitte zuerst einen Drucker wählen."); }
        // The dash row and the digit row are exactly as wide as the configured character count;
        // with 42, for example, each holds 42 characters. The printout therefore shows whether a
        // full line fits.
        List<DruckZeile> zeilen =
        [
            new(DruckArt.Leerzeile, ""),
            new(DruckArt.Gross, e.Firma.Name),
            new(DruckArt.Mittig, e.Firma.Strasse),
            new(DruckArt.Mittig, e.Firma.PlzOrt),
            new(DruckArt.Normal, new string('-', e.Zeichen)),
            new(DruckArt.Mittig, "TESTDRUCK"),
            new(DruckArt.Normal, "Umlaute: ÄÖÜ äöü ß  Euro: €"),
            new(DruckArt.Normal, new string('1', e.Zeichen)),
            new(DruckArt.QrCode, "Testdruck Dalvorio"),
        ];
        RawDrucker.Zeilen(e.DruckerName, zeilen, e.QrCodeDrucken, logo: e.Logo);
    }

    /// <summary>Beliebigen Text auf dem Bondrucker drucken, auf Wunsch nach Rückfrage.</summary>
    public static void TextDrucken(Window? besitzer, string text, bool frage = false)
    {
        BelegEinstellungen e = K.Stamm.BelegEinstellungen();
        if (string.IsNullOrWhiteSpace(e.DruckerName))
        {
            // When a question was requested, a missing printer ends the call silently; otherwise
            // the user gets a notice.
            if (!frage) { MessageBox.Show(besitzer, "Es ist noch kein Bondrucker eingerichtet (Programm → Einstellungen → Drucker).", "Drucken", MessageBoxButton.OK, MessageBoxImage.Information); }
            return;
        }
        if (frage && MessageBox.Show(besitzer, "Auf dem Bondrucker drucken?", "Drucken",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
        // Splitting on LF and trimming a trailing CR accepts both line-ending styles: "A\r\nB"
        // gives "A" and "B", and a final newline yields one empty last line.
        List<DruckZeile> zeilen = [.. text.Split('\n').Select(z => new DruckZeile(DruckArt.Normal, z.TrimEnd('\r')))];
        try
        {
            // Free text prints without a QR code, without opening the drawer and without a logo.
            RawDrucker.Zeilen(e.DruckerName, zeilen, false, false, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException($"Druck fehlgeschlagen: {ex.Message}"));
        }
    }

    /// <summary>
    /// Die Zeilen eines fertigen Belegs auf den Bondrucker drucken; ohne eingerichteten Drucker auf dem Bildschirm zeigen.
    /// </summary>
    public static void ZeilenDrucken(Window? besitzer, IReadOnlyList<DruckZeile> zeilen, string titel)
    {
        BelegEinstellungen e = K.Stamm.BelegEinstellungen();
        if (string.IsNullOrWhiteSpace(e.DruckerName))
        {
            // Without a printer, the finished lines are shown on screen, with no setup hint.
            Hilfen.BelegZeigen(besitzer, titel, zeilen);
            return;
        }
        try
        {
            RawDrucker.Zeilen(e.DruckerName, zeilen, e.QrCodeDrucken, logo: e.Logo);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException($"{titel}: Druck fehlgeschlagen: {ex.Message}"));
        }
    }

    /// <summary>Schublade öffnen im Hauptmenü (Handbuch 16): der einzige manuelle Weg ohne Verkauf.</summary>
    public static void SchubladeOeffnen(Window? besitzer)
    {
        BelegEinstellungen e = K.Stamm.BelegEinstellungen();
        // This path ignores the drawer-on-cash setting and needs only a printer name.
        if (string.IsNullOrWhiteSpace(e.DruckerName))
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException("Es ist kein Bondrucker mit Schublade eingerichtet."));
            return;
        }
        try
        {
            RawDrucker.Schublade(e.DruckerName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException($"Schublade: {ex.Message}"));
        }
    }

    /// <summary>Schublade bei einer bar bezahlten Teilzahlung (Handbuch 7.0). Fehlt der Drucker, bleibt es still.</summary>
    public static void SchubladeBeiTeilzahlung(Window? besitzer)
    {
        BelegEinstellungen e = K.Stamm.BelegEinstellungen();
        // Both the cash-drawer setting and a printer name are required. Without either, the call
        // returns without any message.
        if (!e.SchubladeBeiBar || string.IsNullOrWhiteSpace(e.DruckerName)) { return; }
        try
        {
            RawDrucker.Schublade(e.DruckerName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException($"Schublade: {ex.Message}"));
        }
    }
}
