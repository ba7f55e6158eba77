/*
 * Lists six tax categories numbered 0 to 5; an unset value, 0, means Allgemein.
 */
namespace Kasse.Core.Steuer;

/// <summary>
/// Steuerkategorie (restaurant.xlsm, SteuerPflichtigerU/SteuerbefreiterU/...).
/// </summary>
public enum Steuerkategorie
{
    Allgemein = 0,
    Ermaessigt = 1,
    DurchschnittssatzA = 2,
    DurchschnittssatzB = 3,
    NullOderNichtSteuerbar = 4,
    Steuerfrei = 5,
}
