namespace Kasse.Core.Steuer;

/// <summary>Ein Steuersatz der Steuertabelle mit seinem Gültigkeitszeitraum.</summary>
public sealed record Steuersatz(int Id, Steuerkategorie Kategorie, int DsfinvkSchluessel, int SatzBasispunkte,
    string Kennzeichen, DateTimeOffset GueltigAb, DateTimeOffset? GueltigBis = null)
{
    /// <summary>Gilt der Satz zum Zeitpunkt? Das Ende ist ausschließlich.</summary>
    public bool GiltAm(DateTimeOffset t) => t >= GueltigAb && (GueltigBis is null || t < GueltigBis);
}
