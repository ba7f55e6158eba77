namespace Kasse.Core.Stammdaten;

/// <summary>
/// Der Punktestand eines Bonuspunkte-Kunden.
/// </summary>
public sealed record Bonuskonto(string KundeNr, long Punkte, DateTimeOffset GeaendertUtc);
