/*
 * These tests drive ZvtKlient against Terminalstrom, a fake stream that plays a fixed byte
 * sequence as terminal replies and records every byte the client writes. Each test builds the
 * replies from hex text and Meldung frames, runs one client request, and then checks the parsed
 * result together with the exact bytes sent: the request followed by one acknowledgement for each
 * message the client confirms. Further cases cover terminal refusals, broken or truncated replies,
 * a silent terminal that must run into Wartezeit, and input checks that must fail before any
 * connection is opened.
 */
using Kasse.Core.Geraete;

namespace Kasse.Tests;

public class ZvtKlientTests
{
  private const string Ack = "800000";

  /// <summary>
  /// Spaces are removed so that test data can be written in readable groups.
  /// </summary>
  private static byte[] Hex(string s) => Convert.FromHexString(s.Replace(" ", ""));

  /// <summary>
  /// The length byte holds the data length if it is below 255. Otherwise 0xFF is followed by two
  /// length bytes, low byte first. For example, 300 '=' plus the leading 0x00 make 301 bytes,
  /// encoded as FF 2D 01.
  /// </summary>
  private static byte[] Meldung(byte klasse, byte befehl, byte[] daten) =>
    [klasse, befehl, .. daten.Length < 255 ? new[] { (byte)daten.Length } : [0xFF, (byte)daten.Length, (byte)(daten.Length >> 8)], .. daten];

  /// <summary>
  /// Wartezeit defaults to five seconds so that a reply stream that stops early fails the test
  /// instead of blocking it. The connection factory ignores its argument and always hands back the
  /// same recorded stream.
  /// </summary>
  private static (ZvtKlient, Terminalstrom) Klient(byte[] antworten, string passwort = "000000", bool beleg = true, bool haengen = false)
  {
    var strom = new Terminalstrom(antworten, haengen);
    return (new ZvtKlient(_ => Task.FromResult<Stream>(strom), passwort) { BelegUeberKasse = beleg, Wartezeit = TimeSpan.FromSeconds(5) }, strom);
  }

  [Fact]
  public async Task Zahlung_mit_Erfolg_liefert_Belegzeilen_und_bestaetigt_jede_Meldung()
  {
    var lang = new string('=', 300);
    var block = Hex("06 14 25 12 07 07") .Concat("Zeile A"u8.ToArray()).Concat(Hex("07 07")).Concat("Zeile B"u8.ToArray()).ToArray();
    var (k, strom) = Klient([.. Hex(Ack + "04FF010A 040F09 27 00 04 000000001234"),
      .. Meldung(0x06, 0xD1, [0x00, .. System.Text.Encoding.Latin1.GetBytes("Betrag 12,34 EUR - Grüße  \0")]),
      .. Meldung(0x06, 0xD1, [0x00, .. System.Text.Encoding.Latin1.GetBytes(lang)]),
      .. Meldung(0x06, 0xD3, block), .. Hex("060F00")]);

    var r = await k.Bezahlen(1234);

    Assert.True(r.Erfolg);
    Assert.Equal(0, r.Ergebniscode);
    Assert.Equal("Zahlung erfolgreich.", r.Meldung);
    // The first line checks that Latin-1 text is decoded, including "ü", and that trailing spaces
    // and the NUL byte are cut off. The 300-character line checks the three-byte length form.
    Assert.Equal(["Betrag 12,34 EUR - Grüße", lang, "Zeile A", "Zeile B"], r.Belegzeilen);
    Assert.Equal(["Karte stecken"], r.Statusmeldungen);
    // The 13 request bytes are followed by six acknowledgements, one for each terminal message
    // after the first Ack.
    Assert.Equal(Hex("06010A 04 000000001234 49 0978" + string.Concat(Enumerable.Repeat(Ack, 6))), strom.Gesendet.ToArray());
  }

  [Theory]
  [InlineData(Ack + "061E016C", 0x6C, 1)]          // Abbruch mit Code
  [InlineData(Ack + "061E00", 0xFF, 1)]            // Abbruch ohne Code
  [InlineData("849A00", 0x9A, 0)]                  // Auftrag gleich zurückgewiesen
  [InlineData(Ack + "04FF010A 846600", 0x66, 1)]   // Fehlermeldung mitten im Ablauf, nicht bestätigt
  [InlineData(Ack + "040F022705 060F00", 0x05, 2)] // Statusinformation meldet Ablehnung
  public async Task Misserfolg_liefert_den_Code_des_Terminals(string antworten, byte code, int bestaetigt)
  {
    var (k, strom) = Klient(Hex(antworten));

    var r = await k.Bezahlen(500);

    Assert.False(r.Erfolg);
    Assert.Equal(code, r.Ergebniscode);
    Assert.Equal(ZvtKlient.Fehlertext(code), r.Meldung);
    // The first 13 sent bytes are the payment request for 500, so only the acknowledgements remain
    // to be counted. When the terminal refuses at once, nothing is confirmed.
    Assert.Equal(Hex(string.Concat(Enumerable.Repeat(Ack, bestaetigt))), strom.Gesendet.ToArray()[13..]);
  }

  [Theory]
  [InlineData("060F00", typeof(InvalidOperationException))]   // erste Antwort ist keine Quittung
  [InlineData(Ack + "04FF", typeof(IOException))]             // Verbindung mitten in der Meldung getrennt
  [InlineData("", typeof(IOException))]
  public async Task Kaputte_Antwort_wirft(string antworten, Type fehler)
  {
    var (k, _) = Klient(Hex(antworten));
    // A first reply that is not an Ack must raise InvalidOperationException. A stream that ends
    // mid-frame or sends nothing must raise IOException.
    await Assert.ThrowsAsync(fehler, () => k.Tagesabschluss());
  }

  [Fact]
  public async Task Schweigendes_Terminal_endet_nach_der_Wartezeit()
  {
    var strom = new Terminalstrom(Hex(Ack), haengen: true);
    var k = new ZvtKlient(_ => Task.FromResult<Stream>(strom), "") { Wartezeit = TimeSpan.FromMilliseconds(100) };
    // After the Ack the stream waits until cancelled, so the 100 ms Wartezeit must end the call.
    // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => k.Bezahlen(100));
  }

  [Fact]
  public async Task Ungueltige_Eingaben_werden_vor_dem_Verbinden_abgewiesen()
  {
    var verbunden = 0;
    // The counter proves that no input check reaches the connection factory.
    var k = new ZvtKlient(_ => { verbunden++; return Task.FromResult<Stream>(new MemoryStream()); }, " ");
    await Assert.ThrowsAsync<ArgumentException>(() => k.Bezahlen(0));
    await Assert.ThrowsAsync<ArgumentException>(() => k.Bezahlen(1_000_000_000_000));
    await Assert.ThrowsAsync<ArgumentException>(() => k.Stornieren(100, 10000));
    Assert.Throws<ArgumentException>(() => new ZvtKlient(_ => Task.FromResult<Stream>(new MemoryStream()), "12a456"));
    Assert.Throws<ArgumentException>(() => new ZvtKlient(_ => Task.FromResult<Stream>(new MemoryStream()), "1234567"));
    Assert.Equal(0, verbunden);
  }

  [Theory]
  [InlineData("Anmelden", true, "123456", "060006 123456 0E 0978")]
  [InlineData("Anmelden", false, "", "060006 000000 08 0978")]
  [InlineData("Tagesabschluss", true, "123456", "065003 123456")]
  [InlineData("Belegwiederholung", true, " 4711 ", "062003 004711")]
  [InlineData("Stornieren", true, "123456", "06300D 123456 04 000000001234 87 0042")]
  public async Task Auftrag_sendet_Passwort_und_Daten(string auftrag, bool beleg, string passwort, string erwartet)
  {
    // The " 4711 " row shows the password trimmed and padded with leading zeros to six digits, and
    // an empty password sent as 000000. In Anmelden the BelegUeberKasse flag changes one byte of
    // the request.
    var (k, strom) = Klient(Hex(Ack + "060F00"), passwort, beleg);

    var r = await (auftrag switch
    {
      "Anmelden" => k.Anmelden(),
      "Tagesabschluss" => k.Tagesabschluss(),
      "Belegwiederholung" => k.Belegwiederholung(),
      _ => k.Stornieren(1234, 42),
    });

    Assert.True(r.Erfolg);
    Assert.Equal(Hex(erwartet + Ack), strom.Gesendet.ToArray());
  }

  /// <summary>Spielt die Antworten des Terminals ab und hält fest, was die Kasse sendet.</summary>
  private sealed class Terminalstrom(byte[] antworten, bool haengen) : Stream
  {
    /// <summary>
    /// Counts the reply bytes already handed out.
    /// </summary>
    private int _pos;
    public MemoryStream Gesendet { get; } = new();

    public override async ValueTask<int> ReadAsync(Memory<byte> ziel, CancellationToken ct = default)
    {
      // At the end of the replies a hanging stream waits until the token is cancelled. Otherwise
      // the read returns 0, which signals end of stream.
      if (_pos == antworten.Length && haengen) await Task.Delay(Timeout.Infinite, ct);
      var n = Math.Min(ziel.Length, antworten.Length - _pos);
      antworten.AsMemory(_pos, n).CopyTo(ziel);
      _pos += n;
      return n;
    }

    public override void Write(byte[] puffer, int start, int anzahl) => Gesendet.Write(puffer, start, anzahl);
    /// <summary>
    /// Only the asynchronous Memory read is supported, so the client must read through ReadAsync.
    /// </summary>
    public override int Read(byte[] puffer, int start, int anzahl) => throw new NotSupportedException();
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
  }
}
