// Stellvertreter für das Kartenterminal (ZVT über TCP), mit dem ZvtKlient (Kasse.Core/src/Geraete/ZvtKlient.cs) spricht.
// Hört auf 127.0.0.1:<port> und beantwortet Anmeldung (06 00), Zahlung (06 01), Storno (06 30), Belegwiederholung (06 20)
// und Tagesabschluss (06 50) so, wie ZvtKlient die Antworten liest; führt Belegnummern, Tagessumme und letzten Beleg.
// Aufruf: ZvtTerminal <port> [--ablehnen] [--passwort=NNNNNN]   (--ablehnen: jede Zahlung wird abgelehnt, Code 05)
using System.Net;
using System.Net.Sockets;
using System.Text;

var passwort = args.FirstOrDefault(a => a.StartsWith("--passwort="))?["--passwort=".Length..] ?? "000000";
if (args.Length < 1 || !int.TryParse(args[0], out var port) || passwort.Length != 6 || !passwort.All(char.IsAsciiDigit))
{
  Console.Error.WriteLine("Aufruf: ZvtTerminal <port> [--ablehnen] [--passwort=NNNNNN]");
  return 1;
}
var terminal = new Terminal(args.Contains("--ablehnen"), Convert.FromHexString(passwort));
var hoerer = new TcpListener(IPAddress.Loopback, port);
hoerer.Start();
Console.WriteLine($"ZVT-Terminal auf 127.0.0.1:{port}" + (args.Contains("--ablehnen") ? " (lehnt Zahlungen ab)" : ""));
while (true)
{
  using var client = await hoerer.AcceptTcpClientAsync();   // ein Terminal bedient eine Kasse nach der anderen
  try { await terminal.Bedienen(client.GetStream()); }
  catch (IOException ex) { Console.WriteLine("Verbindung abgebrochen: " + ex.Message); }
}

/// <summary>Zustand und Antworten des nachgebildeten Terminals.</summary>
sealed class Terminal(bool ablehnen, byte[] passwort)
{
  private bool _belegUeberKasse = true;
  private int _belegNr;
  private readonly Dictionary<long, long> _zahlungen = new();   // Zahlungen seit dem letzten Tagesabschluss
  private List<string> _letzterBeleg = [];

  public async Task Bedienen(Stream s)
  {
    var (klasse, befehl, d) = await Lesen(s);
    Console.WriteLine($"<- {klasse:X2} {befehl:X2} {Convert.ToHexString(d)}");
    long betrag = 0, storno = 0;
    var gueltig = klasse == 0x06 && befehl switch
    {
      0x00 => d.Length >= 4,
      0x01 => d.Length >= 7 && d[0] == 0x04 && Bcd(d.AsSpan(1, 6), out betrag),
      0x30 => d.Length >= 13 && d[3] == 0x04 && Bcd(d.AsSpan(4, 6), out betrag) && d[10] == 0x87 && Bcd(d.AsSpan(11, 2), out storno),
      0x20 or 0x50 => d.Length >= 3,
      _ => false,
    };
    if (!gueltig) { await Senden(s, 0x84, 0x9A, []); return; }                       // Protokollfehler
    if (befehl != 0x01 && !d.AsSpan(0, 3).SequenceEqual(passwort)) { await Senden(s, 0x84, 0x83, []); return; }
    await Senden(s, 0x80, 0x00, []);
    switch (befehl)
    {
      case 0x00:
        _belegUeberKasse = (d[3] & 0x02) != 0;
        await Melden(s, 0x06, 0x0F, []);
        break;
      case 0x01:
        await Melden(s, 0x04, 0xFF, [0x0A]);                                           // Karte stecken
        await Melden(s, 0x04, 0xFF, [0x0F]);                                           // wird bearbeitet
        var nr = ++_belegNr;
        byte code = ablehnen ? (byte)0x05 : (byte)0x00;
        if (!ablehnen) _zahlungen[nr] = betrag;
        await Abschliessen(s, code, betrag, ["KARTENZAHLUNG", $"Beleg-Nr. {nr:D4}", $"Betrag: {Euro(betrag)} EUR",
          ablehnen ? "Zahlung abgelehnt" : "Zahlung erfolgt"], nr);
        break;
      case 0x30:
        var bekannt = _zahlungen.TryGetValue(storno, out var bezahlt) && bezahlt == betrag;
        if (bekannt) _zahlungen.Remove(storno);
        await Abschliessen(s, bekannt ? (byte)0x00 : (byte)0x83, betrag,
          ["STORNO", $"Beleg-Nr. {storno:D4}", $"Betrag: {Euro(betrag)} EUR", bekannt ? "Storno erfolgt" : "Storno nicht möglich"], storno);
        break;
      case 0x20:
        if (_letzterBeleg.Count == 0) { await Melden(s, 0x06, 0x1E, [0x83]); break; }
        await Zeilen(s, ["KOPIE", .. _letzterBeleg]);
        await Melden(s, 0x06, 0x0F, []);
        break;
      case 0x50:
        var summe = _zahlungen.Values.Sum();
        await Abschliessen(s, 0x00, summe, ["TAGESABSCHLUSS", $"Anzahl: {_zahlungen.Count}", $"Summe: {Euro(summe)} EUR"], null);
        _zahlungen.Clear();
        break;
    }
  }

  /// <summary>Statusinformation mit Ergebnis und Betrag, Belegzeilen, dann Ende (06 0F) oder Abbruch (06 1E).</summary>
  private async Task Abschliessen(Stream s, byte code, long betrag, List<string> beleg, long? nr)
  {
    var status = new List<byte> { 0x27, code, 0x04 };
    status.AddRange(Convert.FromHexString(betrag.ToString("D12")));
    if (nr is long n) { status.Add(0x87); status.AddRange(Convert.FromHexString(n.ToString("D4"))); }
    await Melden(s, 0x04, 0x0F, status.ToArray());
    _letzterBeleg = beleg;
    await Zeilen(s, beleg);
    if (code == 0) await Melden(s, 0x06, 0x0F, []);
    else await Melden(s, 0x06, 0x1E, [code]);
  }

  private async Task Zeilen(Stream s, List<string> zeilen)
  {
    if (!_belegUeberKasse) return;                                                    // dann druckt das Terminal selbst
    foreach (var z in zeilen) await Melden(s, 0x06, 0xD1, [0x00, .. Encoding.Latin1.GetBytes(z)]);
  }

  /// <summary>Meldung senden und auf die Bestätigung 80 00 der Kasse warten.</summary>
  private static async Task Melden(Stream s, byte klasse, byte befehl, byte[] daten)
  {
    await Senden(s, klasse, befehl, daten);
    var (k, b, _) = await Lesen(s);
    if ((k, b) != (0x80, 0x00)) throw new IOException($"Keine Bestätigung der Kasse ({k:X2} {b:X2}).");
  }

  private static async Task Senden(Stream s, byte klasse, byte befehl, byte[] daten)
  {
    Console.WriteLine($"-> {klasse:X2} {befehl:X2} {Convert.ToHexString(daten)}");
    byte[] kopf = daten.Length < 255 ? [klasse, befehl, (byte)daten.Length]
      : [klasse, befehl, 0xFF, (byte)(daten.Length & 0xFF), (byte)(daten.Length >> 8)];
    await s.WriteAsync(kopf.Concat(daten).ToArray());
  }

  private static async Task<(byte, byte, byte[])> Lesen(Stream s)
  {
    var kopf = new byte[3];
    await s.ReadExactlyAsync(kopf);
    int laenge = kopf[2];
    if (laenge == 0xFF) { var l = new byte[2]; await s.ReadExactlyAsync(l); laenge = l[0] | (l[1] << 8); }
    var daten = new byte[laenge];
    await s.ReadExactlyAsync(daten);
    return (kopf[0], kopf[1], daten);
  }

  private static bool Bcd(ReadOnlySpan<byte> b, out long wert) => long.TryParse(Convert.ToHexString(b), out wert);

  private static string Euro(long cent) => $"{cent / 100},{cent % 100:D2}";
}
