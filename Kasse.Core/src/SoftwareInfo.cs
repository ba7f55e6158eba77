namespace Kasse.Core;

/// <summary>Version der Kassensoftware aus den Assembly-Metadaten.</summary>
public static class SoftwareInfo
{
    /// <summary>Dreistellige Assembly-Version; "0.0.0", wenn keine vorhanden ist.</summary>
    public static string Version { get; } =
        typeof(SoftwareInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";
}
