namespace Kasse.Core.Vorgaenge;

/// <summary>
/// Art einer Zahlung (restaurant.xlsm, Datentyp kZahlungsart in Modul Kasse.bas).
/// </summary>
public enum Zahlart
{
    /// <summary>
    /// Bar is 0 and is therefore the default payment kind, not Keine.
    /// </summary>
    Bar = 0,
    Unbar = 1,
    ECKarte = 2,
    Kreditkarte = 3,
    ElZahlungsdienstleister = 4,
    GuthabenKarte = 5,

    /// <summary>Kein Bezahlen im Moment.</summary>
    Keine = 6,
}
