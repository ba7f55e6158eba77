/*
 * Builds the text a receipt QR code carries from a finished, signed TSE transaction. It joins
 * these fields with semicolons: the fixed marker "V0", the register serial number, the
 * transaction's process data, its counters, start and log times, algorithm, time format, signature
 * and public key.
 */
namespace Kasse.Core.Fiskal;

/// <summary>QR-Code-Inhalt des Belegs: alle TSE-Parameter + Signatur + öffentlicher Schlüssel,
/// getrennt durch Semikolon.</summary>
public static class QrCode
{
    public static string Inhalt(string kassenSeriennummer, TseTransaktion tx)
    {
        // A transaction that is still active, or has no log time or signature, cannot produce the
        // content.
        if (tx.Zustand != TseTransaktionsZustand.Beendet || tx.LogZeit is null || tx.Signatur is null)
            throw new InvalidOperationException("QR-Code nur für beendete, signierte Transaktionen.");
        return string.Join(';',
            "V0",
            kassenSeriennummer,
            tx.ProcessType,
            tx.ProcessData,
            tx.TransaktionsNummer.ToString(System.Globalization.CultureInfo.InvariantCulture),
            tx.SignaturZaehler.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Zeit(tx.StartZeit),
            Zeit(tx.LogZeit.Value),
            tx.SignaturAlgorithmus,
            tx.Zeitformat,
            tx.Signatur,
            tx.OeffentlicherSchluessel);
    }

    /// <summary>
    /// Converts to UTC first, so 13:05:07.25 at +01:00 is written as 12:05:07.250Z.
    /// </summary>
    private static string Zeit(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
}
