namespace Kasse.Core.Journal;

/// <summary>
/// Ergebnis der Kettenprüfung (§ 146 Abs. 4 AO).
/// </summary>
/// <param name="InOrdnung"><c>true</c>, wenn Nummern, Hash-Kette und Eintragshashs stimmen.</param>
/// <param name="FehlerBeiNr">Nr. des ersten fehlerhaften Eintrags (sonst <c>null</c>).</param>
/// <param name="Fehler">Verständliche Erklärung (sonst <c>null</c>).</param>
public sealed record JournalPruefergebnis(bool InOrdnung, long? FehlerBeiNr, string? Fehler);
