namespace Kasse.Core.Abschluss;

/// <summary>
/// Eine Zeile einer Auswertung: ein Artikel bzw. eine Warengruppe mit verkaufter Menge,
/// Brutto-Umsatz (Cent) und – wo er feststellbar ist – Rohertrag (Cent).
/// </summary>
/// <param name="Schluessel">Artikel-Nummer bzw. Warengruppe.</param>
/// <param name="Text">Klartext (Artikelname bzw. Warengruppe).</param>
/// <param name="Menge">Verkaufte Stückzahl (bzw. Anzahl Teilnehmer im Eintrittsbericht).</param>
/// <param name="UmsatzCent">Brutto-Umsatz in Cent.</param>
/// <param name="RohertragCent">Rohertrag in Cent – <c>null</c>, wo er nicht feststellbar ist.</param>
/// <param name="Anzahl">Anzahl verschiedener Bons, auf die sich die Zeile stützt.</param>
public sealed record AuswertungsZeile(
    string Schluessel,
    string Text,
    decimal Menge,
    long UmsatzCent,
    long? RohertragCent,
    int Anzahl);
