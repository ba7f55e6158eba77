/*
 * Stores Z reports; the latest one opens the next period.
 */
namespace Kasse.Core.Abschluss;

public interface IAbschlussSpeicher
{
    Kassenbericht? LetzterZ();
    void Speichern(Kassenbericht z);
    IReadOnlyList<Kassenbericht> Alle();
}
