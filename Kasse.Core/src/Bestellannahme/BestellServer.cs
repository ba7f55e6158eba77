/*
 * Serves a minimal HTTP/1.1 interface over a raw TcpListener: Starten begins an accept loop on a
 * background task, and each connection gets its own task that reads one request, passes it to the
 * injected delegate and writes one JSON response before closing. The _stop token source is the
 * shared state; Dispose cancels it, which ends the accept loop and, through linked tokens, any
 * connection still running. Lesen parses the head within a fixed buffer, takes method, path
 * without query, bearer key and a body framed by Content-Length or chunked encoding, capped at
 * MaxInhalt. Any framing it cannot parse yields null and a 400 answer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Kasse.Core.Bestellannahme;

/// <summary>
/// Der JSON-Server der Bestellannahme.
///
/// Der Schlüssel kommt als Bearer-Text im Authorization-Kopf jeder Anfrage,
/// ohne Signatur. Es gibt keinen verschlüsselten Kanal.
/// </summary>
public sealed class BestellServer : IDisposable
{
    /// <summary>
    /// 512 * 1024 = 524288 bytes; the cap applies to a Content-Length value and to the sum of
    /// decoded chunks alike.
    /// </summary>
    public const int MaxInhalt = 512 * 1024;

    private readonly TcpListener _listener;
    private readonly Func<HttpAnfrage, Task<HttpAntwort>> _verarbeiten;
    private readonly CancellationTokenSource _stop = new();

    public BestellServer(IPAddress adresse, int port, Func<HttpAnfrage, Task<HttpAntwort>> verarbeiten)
    {
        _listener = new TcpListener(adresse, port);
        _verarbeiten = verarbeiten;
    }

    /// <summary>
    /// After Starten this gives the port actually bound, which matters when 0 was passed to the
    /// constructor.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Fängt das Lauschen an; die Verbindungen werden im Hintergrund bedient.</summary>
    public void Starten()
    {
        _listener.Start();
        // The loop is not awaited, so Starten returns immediately.
        _ = Task.Run(Schleife);
    }

    private async Task Schleife()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // An exception during shutdown leaves the loop; any other SocketException skips only
            // that one accept.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            // Each connection runs unawaited, so a slow client does not hold up accepting the
            // next.
            _ = Task.Run(() => Bedienen(client));
        }
    }

    private async Task Bedienen(TcpClient client)
    {
        using (client)
        using (var zeit = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
        {
            // The 30 seconds cover reading and writing together; the linked source also cancels
            // when Dispose cancels _stop.
            zeit.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                var strom = client.GetStream();
                var anfrage = await Lesen(strom, zeit.Token);
                HttpAntwort antwort;
                if (anfrage is null)
                {
                    antwort = Fehler(400, "Ungültige Anfrage.");
                }
                else
                {
                    // Exceptions from the handler become a 500 answer, while exceptions from Lesen
                    // or Schreiben fall to the outer catch and close the connection with no
                    // answer.
                    try { antwort = await _verarbeiten(anfrage); }
                    catch (Exception e)
                    {
                        antwort = Fehler(500, "Kassova konnte die Anfrage nicht verarbeiten: " + e.Message);
                    }
                }
                await Schreiben(strom, antwort, zeit.Token);
            }
            catch (Exception) { /* beschädigter Rahmen oder Zeitüberschreitung: die Verbindung wird geschlossen */ }
        }
    }

    /// <summary>Eine Fehlerantwort mit der Meldung in der Form {erklaerung}.</summary>
    public static HttpAntwort Fehler(int status, string text)
    {
        return new HttpAntwort(status, JsonSerializer.Serialize(new { erklaerung = text }));
    }

    /// <summary>
    /// Liest die einfache HTTP-Anfrage mitsamt Inhalt. Die Länge gibt der Kopf
    /// an (Content-Length oder chunked); ohne Länge ist der Inhalt leer.
    /// </summary>
    internal static async Task<HttpAnfrage?> Lesen(Stream strom, CancellationToken ct)
    {
        // Erst den Kopf lesen (endet mit Leerzeile).
        var buffer = new byte[16 * 1024];
        int n = 0;
        // The whole buffer is rescanned after each read; if 16384 bytes hold no blank line, the
        // request is rejected.
        while (KopfEnde(buffer, n) < 0)
        {
            if (n == buffer.Length) return null;
            int gelesen = await strom.ReadAsync(buffer.AsMemory(n), ct);
            if (gelesen == 0) return null;
            n += gelesen;
        }
        // kopfende is the index of the first CR of CRLFCRLF, so the header text excludes the blank
        // line.
        int kopfende = KopfEnde(buffer, n);
        var zeilen = Encoding.ASCII.GetString(buffer, 0, kopfende).Split("\r\n");
        // "POST /kassova/v1/bestellungen HTTP/1.1" splits into three parts; fewer parts reject the
        // request.
        var anfrage = zeilen[0].Split(' ');
        if (anfrage.Length < 3) return null;

        int inhaltslaenge = 0;
        string? schluessel = null;
        bool chunked = false;
        foreach (var zeile in zeilen.Skip(1))
        {
            int doppelpunkt = zeile.IndexOf(':');
            if (doppelpunkt <= 0) continue;
            string name = zeile[..doppelpunkt].Trim();
            string wert = zeile[(doppelpunkt + 1)..].Trim();
            // An unparsable Content-Length rejects the request; a negative one passes here and is
            // rejected later. If a header repeats, the last one wins.
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && !int.TryParse(wert, out inhaltslaenge))
                return null;
            if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                && wert.Contains("chunked", StringComparison.OrdinalIgnoreCase))
                chunked = true;
            if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                && wert.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                schluessel = wert[7..].Trim();
        }

        // Was nach dem Kopf schon gelesen wurde, gehört an den Anfang des Inhalts.
        using var rest = new MemoryStream();
        // Bytes read past the head start 4 bytes after kopfende; for n = 100 and kopfende = 60,
        // the 36 bytes from index 64 are kept.
        rest.Write(buffer, kopfende + 4, n - kopfende - 4);

        byte[] inhalt;
        // When chunked is set, any Content-Length is ignored.
        if (chunked)
        {
            var leser = new Leser(rest.ToArray(), strom);
            using var gesammelt = new MemoryStream();
            while (true)
            {
                var kopf = await leser.Zeile(ct);
                if (kopf is null) return null;
                // The size line is hex, with extensions after ';' dropped; "1A;x=y" gives 26.
                if (!int.TryParse(kopf.Split(';')[0].Trim(),
                        System.Globalization.NumberStyles.HexNumber, null, out int stueckLaenge) || stueckLaenge < 0)
                    return null;
                if (stueckLaenge == 0) break;
                // The cap is checked before reading, so an oversized chunk is never allocated.
                if (gesammelt.Length + stueckLaenge > MaxInhalt) return null;
                var stueck = await leser.Bytes(stueckLaenge, ct);
                if (stueck is null) return null;
                gesammelt.Write(stueck);
                // This consumes the line ending after the chunk data; its content is not checked.
                if (await leser.Zeile(ct) is null) return null;
            }
            inhalt = gesammelt.ToArray();
        }
        else
        {
            if (inhaltslaenge < 0 || inhaltslaenge > MaxInhalt) return null;
            var leser = new Leser(rest.ToArray(), strom);
            // If the stream ends early, Bytes returns null; the empty array then fails the length
            // check unless the expected length was 0.
            inhalt = await leser.Bytes(inhaltslaenge, ct) ?? Array.Empty<byte>();
            if (inhalt.Length != inhaltslaenge) return null;
        }

        // The query string is dropped, so routing sees only the path.
        var pfad = anfrage[1].Split('?')[0];
        return new HttpAnfrage(anfrage[0].ToUpperInvariant(), pfad, schluessel,
            Encoding.UTF8.GetString(inhalt));
    }

    /// <summary>Liest Zeilen und festgelegte Längen aus dem Eingangsstrom
    /// unter Nutzung eines schon gelesenen Anfangsstücks.</summary>
    private sealed class Leser
    {
        private byte[] _vorrat;
        private readonly Stream _strom;
        private int _pos;

        public Leser(byte[] vorrat, Stream strom) { _vorrat = vorrat; _strom = strom; }

        /// <summary>
        /// Returns 0 to 255, or -1 at end of stream; after the leftover is used up it reads a
        /// single byte at a time, so a line never consumes bytes past its LF.
        /// </summary>
        private async Task<int> Byte(CancellationToken ct)
        {
            if (_pos < _vorrat.Length) return _vorrat[_pos++];
            var einzeln = new byte[1];
            int n = await _strom.ReadAsync(einzeln, ct);
            return n == 0 ? -1 : einzeln[0];
        }

        /// <summary>Eine Zeile bis LF, ohne CR und ohne das LF
        /// selbst; höchstens 1024 Zeichen.</summary>
        public async Task<string?> Zeile(CancellationToken ct)
        {
            var sb = new System.Text.StringBuilder();
            // A line longer than 1024 characters returns null, like end of stream.
            while (sb.Length < 1024)
            {
                int b = await Byte(ct);
                if (b < 0) return null;
                if (b == '\n') return sb.ToString().TrimEnd('\r');
                // Each byte is cast directly to a char, so only single-byte text survives
                // unchanged.
                sb.Append((char)b);
            }
            return null;
        }

        /// <summary>
        /// Takes bytes from the leftover first, then reads until anzahl is reached; the stream
        /// ending early gives null, and anzahl 0 gives an empty array.
        /// </summary>
        public async Task<byte[]?> Bytes(int anzahl, CancellationToken ct)
        {
            var ziel = new byte[anzahl];
            int ausVorrat = Math.Min(anzahl, _vorrat.Length - _pos);
            Array.Copy(_vorrat, _pos, ziel, 0, ausVorrat);
            _pos += ausVorrat;
            int gelesen = ausVorrat;
            while (gelesen < anzahl)
            {
                int k = await _strom.ReadAsync(ziel.AsMemory(gelesen), ct);
                if (k == 0) return null;
                gelesen += k;
            }
            return ziel;
        }
    }

    /// <summary>
    /// Returns the index of the first CRLFCRLF or -1; fewer than 4 bytes always give -1.
    /// </summary>
    private static int KopfEnde(byte[] b, int n)
    {
        for (int i = 0; i + 3 < n; i++)
            if (b[i] == 13 && b[i + 1] == 10 && b[i + 2] == 13 && b[i + 3] == 10) return i;
        return -1;
    }

    private static async Task Schreiben(Stream strom, HttpAntwort a, CancellationToken ct)
    {
        byte[] inhalt = Encoding.UTF8.GetBytes(a.Json);
        // Any status not listed, such as 500, gets the reason "Error".
        string grund = a.Status switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            404 => "Not Found",
            422 => "Unprocessable Entity",
            503 => "Service Unavailable",
            _ => "Error"
        };
        // Content-Length counts UTF-8 bytes, not characters; "ä" counts as 2.
        var kopf = $"HTTP/1.1 {a.Status} {grund}\r\n" +
                   "Content-Type: application/json; charset=utf-8\r\n" +
                   $"Content-Length: {inhalt.Length}\r\n" +
                   "Connection: close\r\n\r\n";
        await strom.WriteAsync(Encoding.ASCII.GetBytes(kopf), ct);
        await strom.WriteAsync(inhalt, ct);
        await strom.FlushAsync(ct);
    }

    public void Dispose()
    {
        // Cancelling first lets the accept loop recognize shutdown before Stop interrupts the
        // pending accept.
        _stop.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
    }
}
