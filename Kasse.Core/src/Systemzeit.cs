namespace Kasse.Core;

/// <summary>Systemuhr — produktive UTC-Implementierung.</summary>
public sealed class Systemzeit : IZeitgeber
{
    /// <summary>Aktueller Zeitpunkt in UTC.</summary>
    public DateTimeOffset JetztUtc => DateTimeOffset.UtcNow;
}
