namespace Kasse.Core.Journal;

/// <summary>
/// Hintergrundspeicher für das Journal: muss jeden angehängten Eintrag sofort vollständig
/// auf den Datenträger schreiben und nach einem Stromausfall denselben Stand liefern.
/// </summary>
public interface IJournalSpeicher
{
    /// <summary>Letzter angehängter Eintrag, Nothing/null, wenn noch keiner vorliegt.</summary>
    JournalEintrag? Letzter();

    /// <summary>Hängt den Eintrag an und schreibt ihn sofort auf den Datenträger.</summary>
    void Anhaengen(JournalEintrag eintrag);

    /// <summary>Alle Einträge in Reihenfolge, von Sequenz_1 auf.</summary>
    IEnumerable<JournalEintrag> AlleLesen();
}
