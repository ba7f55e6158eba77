namespace Kasse.Core.Beleg;

/// <summary>Die Betreiberdaten des Ladens aus den App-Einstellungen.</summary>
public sealed record Unternehmer(string Name, string Strasse, string PlzOrt, string Steuernummer, string UstId);
