namespace Kasse.Core.Bestellannahme;

/// <summary>
/// Ein Gerät, das die Kasse an ihren Online-Bestell-Empfang gekoppelt hat. Genau das ist unter
/// „Verbundene Geräte“ zu sehen und zu trennen.
/// </summary>
/// <param name="Name">Das, womit es sich meldet (Geräte-Schlüssel- oder Zugangsschlüsselname).</param>
/// <param name="SchluesselHash">Der Hash des Schlüssels, der zu trennen ist.</param>
/// <param name="GekoppeltUtc">Wann es gekoppelt wurde.</param>
public sealed record GekoppeltesGeraet(string Name, string SchluesselHash, DateTimeOffset GekoppeltUtc);
