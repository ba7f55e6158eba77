namespace Kasse.Core.Fiskal;

/// <summary>
/// TSE-Transaktion mit Zustand, Zeiten, Signaturdaten und Seriennummer der TSE.
/// </summary>
public sealed record TseTransaktion(
    Guid ClientTxId,
    long TransaktionsNummer,
    TseTransaktionsZustand Zustand,
    DateTimeOffset StartZeit,
    DateTimeOffset? LogZeit,
    long SignaturZaehler,
    string Signatur,
    string ProcessType,
    string ProcessData,
    string TseSeriennummer,
    string SignaturAlgorithmus,
    string Zeitformat,
    string OeffentlicherSchluessel);
