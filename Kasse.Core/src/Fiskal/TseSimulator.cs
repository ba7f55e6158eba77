/*
 * Simulates a TSE in memory, keyed by the caller's client transaction id, with all mutable state
 * guarded by one lock. StartTransaction creates an entry, and UpdateTransaction and
 * FinishTransaction then replace it with a new record, so an id must be started before it can be
 * updated or finished. Each new start, update or finish raises one shared signature counter. It
 * also signs a pipe-joined description of the step with a P-384 key created per instance. Every
 * transaction call first checks availability and certificate expiry against the injected clock. A
 * flag can make the next finish store its result but throw a timeout.
 */
using System.Security.Cryptography;
using System.Text;

namespace Kasse.Core.Fiskal;

/// <summary>Simulierte TSE für lokale Tests. Signiert echt (NIST P-384). Bei der
/// Zeitüberschreitungs-Simulation gelingt das Signieren, die Antwort bleibt aber aus.</summary>
/// <remarks>Der Zertifikatsablauf ist konfigurierbar (<see cref="ZertifikatGueltigBis"/>): Vor
/// Ablauf signiert die TSE, sonst verweigert sie.</remarks>
public sealed class TseSimulator : IFiscalProvider, IDisposable
{
    public const string SimulatorSeriennummerPraefix = "SIMULATOR-";

    private readonly IZeitgeber _zeit;
    /// <summary>
    /// A fresh key for each instance, so signatures from one simulator cannot be verified with
    /// another's public key.
    /// </summary>
    private readonly ECDsa _schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP384);
    private readonly Dictionary<Guid, TseTransaktion> _transaktionen = new();
    private readonly object _sperre = new();
    /// <summary>
    /// Shared across all transactions and raised before use, so the first signature gets counter 1.
    /// </summary>
    private long _signaturZaehler;
    private long _naechsteTxNr = 1;

    /// <summary>
    /// Defaults to the real clock at construction, while expiry is checked against the injected
    /// clock.
    /// </summary>
    public DateTimeOffset ZertifikatGueltigBis { get; set; } = DateTimeOffset.UtcNow.AddYears(5);
    public bool Verfuegbar { get; set; } = true;

    /// <summary>Für den nächsten FinishTransaction: Signierung gelingt, die Antwort bleibt aus
    /// (Zeitüberschreitung). Einmalig, danach wieder normal.</summary>
    public bool ZeitueberschreitungBeimNaechstenFinish { get; set; }

    /// <summary>Zählt <see cref="FinishTransaction"/>-Aufrufe.</summary>
    public int AnzahlFinishAufrufe { get; private set; }

    public TseSimulator(IZeitgeber zeit, string? seriennummer = null)
    {
        _zeit = zeit;
        // Without an explicit serial number, it uses the prefix plus the first 16 hex characters
        // of the SHA-256 hash of this instance's public key.
        Seriennummer = seriennummer
            ?? SimulatorSeriennummerPraefix + Convert.ToHexString(SHA256.HashData(_schluessel.ExportSubjectPublicKeyInfo()))[..16];
        OeffentlicherSchluessel = Convert.ToBase64String(_schluessel.ExportSubjectPublicKeyInfo());
    }

    public string Seriennummer { get; }

    public string OeffentlicherSchluessel { get; }

    /// <inheritdoc/>
    public Task<TseTransaktion> StartTransaction(Guid clientTxId, string clientId, CancellationToken ct = default)
    {
        // Each method returns an already completed task while holding the lock.
        lock (_sperre)
        {
            PruefeVerfuegbar();
            // Idempotent nach ClientTxId
            if (_transaktionen.TryGetValue(clientTxId, out var vorhanden))
                return Task.FromResult(vorhanden);

            var jetzt = _zeit.JetztUtc;
            _signaturZaehler++;
            // The transaction number is read and then incremented, so the signed text uses
            // _naechsteTxNr - 1 to name the number just assigned. Start and log time are the same
            // instant.
            var tx = new TseTransaktion(
                clientTxId, _naechsteTxNr++, TseTransaktionsZustand.Aktiv,
                jetzt, jetzt, _signaturZaehler,
                Signieren($"start|{clientId}|{_naechsteTxNr - 1}|{jetzt:O}|{_signaturZaehler}"),
                "", "", Seriennummer, "ecdsa-plain-SHA384", "unixTime", OeffentlicherSchluessel);
            _transaktionen[clientTxId] = tx;
            return Task.FromResult(tx);
        }
    }

    /// <inheritdoc/>
    public Task<TseTransaktion> UpdateTransaction(Guid clientTxId, string clientId, string processType, string processData, CancellationToken ct = default)
    {
        lock (_sperre)
        {
            PruefeVerfuegbar();
            var tx = Hole(clientTxId);
            // Updating a finished transaction is refused.
            if (tx.Zustand != TseTransaktionsZustand.Aktiv) throw new InvalidOperationException("Transaktion ist bereits beendet.");
            var jetzt = _zeit.JetztUtc;
            _signaturZaehler++;
            tx = tx with
            {
                LogZeit = jetzt,
                SignaturZaehler = _signaturZaehler,
                ProcessType = processType,
                ProcessData = processData,
                Signatur = Signieren($"update|{clientId}|{tx.TransaktionsNummer}|{processType}|{processData}|{jetzt:O}|{_signaturZaehler}"),
            };
            _transaktionen[clientTxId] = tx;
            return Task.FromResult(tx);
        }
    }

    /// <inheritdoc/>
    public Task<TseTransaktion> FinishTransaction(Guid clientTxId, string clientId, string processType, string processData, CancellationToken ct = default)
    {
        lock (_sperre)
        {
            PruefeVerfuegbar();
            // Counted before any check on the transaction, so idempotent repeats and calls for
            // unknown ids also count.
            AnzahlFinishAufrufe++;
            var tx = Hole(clientTxId);
            if (tx.Zustand == TseTransaktionsZustand.Beendet)
            {
                // A repeat with identical data returns the stored record without a new signature
                // or counter step. For example, retrying after the simulated timeout yields the
                // transaction signed by the first call.
                if (tx.ProcessType == processType && tx.ProcessData == processData) return Task.FromResult(tx); // idempotent
                throw new InvalidOperationException("Transaktion wurde bereits mit anderen Daten beendet.");
            }
            var jetzt = _zeit.JetztUtc;
            _signaturZaehler++;
            tx = tx with
            {
                Zustand = TseTransaktionsZustand.Beendet,
                LogZeit = jetzt,
                SignaturZaehler = _signaturZaehler,
                ProcessType = processType,
                ProcessData = processData,
                Signatur = Signieren($"finish|{clientId}|{tx.TransaktionsNummer}|{processType}|{processData}|{tx.StartZeit:O}|{jetzt:O}|{_signaturZaehler}"),
            };
            // Stored before the timeout check, so the finished state survives the thrown
            // exception.
            _transaktionen[clientTxId] = tx;

            // Simulierte Zeitüberschreitung nach dem Signieren: die TSE hat die Transaktion beendet,
            // der Aufrufer erhält aber keine Antwort.
            if (ZeitueberschreitungBeimNaechstenFinish)
            {
                // Cleared before throwing, so only one finish is affected.
                ZeitueberschreitungBeimNaechstenFinish = false;
                throw new TseZeitueberschreitungException("Simulierte Zeitüberschreitung nach dem Signieren.");
            }

            return Task.FromResult(tx);
        }
    }

    /// <inheritdoc/>
    public Task<TseTransaktion?> TransactionStatus(Guid clientTxId, CancellationToken ct = default)
    {
        lock (_sperre)
        {
            PruefeVerfuegbar();
            // An unknown id gives null here, unlike Hole, which throws.
            return Task.FromResult(_transaktionen.TryGetValue(clientTxId, out var tx) ? tx : null);
        }
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<TseTransaktion>> OffeneTransaktionen(CancellationToken ct = default)
    {
        lock (_sperre)
        {
            PruefeVerfuegbar();
            // Updated transactions stay active and are listed, sorted by transaction number.
            return Task.FromResult<IReadOnlyList<TseTransaktion>>(
                _transaktionen.Values.Where(t => t.Zustand == TseTransaktionsZustand.Aktiv)
                    .OrderBy(t => t.TransaktionsNummer).ToList());
        }
    }

    /// <inheritdoc/>
    public Task<byte[]> ExportTar(CancellationToken ct = default) =>
        throw new NotSupportedException("Der Simulator erzeugt kein TSE-TAR-Archiv.");

    /// <inheritdoc/>
    public Task<TseStatus> Status(CancellationToken ct = default)
    {
        lock (_sperre)
        {
            // Status skips PruefeVerfuegbar, so after certificate expiry it still reports
            // availability while transaction calls throw.
            var fehler = Verfuegbar ? null : "TSE nicht erreichbar (simuliert)";
            return Task.FromResult(new TseStatus(Verfuegbar, Seriennummer, ZertifikatGueltigBis, _signaturZaehler, fehler));
        }
    }

    private void PruefeVerfuegbar()
    {
        if (!Verfuegbar) throw new TseNichtErreichbarException("TSE nicht erreichbar (simuliert: Stick gezogen)");
        // A clock equal to the expiry time already counts as expired.
        if (_zeit.JetztUtc >= ZertifikatGueltigBis)
            throw new TseNichtErreichbarException("Zertifikat der TSE abgelaufen");
    }

    private TseTransaktion Hole(Guid id) =>
        _transaktionen.TryGetValue(id, out var tx) ? tx : throw new TseTransaktionUnbekanntException(id);

    /// <summary>
    /// Signs the UTF-8 bytes with SHA-384; .NET's ECDsa.SignData returns the fixed-length r||s
    /// form, base64-encoded here.
    /// </summary>
    private string Signieren(string daten) =>
        Convert.ToBase64String(_schluessel.SignData(Encoding.UTF8.GetBytes(daten), HashAlgorithmName.SHA384));

    public void Dispose() => _schluessel.Dispose();
}
