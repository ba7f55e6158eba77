namespace Kasse.Core.Stammdaten;

/// <summary>Eine Quittungsbewegung eines Gutscheins (<see cref="Gutschein.Bewegungen"/>).</summary>
public sealed record GutscheinBewegung(DateTimeOffset Utc, long? BonNr, long BetragCent);
