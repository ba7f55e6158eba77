namespace Kasse.Core.Stammdaten;

/// <summary>
/// Anrede eines Kunden (restaurant.xlsm, Modul Kundendaten.bas, Konstanten dwAnredePerson usw.):
/// Firma/Organisation, Herr oder Frau.
/// </summary>
public enum Anrede
{
    /// <summary>
    /// Person is 0, so an unset or default salutation reads as firm or organisation.
    /// </summary>
    Person = 0,
    Herr = 1,
    Frau = 2,
}
