namespace Kasse.Core.Update;

/// <summary>Eine auf dem Server bereitstehende neuere Programmversion.</summary>
public sealed record UpdateInfo(string Version, string Adresse);
