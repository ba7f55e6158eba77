namespace Kasse.Core.Lizenz;

/// <summary>
/// Status, mit dem die Kasse in einen Vorgang startet — Ausprägungen des Excel-Datentyps
/// kLicStatus (einfachkasse.xlsm; Test=0..Ungueltig=7).
/// </summary>
public enum LizenzStatus
{
    /// <summary>
    /// Numbers mirror the Excel type, so values 0 to 7 must stay fixed for stored status to read
    /// back correctly.
    /// </summary>
    Test = 0,
    TestAbgelaufen = 1,
    Gueltig = 2,
    PruefungBaldNoetig = 3,
    OfflineZuLange = 4,
    Abgelaufen = 5,
    Gesperrt = 6,
    Ungueltig = 7,
}
