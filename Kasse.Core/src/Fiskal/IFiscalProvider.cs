/*
 * Declares the bridge to the TSE. Each transaction is started, updated and finished under one
 * client transaction id, and its state can be queried. Open transactions, a TAR export and the
 * device status can also be read.
 */
namespace Kasse.Core.Fiskal;

/// <summary>Die Brücke zur technischen Sicherheitseinrichtung (TSE); die Kasse selbst erzeugt keine
/// Signatur.</summary>
public interface IFiscalProvider
{
    Task<TseTransaktion> StartTransaction(Guid clientTxId, string clientId, CancellationToken ct = default);
    /// <summary>
    /// processType is one of the ProcessTypes strings below, paired with its processData.
    /// </summary>
    Task<TseTransaktion> UpdateTransaction(Guid clientTxId, string clientId, string processType,
        string processData, CancellationToken ct = default);
    Task<TseTransaktion> FinishTransaction(Guid clientTxId, string clientId, string processType,
        string processData, CancellationToken ct = default);
    Task<TseTransaktion> TransactionStatus(Guid clientTxId, CancellationToken ct = default);
    Task<IReadOnlyList<TseTransaktion>> OffeneTransaktionen(CancellationToken ct = default);
    /// <summary>
    /// Returns the export as raw TAR bytes.
    /// </summary>
    Task<byte[]> ExportTar(CancellationToken ct = default);
    Task<TseStatus> Status(CancellationToken ct = default);
}

/// <summary>Die processType-Werte der TSE-Transaktionen.</summary>
public static class ProcessTypes
{
    public const string Kassenbeleg = "Kassenbeleg-V1";
    public const string Bestellung = "Bestellung-V1";
    public const string SonstigerVorgang = "SonstigerVorgang";
}

public enum TseTransaktionsZustand { Aktiv, Beendet }

public enum ProcessDataZahlart { Bar, Unbar }
