namespace Kasse.Core;

/// <summary>Liefert die aktuelle Zeit in UTC.</summary>
public interface IZeitgeber
{
    /// <summary>
    /// Always UTC; period boundaries are stored and compared in UTC.
    /// </summary>
    DateTimeOffset JetztUtc { get; }
}
