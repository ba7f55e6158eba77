/*
 * Checks that GastWaehlen clamps the guest number to the range 0 to 99.
 */
namespace Kasse.Tests;

public class KassenfensterTests
{
    /// <summary>
    /// -1 becomes 0, and lines booked under 0 carry no guest (null); 100 becomes 99.
    /// </summary>
    [Theory]
    [InlineData(-1, 0, null)]
    [InlineData(3, 3, 3)]
    [InlineData(100, 99, 99)]
    public async Task GastWaehlen_haelt_die_Gastnummer_zwischen_0_und_99(int gewuenscht, int gast, int? zeilenGast)
    {
        using var kasse = new Testkasse();
        var bier = kasse.Artikel("1", "Bier", 420);
        var k = kasse.Kasse();
        k.TischOeffnen(5, "Chef", zuordnungPruefen: false, alleTische: true);

        k.GastWaehlen(gewuenscht);
        var zeile = await k.Buchen(bier, 1, null, "Chef");

        Assert.Equal(gast, k.AktuellerGast);
        Assert.Equal(zeilenGast, k.Aktuell!.Positionen.Single(p => p.PosNr == zeile.PosNr).Gast);
    }
}
