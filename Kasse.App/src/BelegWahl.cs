namespace Kasse.App;

/// <summary>Wie soll die einzelne Buchung belegt werden?</summary>
public enum BelegWahl
{
    /// <summary>Standard verwenden: der Bon richtet sich nach dem eingestellten Druckmodus.</summary>
    Standard,

    /// <summary>Ohne Bon buchen — bleibt im Monatsabschluss sichtbar.</summary>
    OhneBon,

    /// <summary>Bon auf Papier drucken.</summary>
    Papier,

    /// <summary>Per eBon.</summary>
    EBon,
}
