namespace Kasse.Core.Stammdaten;

/// <summary>Wertkarte / Gutschein.</summary>
public sealed record Gutschein
{
    /// <summary>Gutscheinnummer.</summary>
    public string Nummer { get; init; } = "";
    /// <summary>Ausgestellter Wert in Cent.</summary>
    public long WertCent { get; init; }
    /// <summary>Restbetrag in Cent.</summary>
    public long RestCent { get; init; }
    /// <summary>Zeitpunkt des Ausstellens (UTC).</summary>
    public DateTimeOffset AusgegebenUtc { get; init; }
    /// <summary>Bon-Nr. des Bons, der den Gutschein erzeugt hat (optional).</summary>
    public long? BonNr { get; init; }
    /// <summary>Bewegungen des Gutscheins (Einlösungen mit Datum, Bon-Nr. und Betrag in Cent).</summary>
    public IReadOnlyList<GutscheinBewegung> Bewegungen { get; init; } = Array.Empty<GutscheinBewegung>();
    /// <summary>Gutschein ist gesperrt.</summary>
    public bool Gesperrt { get; init; }
    /// <summary>Wertkarte statt Gutschein.</summary>
    public bool Wertkarte { get; init; }
    /// <summary>Artikelnummer der Wertkarte (<see cref="Wertkarte"/>); <see langword="null"/>, wenn keine vorliegt.</summary>
    public string? ArtikelNr { get; init; }
}
