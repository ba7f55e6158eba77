/*
 * Shows an e-receipt as a QR code on the operator screen and the customer display, and sends its
 * data in the background. Before anything is shown, the receipt data is built once per transaction
 * and cached. Building it also starts the upload and writes a journal entry. The upload task is
 * kept per e-receipt id so that `Uebertragung` can hand it out later. `Nachreichen` passes the
 * current settings to the shared `Versand` instance to resend pending uploads. Settings are reread
 * from master data on every access.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Kasse.Core.EBon;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Verbindung der E-Bon-Bausteine mit der Kasse:
/// – QR-Code + Vollbild-Ansicht am Bediener und am Kundendisplay,
/// – stiller Versand beim Vorbereiten des E-Bons,
/// – Nachreichen offener Sendungen.
/// </summary>
internal static class EBonKasse
{
    /// <summary>
    /// Resolves `KassenKontext.Aktuell` on each use rather than keeping one context captured when
    /// the class is first touched.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Je Vorgang in dieser Sitzung fertiggestellte Daten (Bild + Nachreichen).</summary>
    private static readonly Dictionary<Guid, EBonDaten> Erstellt = new();

    /// <summary>Noch laufende Übertragungen je E-Bon-Id.</summary>
    private static readonly Dictionary<string, System.Threading.Tasks.Task<EBonErgebnis>> Laufend = new();

    /// <summary>Der laufende Versand zum Bon oder null.</summary>
    public static System.Threading.Tasks.Task<EBonErgebnis>? Uebertragung(string id)
        => Laufend.TryGetValue(id, out var t) ? t : null;

    private static EBonVersand? _versand;

    /// <summary>
    /// Created lazily on first access, with its queue folder `ebon-warteschlange` under the data
    /// folder; every later access reuses this one instance.
    /// </summary>
    public static EBonVersand Versand => _versand ??= new EBonVersand(
        Path.Combine(KassenKontext.Datenordner, "ebon-warteschlange"));

    /// <summary>
    /// Rereads the settings from master data on every access. Callers read it once into a local so
    /// that all their checks see the same values.
    /// </summary>
    public static EBonEinstellungen Einstellungen => K.Stamm.EBonEinstellungen();

    // ===================== Anzeige =====================

    /// <summary>QR-Code am Kundendisplay und Vollbild-Ansicht am Bediener.</summary>
    public static void Zeigen(Window besitzer, Vorgang? v)
    {
        var e = Einstellungen;
        // This check runs first so that a setup that has a key but is switched off gets its own
        // message, instead of the generic "not set up" one below.
        if (!e.Aktiv && !string.IsNullOrWhiteSpace(e.Zugangsschluessel))
        {
            // Eingerichtet, aber ausgeschaltet: die Ursache nennen.
            Hilfen.Fehler(besitzer, new InvalidOperationException(
                "Der E-Bon ist eingerichtet, aber noch ausgeschaltet.\n\n" +
                "Bitte im Büro unter Programm → E-Bon den Haken „E-Bon einschalten“ setzen und speichern."));
            return;
        }
        if (!e.Einsatzbereit)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException(
                "Der E-Bon ist noch nicht eingerichtet.\n\n" +
                "Bitte im Büro unter Programm → E-Bon die Adresse und den Zugangsschlüssel eintragen."));
            return;
        }
        if (v is null) { Hilfen.Fehler(besitzer, new InvalidOperationException("Es gibt noch keinen Bon.")); return; }
        // Only completed transactions get an e-receipt; any other status is reported as aborted.
        if (v.Status != VorgangStatus.Abgeschlossen)
        {
            Hilfen.Fehler(besitzer, new InvalidOperationException(
                "Für diesen Vorgang gibt es keinen E-Bon (er wurde abgebrochen)."));
            return;
        }
        // If `NachZahlung` already prepared this transaction, the cached data comes back here, so
        // the upload and journal entry are not repeated.
        var daten = Vorbereiten(v, e);
        var adresse = EBonRegeln.Adresse(e.Server, daten.Id);
        var bild = Bild(adresse);
        Kundendisplay.EBonZeigen(bild);
        // The print callback lets the window print the paper receipt on request for the same
        // transaction.
        new EBonFenster(besitzer, daten, adresse, bild, () => Bondrucker.AufWunschDrucken(besitzer, v)).ShowDialog();
    }

    /// <summary>Nach einer Zahlung: bei offenem Kundendisplay bekommt der Kunde den QR-Code.</summary>
    public static void NachZahlung(Vorgang v)
    {
        var e = Einstellungen;
        // Returns silently when any precondition fails, because this runs right after a payment
        // and must not show a message.
        if (!e.Einsatzbereit || v.Status != VorgangStatus.Abgeschlossen || !Kundendisplay.IstOffen) return;
        // Only `InvalidOperationException` and `ArgumentException` are swallowed; any other
        // exception still reaches the caller.
        try
        {
            var daten = Vorbereiten(v, e);
            var adresse = EBonRegeln.Adresse(e.Server, daten.Id);
            Kundendisplay.EBonZeigen(Bild(adresse));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
    }

    // ===================== Versand =====================

    /// <summary>Daten vorbereiten, still versenden und im Journal vermerken.</summary>
    private static EBonDaten Vorbereiten(Vorgang v, EBonEinstellungen e)
    {
        // The cache is keyed by transaction id and lives for the whole process, so each
        // transaction is built, sent and journaled at most once.
        if (Erstellt.TryGetValue(v.Id, out var vorhanden)) return vorhanden;
        var einstellungen = K.Stamm.BelegEinstellungen();
        var daten = EBonRegeln.Erstellen(v, einstellungen, K.Zeitzone);
        Erstellt[v.Id] = daten;
        // The upload is started but not awaited; the journal line is written immediately
        // afterwards, whatever the send outcome.
        Senden(e, daten);
        K.Journal.Schreiben("EBonAusgegeben", new { v.BonNr, v.Id, Ebon = daten.Id }, K.Angemeldet?.Nr.ToString());
        return daten;
    }

    private static System.Threading.Tasks.Task<EBonErgebnis> Senden(EBonEinstellungen e, EBonDaten daten)
    {
        var aufgabe = Versand.Senden(e, daten);
        // A later send for the same e-receipt id replaces the stored task.
        Laufend[daten.Id] = aufgabe;
        return aufgabe;
    }

    /// <summary>Offene Sendungen nachreichen.</summary>
    public static void Nachreichen()
    {
        var e = Einstellungen;
        // Does nothing while the e-receipt is not ready for use.
        if (e.Einsatzbereit) Versand.Nachreichen(e);
    }

    public static BitmapImage Bild(string inhalt)
    {
        // ECC level M is the QR error-correction level that recovers roughly 15 % damaged data.
        var png = QrBild.Png(inhalt, 12, QRCoder.QRCodeGenerator.ECCLevel.M);
        var bild = new BitmapImage();
        bild.BeginInit();
        // With `OnLoad` the image is decoded during `EndInit`, so the `MemoryStream` is not needed
        // afterwards. `Freeze` makes the bitmap immutable, so it can also be used from another
        // thread.
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.StreamSource = new MemoryStream(png);
        bild.EndInit();
        bild.Freeze();
        return bild;
    }
}
