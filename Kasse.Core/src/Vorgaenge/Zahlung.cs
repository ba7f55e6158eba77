namespace Kasse.Core.Vorgaenge;

/// <summary>Erfasste Zahlung im Vorgang.</summary>
public sealed class Zahlung
{
    /// <summary>Zahlungsart.</summary>
    public Zahlart Zahlart { get; init; }

    /// <summary>Bezahlter Betrag in Cent.</summary>
    public long BetragCent { get; init; }

    /// <summary>Vom Kunden Gegebenes in Cent (nur bei Barzahlung relevant).</summary>
    public long? GegebenCent { get; init; }

    /// <summary>Währung.</summary>
    public string Waehrung { get; init; } = "EUR";

    /// <summary>Lesbare Zusatzbezeichnung.</summary>
    public string? Bezeichnung { get; init; }
}
