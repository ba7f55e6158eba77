/*
 * Holds saved closing reports in an in-memory list, where the last saved one counts as the latest.
 */
namespace Kasse.Core.Abschluss;

public sealed class AbschlussSpeicherImSpeicher : IAbschlussSpeicher
{
    private readonly List<Kassenbericht> _liste = new();
    public Kassenbericht? LetzterZ() => _liste.LastOrDefault();
    public void Speichern(Kassenbericht z) => _liste.Add(z);
    /// <summary>
    /// Returns a copy, so later saves do not change a list already handed out.
    /// </summary>
    public IReadOnlyList<Kassenbericht> Alle() => _liste.ToList();
}
