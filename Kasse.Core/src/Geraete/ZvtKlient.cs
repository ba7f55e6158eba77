using System.IO;
using System.Net.Sockets;

namespace Kasse.Core.Geraete;

/// <summary>
/// Unterhält die Verbindung zu einem elektronischen Kartenterminal nach ZVT.
/// Der Klient steuert das Terminal nur fern: die Betragseingabe, das Vorlegen, die Kartenzahlung selbst laufen an
/// der Hardware über eine eigene Bedienführung. Die Verbindung ist TCP (häufiger Port 22000), der Klient ist der
/// Verbindungsaufbauende.
/// </summary>
public sealed class ZvtKlient
{
  private readonly Func<CancellationToken, Task<Stream>> _verbinden;
  private readonly byte[] _passwort;

  public TimeSpan Wartezeit { get; init; } = TimeSpan.FromSeconds(180);

  /// <summary>Erstellt die Kasse die Belege selbst, wird das bei der Anmeldung am Terminal so eingestellt.</summary>
  public bool BelegUeberKasse { get; init; } = true;

  /// <param name="host">Adresse des Kartenterminals im Netz.</param>
  /// <param name="port">Dienst-Port, gewöhnlich 22000.</param>
  /// <param name="passwort">Kasse-Terminal-Passwort, sechs Ziffern, der Grundwert ist 000000.</param>
  public ZvtKlient(string host, int port, string passwort)
    : this(async ct =>
    {
      var client = new TcpClient();
      await client.ConnectAsync(host, port, ct);
      return client.GetStream();
    }, passwort)
  {
  }

  /// <param name="verbinden">Verbindungsaufbau zum Terminal.</param>
  /// <param name="passwort">Kasse-Terminal-Passwort, sechs Ziffern, der Grundwert ist 000000.</param>
  public ZvtKlient(Func<CancellationToken, Task<Stream>> verbinden, string passwort)
  {
    _verbinden = verbinden;
    // Empty or blank passwords fall back to the six-digit default; the result is always three BCD
    // bytes, and Bcd throws if the trimmed text has more than six characters or any non-digit.
    _passwort = Bcd(string.IsNullOrWhiteSpace(passwort) ? "000000" : passwort.Trim(), 3);
  }

  /// <summary>Anmeldung am Terminal (06 00).</summary>
  public Task<ZvtErgebnis> Anmelden(CancellationToken ct = default)
  {
    // Bits 0x02 and 0x04 are set only when the till prints receipts itself; 0x08 is always set.
    var optionen = (byte)((BelegUeberKasse ? 0x06 : 0x00) | 0x08);
    var daten = _passwort.Concat(new byte[] { optionen, 0x09, 0x78 }).ToArray();   // Optionen, Währung 978 (EUR)
    return Auftrag(0x06, 0x00, daten, ct);
  }

  /// <summary>Bezahlung (06 01). <paramref name="cent"/> ist der Bon in Cent.</summary>
  public Task<ZvtErgebnis> Bezahlen(long cent, CancellationToken ct = default)
  {
    // Zero or negative amounts are rejected here; Stornieren has no such check, so its amount only
    // has to fit the twelve BCD digits.
    if (cent <= 0) throw new ArgumentException("Der Betrag für das Kartenterminal muss positiv sein.");
    // Example: 1234 cent becomes "000000001234" and then the bytes 00 00 00 00 12 34.
    var daten = new byte[] { 0x04 }                   // Feld Betrag
      .Concat(Bcd(cent.ToString("D12"), 6))           // Betrag, sechs Bytes als PACKED BCD
      .Concat(new byte[] { 0x49, 0x09, 0x78 }).ToArray();   // Feld Währung 49, Währung 978 (EUR)
    return Auftrag(0x06, 0x01, daten, ct);
  }

  /// <summary>Zahlung stornieren (06 30).</summary>
  public Task<ZvtErgebnis> Stornieren(long cent, int belegNr, CancellationToken ct = default)
  {
    var daten = new List<byte>(_passwort);
    daten.Add(0x04);                                  // Feld Betrag
    daten.AddRange(Bcd(cent.ToString("D12"), 6));     // der storniert zu stellende Betrag
    daten.Add(0x87);                                  // Feld Belegnummer
    // Receipt numbers above 9999 or below zero give more than four characters or a minus sign, so
    // Bcd throws.
    daten.AddRange(Bcd(belegNr.ToString("D4"), 2));   // vier BCD-Ziffern, gefüllt mit Nullen
    return Auftrag(0x06, 0x30, daten.ToArray(), ct);
  }

  /// <summary>Tagesabschluss am Terminal (06 50).</summary>
  public Task<ZvtErgebnis> Tagesabschluss(CancellationToken ct = default) => Auftrag(0x06, 0x50, _passwort, ct);

  /// <summary>Wiederholung des letzten Belegs (06 20).</summary>
  public Task<ZvtErgebnis> Belegwiederholung(CancellationToken ct = default) => Auftrag(0x06, 0x20, _passwort, ct);

  /// <summary>Ein kompletter Auftrag: senden, die Quittung des Terminals prüfen, dann dessen Meldungen lesen und
  /// bestätigen, bis der Vorgang erledigt ist.</summary>
  private async Task<ZvtErgebnis> Auftrag(byte klasse, byte befehl, byte[] daten, CancellationToken ct)
  {
    // One deadline covers the whole job, from connect through the final acknowledgement; the
    // default 180 s leaves time for card presentation and PIN entry at the terminal.
    using var zeitgrenze = CancellationTokenSource.CreateLinkedTokenSource(ct);
    zeitgrenze.CancelAfter(Wartezeit);
    Stream verbindung = null!;
    try
    {
      verbindung = await _verbinden(zeitgrenze.Token);
      await Senden(verbindung, klasse, befehl, daten, zeitgrenze.Token);

      var beleg = new List<string>();
      var status = new List<string>();
      byte bezahlstatus = 0;

      var quittung = await Lesen(verbindung, zeitgrenze.Token);
      // The first reply only acknowledges the command; only 80 00 starts the message loop, 84 xx
      // ends the job with xx as the result code.
      if (quittung.klasse == 0x84)                               // Terminal weist den Auftrag zurück
        return Fertig(false, quittung.befehl, beleg, status);
      if (quittung.klasse != 0x80)
        throw new InvalidOperationException($"Unerwartete Antwort des Terminals ({quittung.klasse:X2} {quittung.befehl:X2}).");

      while (true)
      {
        var antwort = await Lesen(verbindung, zeitgrenze.Token);

        switch ((antwort.klasse, antwort.befehl))
        {
          case (0x04, 0xFF):   // Zwischenstatus
            if (antwort.daten.Length > 0) status.Add(Zwischenstatus(antwort.daten[0]));
            break;
          case (0x04, 0x0F):   // Statusinformation; Tag 27 trägt den Ergebniscode
            // Only a status block that starts with tag 27 sets the result code; if none arrives,
            // 06 0F is reported as success with code 0.
            if (antwort.daten.Length >= 2 && antwort.daten[0] == 0x27) bezahlstatus = antwort.daten[1];
            break;
          case (0x06, 0xD1):   // Textzeile für die Bedienstelle
            if (antwort.daten.Length >= 1) beleg.Add(Text(antwort.daten.AsSpan(1)));
            break;
          case (0x06, 0xD3):   // Textblock (TLV)
            beleg.AddRange(TextblockZeilen(antwort.daten));
            break;
          case (0x06, 0x0F):   // Ende des Auftrags am Terminal
            // The completion message is acknowledged before returning so the terminal does not
            // wait for the acknowledgement and repeat it.
            await Senden(verbindung, 0x80, 0x00, Array.Empty<byte>(), zeitgrenze.Token);
            return Fertig(bezahlstatus == 0, bezahlstatus, beleg, status);
          case (0x06, 0x1E):   // Abbruch (Taste am Terminal oder Vorgang verworfen)
            await Senden(verbindung, 0x80, 0x00, Array.Empty<byte>(), zeitgrenze.Token);
            // An abort without a data byte is reported as code 0xFF.
            return Fertig(false, antwort.daten.Length != 0 ? antwort.daten[0] : (byte)0xFF, beleg, status);
          case (0x84, _):      // Fehlermeldung des Terminals
            // Terminal error messages are not acknowledged; the job ends at once.
            return Fertig(false, antwort.befehl, beleg, status);
        }

        // Every message that does not end the job, including unknown ones, is acknowledged with 80
        // 00 so the terminal goes on sending.
        await Senden(verbindung, 0x80, 0x00, Array.Empty<byte>(), zeitgrenze.Token);   // Meldung bestätigen
      }
    }
    finally
    {
      // The stream is disposed whatever the outcome, so each job opens its own connection.
      if (verbindung != null) await verbindung.DisposeAsync();
    }
  }

  private static ZvtErgebnis Fertig(bool ok, byte code, List<string> beleg, List<string> status)
    => new(ok, code, ok ? "Zahlung erfolgreich." : Fehlertext(code), beleg, status);

  internal static async Task Senden(Stream s, byte klasse, byte befehl, byte[] daten, CancellationToken ct)
  {
    // Lengths below 255 fit the single length byte; from 255 on, the marker FF is followed by the
    // length low byte first. Example: 300 bytes gives FF 2C 01.
    var kopf = daten.Length < 255
      ? new[] { klasse, befehl, (byte)daten.Length }
      : new[] { klasse, befehl, (byte)0xFF, (byte)(daten.Length & 0xFF), (byte)(daten.Length >> 8) };
    await s.WriteAsync(kopf.Concat(daten).ToArray(), ct);
    await s.FlushAsync(ct);
  }

  internal static async Task<(byte klasse, byte befehl, byte[] daten)> Lesen(Stream s, CancellationToken ct)
  {
    var kopf = await Genau(s, 3, ct);
    int laenge = kopf[2];
    // FF in the length byte means two more bytes follow with the real length, low byte first,
    // mirroring Senden.
    if (laenge == 0xFF)
    {
      var langLaenge = await Genau(s, 2, ct);
      laenge = langLaenge[0] | (langLaenge[1] << 8);
    }
    // Zero-length messages skip the read, since Genau with zero bytes would return at once anyway.
    var daten = laenge == 0 ? Array.Empty<byte>() : await Genau(s, laenge, ct);
    return (kopf[0], kopf[1], daten);
  }

  private static async Task<byte[]> Genau(Stream s, int n, CancellationToken ct)
  {
    var puffer = new byte[n];
    var gelesen = 0;
    while (gelesen < n)
    {
      var zahl = await s.ReadAsync(puffer.AsMemory(gelesen), ct);
      // ReadAsync returning 0 means the peer closed the stream; without this check the loop would
      // spin forever.
      if (zahl == 0) throw new IOException("Das Kartenterminal hat die Verbindung getrennt.");
      gelesen += zahl;
    }
    return puffer;
  }

  /// <summary>Ziffernfolge als PACKED BCD, <paramref name="bytes"/> Bytes lang, links mit Nullen aufgefüllt.</summary>
  public static byte[] Bcd(string ziffern, int bytes)
  {
    // PadLeft never shortens, so input longer than bytes * 2 fails the length check instead of
    // being cut.
    ziffern = ziffern.PadLeft(bytes * 2, '0');
    if (ziffern.Length != bytes * 2 || !ziffern.All(char.IsAsciiDigit)) throw new ArgumentException("Nur Ziffern erlaubt: " + ziffern);
    var erg = new byte[bytes];
    for (var i = 0; i < bytes; i++)
      erg[i] = (byte)(((ziffern[2 * i] - '0') << 4) | (ziffern[2 * i + 1] - '0'));
    return erg;
  }

  /// <summary>
  /// Terminal text is single-byte; trailing NUL and blank padding is removed.
  /// </summary>
  private static string Text(ReadOnlySpan<byte> b) => System.Text.Encoding.Latin1.GetString(b).TrimEnd('\0', ' ');

  /// <summary>Textzeilen eines Textblocks (06 D3) in BER-TLV. Zusammengesetzte Objekte werden durchlaufen,
  /// Textzeilen bringt Tag 07.</summary>
  internal static List<string> TextblockZeilen(byte[] daten)
  {
    var zeilen = new List<string>();
    if (daten.Length == 0) return zeilen;
    var i = 0;
    // An outer tag 06 wraps the whole block; its length is read only to step past it, and parsing
    // runs to the end of the array.
    if (daten[0] == 0x06)
    {
      i = 1;                              // führendes Tag 06
      Laenge(daten, ref i);               // samt Länge überspringen
    }
    Tlv(daten, i, daten.Length, zeilen);
    return zeilen;
  }

  private static void Tlv(byte[] d, int i, int ende, List<string> zeilen)
  {
    while (i < ende)
    {
      var tag = d[i++];
      // Bit 0x20 of the first tag byte marks a constructed object, whose contents are walked
      // recursively.
      var zusammengesetzt = (tag & 0x20) != 0;
      if ((tag & 0x1F) == 0x1F)           // erweitertes Tag: Folgebytes überspringen
      {
        while (i < ende && (d[i] & 0x80) != 0) i++;
        i++;
      }
      // Stops when a tag has no room left for a length, so a truncated block yields the lines read
      // so far.
      if (i >= ende) break;
      var l = Laenge(d, ref i);
      // A length reaching past the enclosing object is clipped to its end.
      var enden = Math.Min(ende, i + l);
      if (zusammengesetzt)
        Tlv(d, i, enden, zeilen);
      else if (tag == 0x07)
        zeilen.Add(Text(d.AsSpan(i, enden - i)));
      i = enden;
    }
  }

  private static int Laenge(byte[] d, ref int i)
  {
    var l = d[i++];
    // Short form below 0x80; otherwise the low seven bits give the count of big-endian length
    // bytes. Example: 81 C8 is 200, 82 01 2C is 300.
    if (l < 0x80) return l;
    var anzahl = l & 0x7F;
    var erg = 0;
    // Stops at the array end, so a truncated length field returns the bytes read so far.
    for (var k = 0; k < anzahl && i < d.Length; k++)
      erg = (erg << 8) | d[i++];
    return erg;
  }

  /// <summary>Meldetext zum Zwischenstatus (04 FF).</summary>
  public static string Zwischenstatus(byte code) => code switch
  {
    0x00 => "Bitte Betrag bestätigen",
    0x01 => "Bitte Karte prüfen",
    0x02 => "Zahlung nicht möglich",
    0x03 => "Bitte warten …",
    0x04 => "Bitte Karte entnehmen",
    0x0A => "Karte stecken",
    0x0B => "Bitte Karte entnehmen",
    0x0C => "Karte nicht lesbar",
    0x0E => "Bitte warten …",
    0x0F => "Vorgang wird bearbeitet",
    0x13 => "Bitte Karte stecken",
    0x15 => "PIN falsch",
    0x17 => "Bitte warten …",
    0x18 => "PIN-Versuche überschritten",
    0x1D => "Bitte PIN eingeben",
    0x22 => "Bitte Karte auflegen, stecken oder durchziehen",
    _ => $"Terminal meldet {code:X2}",
  };

  /// <summary>Meldetext zum Ergebniscode eines Auftrags.</summary>
  public static string Fehlertext(byte code) => code switch
  {
    0x00 => "Erfolgreich.",
    0x05 => "Zahlung abgelehnt.",
    0x62 => "Karte nicht lesbar.",
    0x64 => "Kartendaten falsch.",
    0x65 => "Karte gesperrt oder unbekannt.",
    0x66 => "Kartenart nicht zugelassen.",
    0x6A => "Karte nicht zugelassen.",
    0x6C => "Vorgang abgebrochen (Karte entnommen).",
    0x6F => "Falsche Währung.",
    0x78 => "Karte abgelaufen.",
    0x7A => "Karte nicht zugelassen.",
    0x83 => "Funktion nicht möglich.",
    0x9A => "Protokollfehler.",
    0x9C => "Bitte wiederholen.",
    0xA0 => "Empfänger nicht verfügbar.",
    0xB4 => "Bereits storniert.",
    0xB5 => "Abschluss nötig.",
    0xC2 => "Diagnose nötig.",
    0xC3 => "Maximaler Betrag überschritten.",
    0xDC => "Keine Verbindung zum Netzbetreiber.",
    0xE0 => "Vorgang abgebrochen.",
    0xFF => "Systemfehler am Terminal.",
    0x1E => "Abgebrochen.",
    _ => $"Terminal meldet Fehler {code:X2}.",
  };
}

/// <summary>Ergebnis eines an das Kartenterminal durchgereichten Auftrags.</summary>
public sealed record ZvtErgebnis(bool Erfolg, byte Ergebniscode, string Meldung,
  IReadOnlyList<string> Belegzeilen, IReadOnlyList<string> Statusmeldungen);
