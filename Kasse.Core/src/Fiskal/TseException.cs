namespace Kasse.Core.Fiskal;

/// <summary>Die TSE ist nicht erreichbar (z. B. USB-Stick gezogen oder Zertifikat abgelaufen).</summary>
public sealed class TseNichtErreichbarException : Exception
{
    /// <summary>
    /// Ursache repeats the message so callers can read the cause without parsing Message; inner
    /// keeps the underlying failure when there is one.
    /// </summary>
    public TseNichtErreichbarException(string ursache, Exception? inner = null) : base(ursache, inner) => Ursache = ursache;
    public string Ursache { get; }
}

/// <summary>Die angefragte Transaktion ist der TSE unbekannt.</summary>
public sealed partial class TseTransaktionUnbekanntException : Exception
{
    public TseTransaktionUnbekanntException(Guid clientTxId)
        : base($"Die TSE kennt die Transaktion {clientTxId} nicht.") => ClientTxId = clientTxId;
    public Guid ClientTxId { get; }
}

/// <summary>Das Zeitlimit der TSE wurde überschritten: Die TSE hat die Transaktion möglicherweise
/// bereits signiert, die Antwort ist aber nicht angekommen.</summary>
public sealed class TseZeitueberschreitungException : Exception
{
    public TseZeitueberschreitungException(string meldung) : base(meldung) { }
}
