using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Kasse.Core.Sicherung;

/// <summary>
/// Die verschlüsselte Sicherungsdatei (.ksv). So legt die Kasse ihre Sicherung auf den
/// USB-Stick: verschlüsselt mit einem Kennwort, das nur der Kaufmann hat.
///
/// PBKDF2 (SHA-256) macht aus dem Kennwort den Schlüssel. Gepackt wird mit GZip,
/// verschlüsselt in Blöcken mit AES-256-GCM. Der Kopf, die Blocknummer und die Angabe,
/// ob es der letzte Block ist, sind als Zusatzdaten in jeden Block eingerechnet.
/// Vertauschte, abgeschnittene oder angehängte Blöcke fallen deshalb beim Lesen auf.
///
/// Die Sicherung wird nie am Stück im Speicher aufgebaut. Gelesen und geschrieben wird
/// strömend, und der Speicherbedarf hängt nur an der Blockgröße. Das Ende erkennt der
/// Leser daran, dass kein Block mehr folgt.
/// </summary>
public static class SicherungsDatei
{
    public static readonly byte[] Kennung = "KSV1"u8.ToArray();
    public const string Endung = ".ksv";
    /// <summary>
    /// PBKDF2 iteration count written into every file's header; the reader accepts only 10,000 to
    /// 10,000,000, so a value outside that range makes files this class cannot read back.
    /// </summary>
    public const int StandardIterationen = 600_000;
    public const int MindestLaengeKennwort = 10;
    /// <summary>Ein Block zu je 1 MiB, jeder einzeln verschlüsselt.</summary>
    internal const int BlockGroesse = 1 << 20;
    /// <summary>Kennung(4) + Iterationen(4) + Salz(16) + Nonce(12).</summary>
    private const int KopfLaenge = 4 + 4 + 16 + 12;

    /// <summary>Prüft das Kennwort samt Wiederholung. Liefert den Grund oder null.</summary>
    public static string? KennwortPruefen(string kennwort, string? wiederholung = null)
    {
        // Length counts UTF-16 code units, not characters or bytes. A null kennwort also ends up
        // here and gets the length message.
        if (string.IsNullOrEmpty(kennwort) || kennwort.Length < MindestLaengeKennwort)
            return $"Das Sicherungskennwort muss mindestens {MindestLaengeKennwort} Zeichen lang sein.";
        // A null wiederholung skips the comparison, which is how the encrypting path checks only
        // the length.
        if (wiederholung is not null && kennwort != wiederholung)
            return "Die beiden Kennwörter sind nicht gleich. Bitte noch einmal eingeben.";
        return null;
    }

    /// <summary>
    /// Verschlüsselt eine Datei zu einer Sicherungsdatei. Die Datei wird zuerst neben das Ziel
    /// geschrieben und dann umbenannt, damit nie eine halbe Sicherung liegen bleibt.
    /// </summary>
    public static void Verschluesseln(string quelle, string ziel, string kennwort, int iterationen = StandardIterationen)
    {
        string tmp = ziel + ".tmp";
        try
        {
            using (var quell = File.OpenRead(quelle))
            using (var aus = File.Create(tmp))
                Verschluesseln(quell, aus, kennwort, iterationen);
            // Only reached after the streams are disposed and all blocks are flushed, so ziel is
            // either the old file or the complete new one.
            File.Move(tmp, ziel, overwrite: true);
        }
        finally
        {
            // Runs after a successful move too, where tmp no longer exists; on failure it removes
            // the partial output.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Verschlüsselt, was <c>ein</c> liefert, zur Sicherungsdatei und schreibt sie in <c>aus</c>.
    /// Der Speicherbedarf bleibt bei einem Block und dem Puffer des Packers.
    /// </summary>
    public static void Verschluesseln(Stream ein, Stream aus, string kennwort, int iterationen = StandardIterationen)
    {
        string? fehler = KennwortPruefen(kennwort, null);
        if (fehler is not null) throw new ArgumentException(fehler);

        // A fresh salt and base nonce for every file, so the same password never reuses a key and
        // nonce pair across backups.
        byte[] salz = RandomNumberGenerator.GetBytes(16);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] kopf = new byte[KopfLaenge];
        Kennung.CopyTo(kopf, 0);
        // Header layout: bytes 0-3 Kennung, 4-7 iterations (big-endian), 8-23 salt, 24-35 nonce.
        // This must match KopfLaenge and the offsets read back in Entschluesseln.
        BinaryPrimitives.WriteInt32BigEndian(kopf.AsSpan(4), iterationen);
        salz.CopyTo(kopf, 8);
        nonce.CopyTo(kopf, 24);

        byte[] schluessel = Schluessel(kennwort, salz, iterationen);

        // The header goes out in plain text, because the reader needs salt and iterations before
        // it can derive the key. It is still authenticated, since every block's AAD contains it.
        aus.Write(kopf);
        using (var blockAus = new BlockSchreiber(aus, schluessel, nonce, kopf))
        {
            // The GZip stream must be disposed before Abschliessen so its trailer lands in the
            // last block; leaveOpen keeps blockAus alive for that call.
            using (var packer = new GZipStream(blockAus, CompressionLevel.Optimal, leaveOpen: true))
                ein.CopyTo(packer);
            // Always writes a final block, even an empty one. That is what lets the reader detect
            // truncation at a block boundary.
            blockAus.Abschliessen();
        }
    }

    /// <summary>
    /// Entschlüsselt eine Sicherungsdatei strömend. Passt das Kennwort nicht oder wurde die
    /// Datei verändert, kommt ein <see cref="SicherungFehler"/>, und das Ziel bleibt unberührt.
    /// </summary>
    public static void Entschluesseln(string quelle, string ziel, string kennwort)
    {
        string tmp = ziel + ".tmp";
        try
        {
            using (var quell = File.OpenRead(quelle))
            using (var aus = File.Create(tmp))
                Entschluesseln(quell, aus, kennwort);
            File.Move(tmp, ziel, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Entschlüsselt die Sicherungsdatei, die <c>ein</c> liefert, in <c>aus</c> und prüft
    /// unterwegs jeden Block einzeln.
    /// </summary>
    public static void Entschluesseln(Stream ein, Stream aus, string kennwort)
    {
        byte[] kopf = new byte[KopfLaenge];
        // Too short a header and a wrong magic value get the same message, so a stray file is
        // reported as "not a backup" rather than as damaged.
        if (Lesen(ein, kopf) != KopfLaenge
            || !kopf.AsSpan(0, 4).SequenceEqual(Kennung))
            throw new SicherungFehler("Diese Datei ist keine Dalvorio-Sicherung.");

        int iterationen = BinaryPrimitives.ReadInt32BigEndian(kopf.AsSpan(4));
        // The bounds reject garbage headers before PBKDF2 runs. Without the upper bound, a crafted
        // count could stall the till for a very long time.
        if (iterationen < 10_000 || iterationen > 10_000_000)
            throw new SicherungFehler("Diese Datei ist keine Dalvorio-Sicherung.");
        byte[] salz = kopf.AsSpan(8, 16).ToArray();
        byte[] nonce = kopf.AsSpan(24, 12).ToArray();

        var blockEin = new BlockLeser(ein, Schluessel(kennwort, salz, iterationen), nonce, kopf);
        try
        {
            try
            {
                using var entpacker = new GZipStream(blockEin, CompressionMode.Decompress);
                // A wrong password shows up here as a SicherungFehler from the first block, not as
                // InvalidDataException.
                entpacker.CopyTo(aus);
            }
            catch (InvalidDataException)
            {
                throw new SicherungFehler("Die Sicherungsdatei ist beschädigt.");
            }
            // If GZip ends before the block marked last has been read, trailing blocks are
            // unverified. This treats that as incomplete rather than accepting it.
            if (!blockEin.Ende) throw new SicherungFehler("Die Sicherungsdatei ist unvollständig.");
        }
        finally
        {
            blockEin?.Dispose();
        }
    }

    /// <summary>
    /// Erkennt eine Sicherungsdatei an ihren ersten Bytes, unabhängig von der Endung des Dateinamens.
    /// </summary>
    public static bool SiehtAusWieSicherung(ReadOnlySpan<byte> anfang)
        => anfang.Length >= 4 && anfang.Slice(0, 4).SequenceEqual(Kennung);

    /// <summary>Leitet mit PBKDF2 (SHA-256) den 256-Bit-Schlüssel aus dem Kennwort ab.</summary>
    private static byte[] Schluessel(string kennwort, byte[] salz, int iterationen)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(kennwort), salz, iterationen,
            HashAlgorithmName.SHA256, 32);

    /// <summary>Der Nonce je Block: die Grundnonce, in die die Blocknummer eingemischt ist.</summary>
    private static byte[] BlockNonce(byte[] grund, long nr)
    {
        // Clone so the base nonce stays untouched for the next block.
        byte[] n = (byte[])grund.Clone();
        Span<byte> z = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(z, nr);
        // The block number is XORed into nonce bytes 4-11 and leaves bytes 0-3 alone. Each block
        // number gives a distinct nonce under the same key, e.g. nr 1 flips only the lowest bit of
        // byte 11.
        for (int i = 0; i < 8; i++) n[4 + i] ^= z[i];
        return n;
    }

    /// <summary>
    /// Die Zusatzdaten je Block: der Kopf, die Blocknummer und ob es der letzte Block ist.
    /// </summary>
    private static byte[] Zusatz(byte[] kopf, long nr, bool letzter)
    {
        byte[] z = new byte[kopf.Length + 9];
        kopf.CopyTo(z, 0);
        BinaryPrimitives.WriteInt64BigEndian(z.AsSpan(kopf.Length), nr);
        // The last-block flag is part of the AAD. A block written as non-last fails authentication
        // if a truncated file makes it appear last, and vice versa.
        z[^1] = (byte)(letzter ? 1 : 0);
        return z;
    }

    /// <summary>Liest den Puffer voll, soweit der Strom reicht, und liefert die Anzahl gelesener Bytes.</summary>
    private static int Lesen(Stream s, Span<byte> puffer)
    {
        int n = 0;
        while (n < puffer.Length)
        {
            // Stream.Read may return fewer bytes than asked before the end, so the loop keeps
            // going until the buffer is full or Read returns 0.
            int r = s.Read(puffer.Slice(n));
            if (r == 0) break;
            n += r;
        }
        return n;
    }

    /// <summary>
    /// Schreibt die Daten in Blöcken zu <see cref="BlockGroesse"/>, jeden einzeln verschlüsselt:
    /// Länge (4 Byte), verschlüsselte Daten, Tag (16 Byte). Der letzte Block wird erst mit
    /// <see cref="Abschliessen"/> geschrieben.
    /// </summary>
    private sealed class BlockSchreiber : Stream
    {
        private readonly Stream _aus;
        private readonly AesGcm _aes;
        private readonly byte[] _nonce, _kopf;
        private readonly byte[] _puffer = new byte[BlockGroesse];
        private int _fuellung;
        private long _nr;
        private bool _fertig;

        public BlockSchreiber(Stream aus, byte[] schluessel, byte[] nonce, byte[] kopf)
        {
            _aus = aus;
            _nonce = nonce;
            _kopf = kopf;
            _aes = new AesGcm(schluessel, 16);
        }

        public override void Write(byte[] buffer, int offset, int count)
            => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> daten)
        {
            while (daten.Length > 0)
            {
                // A full buffer is flushed only when more data arrives. The last block therefore
                // always goes through Abschliessen with the letzter flag, even when the data ends
                // on exactly 1 MiB.
                if (_fuellung == _puffer.Length) Block(letzter: false);
                int n = Math.Min(daten.Length, _puffer.Length - _fuellung);
                daten.Slice(0, n).CopyTo(_puffer.AsSpan(_fuellung));
                _fuellung += n;
                daten = daten.Slice(n);
            }
        }

        /// <summary>Schreibt den letzten Block. Nur einmal, am Ende.</summary>
        public void Abschliessen()
        {
            if (_fertig) return;
            Block(letzter: true);
            _fertig = true;
            _aus.Flush();
        }

        private void Block(bool letzter)
        {
            // Copies the filled part; it is empty (length 0) when nothing is pending at the end.
            byte[] klar = _puffer[.._fuellung];
            byte[] ziel = new byte[_fuellung];
            byte[] tag = new byte[16];
            _aes.Encrypt(BlockNonce(_nonce, _nr), klar, ziel, tag,
                Zusatz(_kopf, _nr, letzter));

            // Block frame on disk: 4-byte big-endian plaintext length, ciphertext of the same
            // length, 16-byte tag.
            Span<byte> laengenPraefix = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(laengenPraefix, _fuellung);
            _aus.Write(laengenPraefix);
            _aus.Write(ziel);
            _aus.Write(tag);
            // The counter must advance per block in step with BlockLeser._nr, or the nonce and AAD
            // no longer match.
            _nr++;
            _fuellung = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _aes.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        /// <summary>
        /// Deliberately does nothing. GZipStream flushes into this stream, and a partial block must
        /// not be emitted early.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Liest die Blöcke einzeln und prüft jeden beim Entschlüsseln. Ob ein Block der letzte
    /// ist, zeigt sich daran, dass danach nichts mehr folgt; dafür wird die Längenangabe des
    /// nächsten Blocks schon vorab gelesen.
    /// </summary>
    private sealed class BlockLeser : Stream
    {
        private readonly Stream _ein;
        private readonly AesGcm _aes;
        private readonly byte[] _nonce, _kopf;
        private byte[] _klar = Array.Empty<byte>();
        private int _pos;
        private long _nr;
        // Die schon gelesene Längenangabe des nächsten Blocks.
        private byte[]? _naechsteLaenge;

        public BlockLeser(Stream ein, byte[] schluessel, byte[] nonce, byte[] kopf)
        {
            _ein = ein;
            _nonce = nonce;
            _kopf = kopf;
            _aes = new AesGcm(schluessel, 16);
        }

        public bool Ende { get; private set; }

        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> ziel)
        {
            // Loops because a block may decrypt to zero bytes, such as an empty final block.
            while (_pos == _klar.Length)
            {
                if (Ende) return 0;
                NaechsterBlock();
            }
            int n = Math.Min(ziel.Length, _klar.Length - _pos);
            _klar.AsSpan(_pos, n).CopyTo(ziel);
            _pos += n;
            return n;
        }

        private void NaechsterBlock()
        {
            // After the first block, the length prefix was already consumed as the look-ahead
            // marker, so it is reused instead of read again.
            byte[] buffer = _naechsteLaenge ?? new byte[4];
            if (_naechsteLaenge == null && Lesen(_ein, buffer) != 4)
                throw new SicherungFehler("Die Sicherungsdatei ist unvollständig.");
            int laenge = BinaryPrimitives.ReadInt32BigEndian(buffer);
            // Rejects lengths over BlockGroesse before allocating, so a corrupt prefix cannot
            // force a huge allocation.
            if (laenge < 0 || laenge > BlockGroesse)
                throw new SicherungFehler("Die Sicherungsdatei ist beschädigt.");
            byte[] verschluesselt = new byte[laenge];
            byte[] tag = new byte[16];
            if (Lesen(_ein, verschluesselt) != laenge || Lesen(_ein, tag) != 16)
                throw new SicherungFehler("Die Sicherungsdatei ist unvollständig.");

            Span<byte> marker = stackalloc byte[4];
            // Reading the next length prefix ahead is the only way to know whether this block is
            // last. Zero bytes means end of file; 1 to 3 bytes means a torn file.
            int gelesen = Lesen(_ein, marker);
            if (gelesen != 0 && gelesen != 4)
                throw new SicherungFehler("Die Sicherungsdatei ist beschädigt.");
            bool letzter = gelesen == 0;

            byte[] klar = new byte[laenge];
            try
            {
                _aes.Decrypt(BlockNonce(_nonce, _nr), verschluesselt, tag, klar,
                    Zusatz(_kopf, _nr, letzter));
            }
            catch (AuthenticationTagMismatchException)
            {
                // A tag failure on block 0 is most likely a wrong password, because the key covers
                // everything; later failures point to damage.
                if (_nr == 0)
                    throw new SicherungFehler(
                        "Das Kennwort passt nicht zu dieser Sicherung (oder die Datei wurde verändert).");
                throw new SicherungFehler("Die Sicherungsdatei wurde verändert oder ist beschädigt.");
            }
            _nr++;
            _klar = klar;
            _pos = 0;
            _naechsteLaenge = letzter ? null : marker.ToArray();
            Ende = letzter;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _aes.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>Ein Fehler beim Sichern oder Zurückspielen — mit einem Satz, der vorgelesen werden kann.</summary>
public sealed class SicherungFehler(string meldung) : Exception(meldung);
