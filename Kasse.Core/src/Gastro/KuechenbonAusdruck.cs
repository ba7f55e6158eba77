namespace Kasse.Core.Gastro;

using Kasse.Core.Beleg;

/// <summary>
/// Was ein Drucker auszugeben hat: seine Nummer, sein Name und die Zeilen des Bons.
/// </summary>
public sealed record KuechenbonAusdruck(int DruckerNr, string DruckerName, IReadOnlyList<DruckZeile> Zeilen);
