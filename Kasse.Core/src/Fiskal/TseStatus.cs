namespace Kasse.Core.Fiskal;

/// <summary>Zustand der TSE.
/// SignaturZaehler = Anzahl der bisher erzeugten Signaturen.</summary>
public sealed record TseStatus(
    bool Verfuegbar,
    string Seriennummer,
    DateTimeOffset? ZertifikatGueltigBis,
    long SignaturZaehler,
    string? Fehler);
