namespace Kasse.Core.Beleg;

/// <summary>EAN-13: Prüfziffer und das Strichmuster aus 95 Modulen.</summary>
public static class Ean13
{
    /// <summary>Zeichensatz A (links, ungerade Parität) je Ziffer; C ist sein Komplement, B dessen Spiegelung.</summary>
    private static readonly string[] A =
        ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];

    /// <summary>Welche der sechs linken Ziffern Zeichensatz B nehmen, nach der ersten Ziffer.</summary>
    private static readonly string[] Paritaet =
        ["AAAAAA", "AABABB", "AABBAB", "AABBBA", "ABAABB", "ABBAAB", "ABBBAA", "ABABAB", "ABABBA", "ABBABA"];

    /// <summary>13 Ziffern mit stimmender Prüfziffer (Gewichte 1,3,1,3… über die ersten zwölf).</summary>
    public static bool Gueltig(string ean)
    {
        if (ean.Length != 13 || !ean.All(char.IsAsciiDigit)) return false;
        var summe = 0;
        for (var i = 0; i < 12; i++)
            summe += (ean[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - summe % 10) % 10 == ean[12] - '0';
    }

    /// <summary>Die 95 Module als '0'/'1': Randzeichen, sechs Ziffern A/B, Mitte, sechs Ziffern C, Randzeichen.</summary>
    public static string Muster(string ean)
    {
        if (!Gueltig(ean)) throw new ArgumentException($"„{ean}“ ist keine gültige EAN-13.");
        var c = A.Select(a => new string([.. a.Select(z => z == '0' ? '1' : '0')])).ToArray();
        var b = c.Select(z => new string([.. z.Reverse()])).ToArray();
        var links = string.Concat(Enumerable.Range(1, 6).Select(i =>
            (Paritaet[ean[0] - '0'][i - 1] == 'A' ? A : b)[ean[i] - '0']));
        var rechts = string.Concat(ean[7..].Select(z => c[z - '0']));
        return "101" + links + "01010" + rechts + "101";
    }
}
