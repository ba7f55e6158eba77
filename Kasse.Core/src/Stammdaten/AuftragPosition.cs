namespace Kasse.Core.Stammdaten;

/// <summary>
/// Auftragsposition.
///
/// <para>Das Modell nimmt den bereits aufgelösten Einheitspreis in Cent auf.</para>
/// </summary>
public sealed record AuftragPosition(
    string? ArtikelNr,
    string? Text,
    decimal Menge,
    long EinzelpreisCent,
    string? Zusatztext);
