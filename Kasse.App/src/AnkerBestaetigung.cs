namespace Kasse.App;

/// <summary>Hält eine vom Lizenzserver bestätigte Lizenzhandlung im Journal fest.</summary>
internal static class AnkerBestaetigung
{
    /// <summary>Die angenommenen Antworten des Lizenzservers.</summary>
    public static class Antworten
    {
        /// <summary>Schreibt das Ereignis (etwa „LizenzAktiviert“) mit Schlüssel und Gerät ins Journal.</summary>
        public static void Bestaetigt(string ereignis)
        {
            var k = KassenKontext.Aktuell;
            k.Journal.Schreiben(ereignis, new { Schluessel = k.Lizenz.Lizenz()?.Schluessel, k.Lizenz.GeraeteId }, k.Angemeldet?.Anzeige);
        }
    }
}
