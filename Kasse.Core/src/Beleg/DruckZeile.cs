namespace Kasse.Core.Beleg;

/// <summary>Eine Zeile des von der Beleg-Engine gebauten Druckauftrags.</summary>
public sealed record DruckZeile(DruckArt Art, string Text);
