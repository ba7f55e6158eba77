namespace Kasse.Core.Journal;

/// <summary>
/// Flüchtiger Journalspeicher: keine Datei wird angefasst, alle Einträge liegen im
/// Arbeitsspeicher. Geeignet für Tests.
/// </summary>
public sealed class JournalSpeicherImSpeicher : IJournalSpeicher
{
    private readonly List<JournalEintrag> _eintraege = new();
    private readonly object _sperre = new();

    /// <inheritdoc />
    public JournalEintrag? Letzter()
    {
        // Every access locks the same object, so Letzter and Anhaengen called from several threads
        // do not interleave.
        lock (_sperre) return _eintraege.LastOrDefault();
    }

    /// <inheritdoc />
    public void Anhaengen(JournalEintrag eintrag)
    {
        lock (_sperre) _eintraege.Add(eintrag);
    }

    /// <inheritdoc />
    public IEnumerable<JournalEintrag> AlleLesen()
    {
        // A copy, so that Anhaengen can run while the caller iterates.
        lock (_sperre) return _eintraege.ToList(); // Kopie — der Aufrufer hält keine Sperre
    }

    /// <summary>Rohbestand für Tests, die eine Manipulation simulieren.</summary>
    internal List<JournalEintrag> RohListeFuerTests => _eintraege;
}
