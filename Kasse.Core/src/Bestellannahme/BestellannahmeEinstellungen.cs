/*
 * Immutable order-intake settings: by default, intake and receipt printing are off and no devices
 * are paired.
 */
using System.Text.Json.Serialization;

namespace Kasse.Core.Bestellannahme;

/// <summary>
/// Konfiguration der Bestellannahme.
/// </summary>
public sealed record BestellannahmeEinstellungen
{
    public const int StandardPort = 47811;

    public bool Aktiv { get; init; } = false;
    /// <summary>
    /// Uses StandardPort unless set.
    /// </summary>
    public int Port { get; init; } = StandardPort;
    public bool BonDrucken { get; init; } = false;
    public List<GekoppeltesGeraet> Geraete { get; init; } = [];
}
