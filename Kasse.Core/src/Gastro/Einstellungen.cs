namespace Kasse.Core.Gastro;

/// <summary>
/// Eine Reihe von Tischen: der Gastraum, die Terrasse, später ein zweiter Gastraum — jeder
/// Raum mit einem Namen und einem Bereich von Tischnummern.
/// </summary>
public sealed record Raum
{
    /// <summary>Der Name des Raums, etwa „Gastraum".</summary>
    public string Name { init; get; } = "Gastraum";

    /// <summary>
    /// Die Tische des Raums: einzeln mit Komma („8,20,24"), fortlaufend mit Bindestrich
    /// („1-10") oder gemischt („1-8,20,24,31-33").
    /// </summary>
    public string Tische { init; get; } = "1-10";

    /// <summary>Die Tischnummern des Raums in seiner Reihenfolge, ohne Doppelte. Leer, wenn
    /// noch nichts eingetragen ist; ungültige Teile werfen.</summary>
    public IReadOnlyList<int> Nummern() => GastroEinstellungen.NummernLesen(Tische);

    /// <summary>Wie viele Tische der Raum hat.</summary>
    public int Anzahl => Nummern().Count;

    /// <summary>Die kleinste Tischnummer des Raums, bei einem leeren Raum 1.</summary>
    public int ErsteNummer
    {
        get
        {
            // Reparses the text on every access and throws on invalid table text.
            var nummern = Nummern();
            // Min rather than the first entry, because the text may list numbers out of order,
            // e.g. "20,1-5" gives 1.
            return nummern.Count == 0 ? 1 : nummern.Min();
        }
    }

    /// <summary>
    /// Ein Raum aus einer ersten Tischnummer und einer Anzahl von Tischen.
    /// </summary>
    public static Raum Bereich(string name, int erste, int anzahl)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Jeder Raum braucht einen Namen.");
        if (anzahl < 1 || anzahl > 200)
            throw new ArgumentException($"Raum „{name.Trim()}“: bitte 1 bis 200 Tische angeben.");
        // The last number, erste + anzahl - 1, must stay at or below 9999, so erste 9990 allows at
        // most 10 tables.
        if (erste < 1 || erste + anzahl - 1 > 9999)
            throw new ArgumentException($"Raum „{name.Trim()}“: Tischnummern gehen von 1 bis 9999.");
        return new Raum
        {
            Name = name.Trim(),
            Tische = anzahl == 1 ? $"{erste}" : $"{erste}-{erste + anzahl - 1}",
        };
    }
}

/// <summary>
/// Alle Einstellungen der Gastroversion: Räume und Tische, Berichtstag und Küchenbons.
/// </summary>
public sealed record GastroEinstellungen
{
    /// <summary>Die Betriebsart der Kasse; null, solange keine gewählt ist.</summary>
    public Betriebsart? Betriebsart { init; get; }

    /// <summary>
    /// Die Räume des Hauses und ihre Tische, in ihrer Reihenfolge.
    /// </summary>
    public IReadOnlyList<Raum> Raeume { init; get; } =
        [new Raum { Name = "Gastraum", Tische = "1-10" }];

    /// <summary>
    /// Ein selbst vergebener Name je Tisch, etwa „Stammtisch"; nicht alle haben einen.
    /// </summary>
    public IReadOnlyDictionary<int, string> Tischnamen { init; get; } = new Dictionary<int, string>();

    /// <summary>
    /// Ob geprüft wird, welcher Kellner einem Tisch zugeordnet ist.
    /// </summary>
    public bool KellnerZuordnungPruefen { init; get; }

    /// <summary>
    /// Ob sich der Bediener nach dem Tisch abmeldet.
    /// </summary>
    public bool NachTischAbmelden { init; get; }

    /// <summary>
    /// Die Stunde (0 bis 12), zu der der Berichtstag beginnt. Null heißt Mitternacht — der Tag
    /// ist der Kalendertag. Bei einem späteren Wert zählen die Stunden davor noch zum Vortag.
    /// </summary>
    public int TagBeginntUm { init; get; }

    /// <summary>
    /// Der Beginn des Berichtstags, zu dem der lokale Zeitpunkt gehört: vor der eingestellten
    /// Stunde <see cref="TagBeginntUm"/> ist es der des Vortags.
    /// </summary>
    public DateTime BerichtstagBeginn(DateTime jetztLokal)
    {
        // Clamped so an unchecked out-of-range value still yields a start between midnight and
        // noon; Pruefen rejects such values separately.
        var stunde = Math.Clamp(TagBeginntUm, 0, 12);
        // Before the set hour the time still belongs to yesterday's report day. With TagBeginntUm
        // 4, 02:30 on the 10th maps to the 9th at 04:00; 05:00 on the 10th maps to the 10th at
        // 04:00.
        var tag = jetztLokal.Hour < stunde ? jetztLokal.Date.AddDays(-1) : jetztLokal.Date;
        return tag.AddHours(stunde);
    }

    /// <summary>Wann der Küchenbon gedruckt wird.</summary>
    public KuechenbonDruck KuechenbonDruck { init; get; } = KuechenbonDruck.BeimVerlassenImmer;

    /// <summary>
    /// Ob die Positionen auf dem Küchenbon nummeriert werden.
    /// </summary>
    public bool KuechenbonNummerieren { init; get; } = true;

    /// <summary>Ob der Name des Tisches auf den Küchenbon kommt.</summary>
    public bool TischnameAufKuechenbon { init; get; }

    /// <summary>
    /// Die Drucker der Küche und an der Theke, nach Nummer ab 1; vorgegeben sind vier.
    /// </summary>
    public IReadOnlyList<Kuechendrucker> Drucker { init; get; } =
    [
        new Kuechendrucker { Name = "Küche" },
        new Kuechendrucker { Name = "Theke" },
        new Kuechendrucker { Name = "Drucker 3" },
        new Kuechendrucker { Name = "Drucker 4" },
    ];

    /// <summary>
    /// Die Nummer des Druckers für die Sonderartikel, 0 bis 4.
    /// </summary>
    public int DruckerFuerSonderartikel { init; get; } = 1;

    /// <summary>
    /// Die vorgegebenen Sonderwünsche für die Küche, je Zeile ein Eintrag.
    /// </summary>
    public string KuecheninfoVorgaben { init; get; } =
        "ohne Zwiebeln\nextra scharf\nblutig\nmedium\ndurch\nkleine Portion\nsofort\nmit dem Hauptgang";

    /// <summary>
    /// Ob die Betriebsart Gastronomie ist.
    /// </summary>
    public bool IstGastro => Betriebsart.GetValueOrDefault() == Kasse.Core.Gastro.Betriebsart.Gastronomie;

    /// <summary>
    /// Was für den Tisch gezeigt wird: der Name aus den Einstellungen, sonst die Nummer;
    /// Tisch 0 heißt „Außer Haus".
    /// </summary>
    public string Tischname(int nr) =>
        nr == 0 ? "Außer Haus"
        : Tischnamen.TryGetValue(nr, out var n) && !string.IsNullOrWhiteSpace(n)
            ? n : $"Tisch {nr}";

    /// <summary>Der Drucker zur Nummer, oder null, wenn die Einstellung keinen so vielen kennt.</summary>
    public Kuechendrucker? DruckerNr(int nr) =>
        nr >= 1 && nr <= Drucker.Count ? Drucker[nr - 1] : null;

    /// <summary>
    /// Prüft die Einrichtung auf das, was sie so nicht tragen kann: keinen Raum, Tischnummern,
    /// die zweimal vorkommen, leere Namen, Werte außerhalb ihres Bereichs.
    /// </summary>
    public void Pruefen()
    {
        if (Raeume.Count == 0)
            throw new ArgumentException("Bitte mindestens einen Raum mit Tischen anlegen.");
        // Collects numbers across all rooms so a table number used in two rooms is rejected;
        // numbers repeated within one room are already removed by NummernLesen.
        var belegt = new HashSet<int>();
        foreach (var r in Raeume)
        {
            if (string.IsNullOrWhiteSpace(r.Name))
                throw new ArgumentException("Jeder Raum braucht einen Namen.");
            // Invalid table text throws from NummernLesen here, before the count and overlap
            // checks.
            var nummern = r.Nummern();
            if (nummern.Count == 0)
                throw new ArgumentException($"Raum „{r.Name}“: bitte die Anzahl der Tische angeben.");
            // NummernLesen allows up to 1000 numbers in a text, but a room may hold at most 200.
            if (nummern.Count > 200)
                throw new ArgumentException($"Raum „{r.Name}“: höchstens 200 Tische je Raum.");
            foreach (var nr in nummern)
                if (!belegt.Add(nr))
                    throw new ArgumentException(
                        $"Tisch {nr} kommt in mehreren Räumen vor. Bitte bei „{r.Name}“ eine andere erste Tischnummer wählen.");
        }
        // Only copies are range-checked per printer; names and line widths are not validated here.
        if (Drucker.Any(d => d.Kopien is < 0 or > 5))
            throw new ArgumentException("Kopien je Küchenbon: 0 bis 5.");
        if (TagBeginntUm is < 0 or > 12)
            throw new ArgumentException("Der Berichtstag kann zwischen 0 und 12 Uhr beginnen.");
        // Allows 0 to 4 even when the printer list is longer or shorter; DruckerNr returns null
        // for 0 or any number past the list.
        if (DruckerFuerSonderartikel is < 0 or > 4)
            throw new ArgumentException("Drucker für Sonderartikel: 0 bis 4.");
    }

    /// <summary>
    /// Räume aus je einem Namen mit der Anzahl der Tische, aufeinander folgend in der
    /// Reihenfolge der Liste — der erste bei 1, der nächste an dessen Ende.
    /// Wirft, wenn kein einziger Raum entsteht.
    /// </summary>
    public static IReadOnlyList<Raum> RaeumeAusAnzahl(IEnumerable<(string Name, int Anzahl)> raeume)
    {
        var liste = new List<Raum>();
        int erste = 1;
        foreach (var (name, anzahl) in raeume)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Jeder Raum braucht einen Namen.");
            if (anzahl < 1 || anzahl > 200)
                throw new ArgumentException($"Raum „{name.Trim()}“: bitte 1 bis 200 Tische angeben.");
            // Each room continues where the previous ended: ("Gastraum", 10), ("Terrasse", 5) give
            // "1-10" and "11-15". A single table is written without a dash.
            liste.Add(new Raum { Name = name.Trim(), Tische = anzahl == 1 ? $"{erste}" : $"{erste}-{erste + anzahl - 1}" });
            // No upper bound is checked here, so long lists can produce numbers above 9999, which
            // NummernLesen then rejects when the room is read.
            erste += anzahl;
        }
        if (liste.Count == 0)
            throw new ArgumentException("Bitte mindestens einen Raum mit Tischen anlegen.");
        return liste;
    }

    /// <summary>
    /// Tischnummern aus einem Text: einzeln oder als Bereich („1-10"), mehrere mit Komma,
    /// Leerzeichen oder Semikolon. Höchstens 1000 Tische. Ausgabe ohne Doppelte, 1–9999.
    /// </summary>
    public static IReadOnlyList<int> NummernLesen(string text)
    {
        var liste = new List<int>();
        // Null is read as empty text; empty or blank input gives an empty list rather than
        // throwing.
        var teile = (text ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
        foreach (var teil in teile)
        {
            // Split with limit 2 keeps everything after the first dash in the second part, so
            // "3-5-7" fails to parse as a range and throws rather than silently reading "3-5".
            var ab = teil.Split('-', 2);
            if (!int.TryParse(ab[0], out var ersterTisch) || ersterTisch < 1 || ersterTisch > 9999)
                throw new ArgumentException($"„{teil}“ ist keine gültige Tischnummer (1 bis 9999).");
            int bisTisch = ersterTisch;
            if (ab.Length == 2)
            {
                // The range end must not be below its start: "10-3" throws, "7-7" gives the single
                // table 7.
                if (!int.TryParse(ab[1], out bisTisch) || bisTisch < ersterTisch || bisTisch > 9999)
                    throw new ArgumentException($"„{teil}“ ist kein gültiger Bereich, z. B. 1-20.");
            }
            // Duplicates across parts are dropped, keeping first-seen order: "5,1-6" yields
            // 5,1,2,3,4,6. Contains makes this quadratic, but the count check below caps the list.
            for (int y = ersterTisch; y <= bisTisch; y++)
                if (!liste.Contains(y)) liste.Add(y);
            // Checked after each part, not each number, so one part like "1-9999" fills the whole
            // range before this throws. The limit is on distinct numbers, so "1-1000,1-1000"
            // passes.
            if (liste.Count > 1000)
                throw new ArgumentException("Zu viele Tische.");
        }
        return liste;
    }
}
