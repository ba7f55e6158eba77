namespace Kasse.Core.Stammdaten;

/// <summary>
/// Status eines Auftrags.
/// </summary>
public enum AuftragStatus
{
    /// <summary>
    /// Offen is 0, so a default-initialised order starts open.
    /// </summary>
    Offen = 0,
    Abgeholt = 1,
    Storniert = 2,
}
