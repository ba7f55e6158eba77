namespace Kasse.Core.Stammdaten;

/// <summary>
/// Art einer Lagerbewegung (restaurant.xlsm, LfdMethoden_WL.xml, Felder LbBar...LbBsk).
/// </summary>
public enum LagerbewegungArt
{
    /// <summary>
    /// Numbers are fixed, so stored movements keep their kind if members are reordered.
    /// </summary>
    Wareneingang = 0,
    Inventur = 1,
    Korrektur = 2,
    Verkauf = 3,
}
