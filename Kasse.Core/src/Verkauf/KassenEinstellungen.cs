using Kasse.Core.Stammdaten;

namespace Kasse.Core.Verkauf;

/// <summary>
/// Die »Stellschrauben des Hauses«, die der Betreiber im laufenden
/// Betrieb umstellen kann: Tastenbelegung, Bonuspunkte-Umrechnung,
/// Waagen-Präfixe, PIN-Sperre, Startmodus, Kundendisplay.
/// </summary>
public sealed record KassenEinstellungen
{
    /// <summary>
    /// Wie die Kasse einen Betrag ohne Komma liest: als ganze Cent statt
    /// als Euro.
    /// </summary>
    public bool BetragInCent { get; init; }

    /// <summary>
    /// Nach wie vielen Fehleingaben die PIN gesperrt wird, und für wie
    /// viele Minuten. 0 Fehlversuche schaltet die Sperre aus.
    /// </summary>
    public int PinSperreNachFehlversuchen { get; init; } = 5;
    /// <summary>
    /// Checked by Pruefen to lie between 1 and 60.
    /// </summary>
    public int PinSperreMinuten { get; init; } = 2;

    /// <summary>
    /// Schnellbeträge in Cent für die Bezahlung.
    /// </summary>
    public IReadOnlyList<long> SchnellBetraege { get; init; } = [500, 1000, 2000, 5000, 10000];

    /// <summary>
    /// GS1-Präfixe der preisgeführten Waagen-Etiketten: das fünfstellige
    /// Feld trägt den Preis in Cent. Getrennt durch Leerzeichen.
    /// </summary>
    public string WaagePreisPraefixe { get; init; } = "21 22 23 24";

    /// <summary>
    /// GS1-Präfixe der gewichtsgeführten Etiketten: das fünfstellige Feld
    /// trägt das Gewicht in Gramm.
    /// </summary>
    public string WaageGewichtPraefixe { get; init; } = "25 26 27 28 29";

    /// <summary>
    /// Funktion je Funktionstaste; Werkgrundstellung mit den vorhandenen
    /// Kassenfunktionen belegt: BONPARKEN (F6), PARKBONZURUECK (F7).
    /// </summary>
    public IReadOnlyDictionary<string, string> FTasten { get; init; } = new Dictionary<string, string>
    {
        ["F2"] = "SUCHE",
        ["F3"] = "MENGE+1",
        ["F4"] = "STORNO",
        ["F5"] = "RABATT_POS",
        ["F6"] = "BONPARKEN",
        ["F7"] = "PARKBONZURUECK",
        ["F8"] = "SONDERARTIKEL",
        ["F9"] = "BONKOPIE",
        ["F11"] = "KARTE",
    };

    /// <summary>
    /// Bonus-Regel: wie viele Punkte es je Euro gibt, und wie viele Cent
    /// ein Punkt bei der Einlösung wert ist.
    /// </summary>
    public int BonusPunkteJeEuro { get; init; }
    /// <summary>
    /// Checked by Pruefen to lie between 1 and 100.
    /// </summary>
    public int BonusCentJePunkt { get; init; } = 1;

    /// <summary>
    /// Startet die Kasse direkt in die eigene Bedienung.
    /// </summary>
    public bool DirektInKasse { get; init; }

    /// <summary>
    /// Was die Kasse nach dem Start tut.
    /// </summary>
    public Startmodus Start { get; init; }

    /// <summary>
    /// Der tatsächlich wirksame Startmodus: mit <see cref="DirektInKasse"/>
    /// wird aus dem Grundmodus die Kasse.
    /// </summary>
    public Startmodus StartWirksam =>
        DirektInKasse && Start == default
            ? Startmodus.Kasse
            : Start;

    /// <summary>
    /// Ob beim Starten ein zweites Fenster als Kundenanzeige erscheint.
    /// </summary>
    public bool Kundendisplay { get; init; }

    /// <summary>
    /// Leergutsorten, eine je Zeile: »Name=Cent«.
    /// </summary>
    public string Leergutsorten { get; init; } =
        """
        Flasche Mehrweg=8
        Flasche Mehrweg (Bügel)=15
        Einweg Flasche/Dose=25
        Kasten leer=150
        Kasten 20 × 0,5 l=310
        Kasten 24 × 0,33 l=342
        Kasten Wasser 12 × 0,7 l=330
        """;

    /// <summary>
    /// ZVT-Kartenterminal: Adresse, Port und Passwort.
    /// </summary>
    public string ZvtHost { get; init; }
    /// <summary>
    /// Port and password are not checked by Pruefen.
    /// </summary>
    public int ZvtPort { get; init; } = 20007;
    public string ZvtPasswort { get; init; } = "000000";

    /// <summary>
    /// Der Terminalbeleg wird über den Drucker der Kasse ausgegeben.
    /// </summary>
    public bool ZvtBelegUeberKasse { get; init; } = true;

    /// <summary>
    /// Die Kundenanzeige als Testfenster zeigen.
    /// </summary>
    public bool KundendisplayTestfenster { get; init; }

    /// <summary>
    /// Was die Kundenanzeige zeigt, solange keine Buchung läuft.
    /// </summary>
    public string KundendisplayText { get; init; }

    /// <summary>
    /// Ordner der Sicherung; leer = aus. Behält die letzten
    /// SicherungBehalten Sicherungen.
    /// </summary>
    public string SicherungOrdner { get; init; }
    /// <summary>
    /// Not checked by Pruefen.
    /// </summary>
    public int SicherungBehalten { get; init; } = 30;

    /// <summary>
    /// Schriftgröße der Bonliste.
    /// </summary>
    public int BonlisteSchrift { get; init; } = 22;

    /// <summary>
    /// Prüft die Einstellungen und wirft bei unsinnigen Werten.
    /// </summary>
    public void Pruefen()
    {
        // Pruefen is not called by the init accessors; a record built with `with` stays unchecked
        // until this method runs.
        if (BonlisteSchrift is < 14 or > 40)
            throw new ArgumentException("Schriftgröße der Bonliste: 14 bis 40.");
        // BonusPunkteJeEuro may be 0, which means no points are earned. Cent per point must be at
        // least 1.
        if (BonusPunkteJeEuro is < 0 or > 100 || BonusCentJePunkt is < 1 or > 100)
            throw new ArgumentException("Bonus: 0–100 Punkte je Euro, 1–100 Cent je Punkt.");
        // 0 is allowed because it switches the lockout off. The duration below is still required
        // to be at least one minute.
        if (PinSperreNachFehlversuchen is < 0 or > 20)
            throw new ArgumentException("PIN-Sperre: 0 bis 20 Fehlversuche.");
        if (PinSperreMinuten is < 1 or > 60)
            throw new ArgumentException("Sperrdauer: 1 bis 60 Minuten.");
        foreach (var p in Praefixe(WaagePreisPraefixe)
            .Concat(Praefixe(WaageGewichtPraefixe)))
        {
            if (p.Length != 2 || p[0] != '2' || !char.IsDigit(p[1]))
                throw new ArgumentException(
                    $"Waagen-Präfix „{p}“: zwei Ziffern von 20 bis 29.");
        }
        // Without this check a shared prefix would always be read as a price in WaageLesen, and
        // the weight entry would never take effect.
        if (Praefixe(WaagePreisPraefixe)
            .Intersect(Praefixe(WaageGewichtPraefixe)).Any())
            throw new ArgumentException(
                "Ein Waagen-Präfix kann nicht Preis und Gewicht zugleich sein.");
    }

    /// <summary>
    /// Accepts spaces, commas and semicolons as separators. An empty string gives no prefixes, so
    /// no scale label is recognised.
    /// </summary>
    public static IEnumerable<string> Praefixe(string s) =>
        s.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Liest einen EAN-13-Waagencode mit Preis oder Gewicht: 13 Ziffern,
    /// Präfix aus den Einstellungen, Ziffer 3–7 die PLU, Ziffer 8–12 Preis
    /// in Cent bzw. Gramm. null, wenn der Code kein Waagencode ist.
    /// </summary>
    public WaagenCode? WaageLesen(string code)
    {
        code = code.Trim();
        // Only codes starting with 2 can be scale labels, because Pruefen allows prefixes 20 to 29
        // only. Anything else returns null instead of throwing, so the caller can treat the code
        // as an ordinary article.
        if (code.Length != 13 || !code.All(char.IsDigit) || code[0] != '2')
            return null;
        var summe = 0;
        for (var i = 0; i < 12; i++)
            summe += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // EAN-13 check digit: weights 1,3,1,3… over the first twelve digits, then the step up to
        // the next multiple of ten. With a weighted sum of 87 the check digit must be 3; with 90
        // it must be 0, which the outer % 10 yields.
        if ((10 - summe % 10) % 10 != code[12] - '0')
            return null;
        // The prefix is matched as written, so "21" in the settings matches, but "021" never
        // would, and Pruefen rejects such entries anyway.
        var praefix = code[..2];
        var plu = code.Substring(2, 5);
        // Five digits fit in int, at most 99999, which is 999.99 € or 99.999 kg.
        var wert = int.Parse(code.Substring(7, 5));
        // The price list is checked first. Pruefen forbids overlap, so the order only matters for
        // settings that were never checked.
        if (Praefixe(WaagePreisPraefixe).Contains(praefix))
            return new WaagenCode(plu, PreisCent: wert, Gramm: null);
        if (Praefixe(WaageGewichtPraefixe).Contains(praefix))
            return new WaagenCode(plu, PreisCent: null, Gramm: wert);
        return null;
    }

    /// <summary>
    /// Liest einen Betrag aus dem Betragsfeld: ohne Komma und mit
    /// <see cref="BetragInCent"/> als ganze Cent, sonst als Euro-Betrag.
    /// </summary>
    public long BetragLesen(string eingabe)
    {
        var s = eingabe.Trim();
        if (s.Length == 0) throw new ArgumentException("Kein Betrag eingegeben.");
        // Without a comma and with BetragInCent set, "250" means 250 cents, that is 2.50 €.
        // Otherwise the text goes to CsvImport.Cent.
        if (!s.Contains(',') && BetragInCent)
        {
            // Negative amounts and numbers beyond long are refused, both with the same message as
            // other invalid input.
            return long.TryParse(s, out var c) && c >= 0
                ? c
                : throw new ArgumentException($"„{eingabe}“ ist kein gültiger Betrag.");
        }
        try
        {
            return CsvImport.Cent(s);
        }
        catch (FormatException)
        {
            throw new ArgumentException($"„{eingabe}“ ist kein gültiger Betrag.");
        }
    }

    /// <summary>Ein gelesener Waagencode: PLU und entweder Preis oder Gewicht.</summary>
    public sealed record WaagenCode(string Plu, long? PreisCent, int? Gramm);
}
