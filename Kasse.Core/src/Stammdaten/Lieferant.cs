namespace Kasse.Core.Stammdaten;

/// <summary>Stammdatensatz eines Lieferanten. Schlüssel ist die <see cref="Nummer"/>.</summary>
public sealed record Lieferant
{
    /// <summary>Lieferantennummer.</summary>
    public string Nummer { get; init; } = "";
    /// <summary>
    /// Required field checked in Pruefen; shown after the number in Anzeige, e.g. "L01  Müller".
    /// </summary>
    public string Name { get; init; } = "";
    public string Strasse { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Email { get; init; } = "";
    public string Ansprechpartner { get; init; } = "";
    /// <summary>Unsere Kundennummer beim Lieferanten.</summary>
    public string UnsereKundennummer { get; init; } = "";
    public string Bemerkung { get; init; } = "";
    /// <summary>
    /// New suppliers start active unless the initializer sets false.
    /// </summary>
    public bool Aktiv { get; init; } = true;

    /// <summary>Anzeigeform <c>Nummer</c> und <c>Name</c>, durch zwei Leerzeichen getrennt.</summary>
    public string Anzeige => Nummer + "  " + Name;

    /// <summary>Prüft die Pflichtfelder, bevor der Lieferant gespeichert wird.</summary>
    /// <exception cref="ArgumentException">Lieferantennummer oder -name ist leer.</exception>
    public void Pruefen()
    {
        // Only number and name are checked; whitespace-only values fail just like empty ones, and
        // all other fields may stay empty.
        if (string.IsNullOrWhiteSpace(Nummer)) throw new ArgumentException("Bitte eine Lieferantennummer angeben.");
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Bitte den Namen des Lieferanten angeben.");
    }
}
