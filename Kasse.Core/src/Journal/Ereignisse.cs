/*
 * Gives each kind of journal event a fixed string name as a compile-time constant, so code that
 * writes or filters journal entries can use the member instead of a literal. Each value equals its
 * member name except Fehler.
 */
namespace Kasse.Core.Journal;

/// <summary>
/// Namen der von der Kasse ins Journal geschriebenen Ereignisse (Excel-Modul Journal.bas,
/// Konstanten JRN_*). Neue Ereignisarten gehören hierher, bevor sie gebraucht werden.
/// </summary>
public static class Ereignisse
{
    /// <summary>
    /// Because these are const, each value is copied into every assembly compiled against it, so a
    /// changed string only takes effect once dependent code is rebuilt.
    /// </summary>
    public const string VorgangGestartet = "VorgangGestartet";
    public const string PositionGebucht = "PositionGebucht";
    public const string Sofortstorno = "Sofortstorno";
    public const string ZahlungErfasst = "ZahlungErfasst";
    public const string VorgangAbgeschlossen = "VorgangAbgeschlossen";
    public const string VorgangAbgebrochen = "VorgangAbgebrochen";
    public const string TseAusfallBeginn = "TseAusfallBeginn";
    public const string TseAusfallEnde = "TseAusfallEnde";
    public const string TseWiederholung = "TseWiederholung";
    public const string WiederanlaufTransaktionBeendet = "WiederanlaufTransaktionBeendet";
    public const string Kassenabschluss = "Kassenabschluss";
    public const string SchubladeGeoeffnet = "SchubladeGeoeffnet";
    public const string ZusatztextGesetzt = "ZusatztextGesetzt";
    public const string BonGeparkt = "BonGeparkt";
    public const string BonFortgesetzt = "BonFortgesetzt";
    public const string KundeZugeordnet = "KundeZugeordnet";
    public const string GutscheinGeaendert = "GutscheinGeaendert";
    public const string OffenerPostenGeaendert = "OffenerPostenGeaendert";
    public const string TischGeaendert = "TischGeaendert";
    public const string KuechenbonGedruckt = "KuechenbonGedruckt";
    public const string TischUmbuchung = "TischUmbuchung";
    public const string ZwischenbonGedruckt = "ZwischenbonGedruckt";
    public const string TseTransaktionNeu = "TseTransaktionNeu";
    public const string BestellungSigniert = "BestellungSigniert";    // Signatur von Bestellungen/Abschlussbeleg
    /// <summary>
    /// Unlike every other member here, the stored string is not the member name: it reads
    /// Programmfehler.
    /// </summary>
    public const string Fehler = "Programmfehler";
}
