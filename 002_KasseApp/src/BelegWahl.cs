namespace Kasse.App;

/// <summary>Wie soll die einzelne Buchung belegt werden?</summary>
public enum BelegWahl
{
    /// <summary>Standard verwenden (K-029/K-033-Logik: zugewiesenes Zahlungsmittel,
    /// dann Kategorie, dann globale Springer-Regel).</summary>
    Standard,

    /// <summary>Ohne Bon buchen — bleibt im Monatsabschluss sichtbar.</summary>
    OhneBon,

    /// <summary>Auf dieses konkrete Papier-Rechnungsbuch.</summary>
    Papier,

    /// <summary>Per eBon.</summary>
    EBon,
}
