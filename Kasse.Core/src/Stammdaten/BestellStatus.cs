namespace Kasse.Core.Stammdaten;

/// <summary>
/// Status einer Bestellung (restaurant.xlsm, LfdMethoden_BS.xml, Felder ABh/ABs/ABg).
/// </summary>
public enum BestellStatus
{
    /// <summary>
    /// Offen is 0, so a fresh order defaults to open before being placed.
    /// </summary>
    Offen = 0,
    Bestellt = 1,
    Geliefert = 2,
    Storniert = 3,
}
