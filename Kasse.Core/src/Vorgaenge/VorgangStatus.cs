namespace Kasse.Core.Vorgaenge;

/// <summary>
/// Lebensstatus eines Vorgangs; offen kann später noch abgeschlossen werden (restaurant.xlsm:
/// Modul Vorgang.cls, Member Status).
/// </summary>
public enum VorgangStatus
{
    /// <summary>
    /// Offen is 0 and the default; only Offen can move on to one of the two final states.
    /// </summary>
    Offen,
    Abgeschlossen,
    Abgebrochen,
}
