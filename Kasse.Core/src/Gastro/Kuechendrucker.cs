namespace Kasse.Core.Gastro;

using Kasse.Core.Beleg;

/// <summary>
/// Ein Küchendrucker: ein Name und die Schalter für seinen Bon — welcher Drucker, wie breit
/// die Zeile ist, wie viele Exemplare herauskommen, was gedruckt und was zusammengefasst wird.
/// </summary>
public sealed record Kuechendrucker
{
    /// <summary>Der Name des Druckers, etwa „Küche", „Theke", „Drucker 3", „Drucker 4".</summary>
    public string Name { init; get; } = "";

    /// <summary>
    /// Der Name des Druckers im System.
    /// </summary>
    public string DruckerName { init; get; }

    /// <summary>
    /// Wie viele Zeichen in einer Zeile stehen; vorgegeben sind 42.
    /// </summary>
    public int Zeichen { init; get; } = 42;

    /// <summary>
    /// Wie oft der Bon herauskommt, 0 bis 5.
    /// </summary>
    public int Kopien { init; get; } = 0;

    /// <summary>
    /// Ob der Bon in großer Schrift gedruckt wird.
    /// </summary>
    public bool GrosseSchrift { init; get; } = true;

    /// <summary>Ob der Positionspreis gedruckt wird.</summary>
    public bool PreisDrucken { init; get; }

    /// <summary>Ob die Artikelnummer gedruckt wird.</summary>
    public bool ArtikelNrDrucken { init; get; }

    /// <summary>Wie der Bon aufgeteilt wird.</summary>
    public KuechenbonAufteilung Aufteilung { init; get; }

    /// <summary>
    /// Ob gleiche Artikel mit gleichem Sonderwunsch zu einem Posten auf dem Bon
    /// zusammengefasst werden.
    /// </summary>
    public bool GleicheZusammenfassen { init; get; } = true;
}
