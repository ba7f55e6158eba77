namespace Kasse.Core.Stammdaten;

using Kasse.Core.Steuer;

/// <summary>Hauptwarengruppe – oberste Ebene (z. B. Speisen, Getränke, Tabak).</summary>
public sealed record Hauptwarengruppe(int Nr, string Bezeichnung);

/// <summary>Warengruppe – feinere Ebene; bestimmt Tastenfarbe, Steuerkategorie, Drucker und Gang.</summary>
public sealed record Warengruppe
{
    public int    Nr                   { get; init; }
    public string Bezeichnung          { get; init; } = "";
    public int    HauptwarengruppeNr   { get; init; }
    /// <summary>
    /// The default matches the light grey that Dezimal returns for invalid colours.
    /// </summary>
    public string TastenFarbe          { get; init; } = "#E0E0E0";   // Hex-Farbe
    public Steuerkategorie StandardSteuerkategorie { get; init; }
    /// <summary>
    /// This property has no default and can therefore be null.
    /// </summary>
    public string DruckerId            { get; init; }
    public int    Kuechendrucker       { get; init; } = 0;
    public int    Gang                 { get; init; }
}
