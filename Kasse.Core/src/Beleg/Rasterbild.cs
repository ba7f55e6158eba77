using System.Text.Json.Serialization;

namespace Kasse.Core.Beleg;

/// <summary>Schwarzweißbild für den Bondrucker: 1 Bit je Pixel, höchstes Bit zuerst, 1 = schwarz;
/// die Bytes liegen als Base64 in <see cref="Daten"/>.</summary>
public sealed record Rasterbild(int Breite, int Hoehe, string Daten)
{
    [JsonIgnore]
    public int BytesJeZeile => (Breite + 7) / 8;

    public byte[] Bytes() => Convert.FromBase64String(Daten);

    /// <summary>Aus Graustufen (0 = schwarz, 255 = weiß): Schwelle 128 oder mit Fehlerstreuung.</summary>
    public static Rasterbild AusGrau(byte[] grau, int breite, int hoehe, bool streuen)
    {
        var jeZeile = (breite + 7) / 8;
        var bits = new byte[jeZeile * hoehe];
        var wert = grau.Select(g => (double)g).ToArray();
        for (var y = 0; y < hoehe; y++)
            for (var x = 0; x < breite; x++)
            {
                var i = y * breite + x;
                var schwarz = wert[i] < 128;
                if (schwarz) bits[y * jeZeile + x / 8] |= (byte)(0x80 >> x % 8);
                if (!streuen) continue;
                // Floyd-Steinberg: der Rundungsfehler geht an die noch nicht bearbeiteten Nachbarn.
                var fehler = wert[i] - (schwarz ? 0 : 255);
                if (x + 1 < breite) wert[i + 1] += fehler * 7 / 16;
                if (y + 1 >= hoehe) continue;
                if (x > 0) wert[i + breite - 1] += fehler * 3 / 16;
                wert[i + breite] += fehler * 5 / 16;
                if (x + 1 < breite) wert[i + breite + 1] += fehler / 16;
            }
        return new Rasterbild(breite, hoehe, Convert.ToBase64String(bits));
    }
}
