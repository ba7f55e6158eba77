using Kasse.Core.Geld;
using Kasse.Core.Steuer;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Verkauf;

/// <summary>
/// Der offene Kassiervorgang — der Kassenzustand des Frontends.
/// Hält genau einen „aktuellen" Vorgang; Änderungen laufen über den Vorgangsdienst.
/// </summary>
public sealed partial class Kassiervorgang
{
    /// <summary>
    /// Rabatt zu einer Zeile: jeder Rabatt ist ein selbständiger Bonposten
    /// (<see cref="GvTyp.Rabatt"/>), der über die Bezugsposition am Posten hängt. Ein vorhandener
    /// Rabatt auf dieselbe Zeile wird zuvor storniert.
    /// </summary>
    public Position RabattPosition(int posNr, decimal? prozent, long? betragCent)
    {
        var bon = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        var zeile = SichtbarePositionen(bon).SingleOrDefault(p => p.PosNr == posNr)
                    ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        if (zeile.GvTyp != GvTyp.Umsatz || zeile.BruttoCent <= 0)
            throw new InvalidOperationException("Rabatt gibt es nur auf verkaufte Artikel.");
        if (!zeile.Rabattfaehig)
            throw new InvalidOperationException($"„{zeile.Text}“ ist nicht rabattfähig.");
        // Rabatt + Zusatz gelten als Einheit: der Rabatt rabattiert die Zusätze der Zeile mit.
        var basis = new List<Position> { zeile };
        basis.AddRange(Anhaenge(bon, zeile).Where(a => a.GvTyp == GvTyp.Umsatz
                                                        && a.Rabattfaehig && a.BruttoCent > 0));
        // The sum includes only positive, discountable add-ons, and it is never zero because the
        // line itself is checked to be positive above.
        var gesamt = basis.Sum(t => t.BruttoCent);
        var rabatt = RabattBetrag(gesamt, prozent, betragCent);

        // Ein Rabatt je Bezugsposten (und je Zusatz).
        foreach (var p in basis)
            foreach (var r in AktiveRabatte(bon, p.PosNr))
                _vorgaenge.Sofortstorno(bon, r.PosNr);

        var text = prozent.HasValue ? $"Rabatt {prozent:0.##} %" : "Rabatt";
        Position? erste = null, letzte = null;
        var verbleibt = rabatt;
        // The loop runs from the last entry down to index 0 so that the main line (index 0) takes
        // whatever remains after rounding the add-on shares. Example: 100 cents of discount over
        // 300 and 150 cents gives the add-on 33, the main line 67, total exactly 100.
        for (int i = basis.Count - 1; i >= 0; i--)
        {
            var t = basis[i];
            var anteil = i == 0
                ? verbleibt
                : (long)Math.Round((decimal)rabatt * t.BruttoCent / gesamt, MidpointRounding.AwayFromZero);
            verbleibt -= anteil;
            // Shares that round to zero are not booked at all, so an add-on can end up with no
            // discount posting of its own.
            if (anteil == 0) continue;
            letzte = _vorgaenge.PositionBuchen(bon,
                new Artikel(RabattNummer, text, -anteil, t.Steuerkategorie, "",
                            GvTyp.Rabatt, false),
                bezugPosNr: t.PosNr, rabattProzent: prozent, steuersatzId: t.SteuersatzId);
            if (i == 0) erste = letzte; // der Hauptposten trägt den Rabatt
        }
        // If the main line's share is zero, the last booked add-on discount is returned instead;
        // a discount above zero always books at least one share.
        return erste ?? letzte!;
    }

    /// <summary>Rabatt auf den ganzen Bon: anteilig je Steuerkategorie gebucht, damit die Beträge
    /// je Steuerkategorie stimmen. Vorhandene Bon-Rabatte werden zuvor storniert.</summary>
    public IReadOnlyList<Position> RabattBon(decimal? prozent, long? betragCent)
    {
        var bon = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        var basis = SichtbarePositionen(bon)
            .Where(p => p.GvTyp == GvTyp.Umsatz && p.Rabattfaehig && p.BruttoCent > 0)
            .GroupBy(p => p.Steuerkategorie)
            .Select(g => (Kategorie: g.Key,
                          Wert: g.Sum(p => p.BruttoCent) + g.SelectMany(p => AktiveRabatte(bon, p.PosNr))
                                                            .Sum(r => r.BruttoCent))) // Einzelrabatte mindern den Grundbetrag
            .Where(x => x.Wert > 0)
            .OrderByDescending(x => x.Wert)
            .ToList();
        var gesamt = basis.Sum(x => x.Wert);
        if (gesamt <= 0)
            throw new InvalidOperationException("Auf diesem Bon ist nichts rabattfähig.");
        var rabatt = RabattBetrag(gesamt, prozent, betragCent);
        // vorhandene Bon-Rabatte weichen (ein Rabatt je Art)
        foreach (var r in AktiveBonRabatte(bon))
            _vorgaenge.Sofortstorno(bon, r.PosNr);
        // anteilig je Kategorie, Rundungsrest auf die größte
        var anteile = basis.Select(x => (x.Kategorie,
            Betrag: (long)Math.Round((decimal)rabatt * x.Wert / gesamt, MidpointRounding.AwayFromZero))).ToList();
        // The rounding remainder can be negative or positive. Example: 10 cents over three equal
        // categories gives 3+3+3, so rest = 1 and the largest category gets 4.
        var rest = rabatt - anteile.Sum(a => a.Betrag);
        anteile[0] = (anteile[0].Kategorie, anteile[0].Betrag + rest);
        var text = prozent.HasValue ? $"Bon-Rabatt {prozent:0.##} %" : "Bon-Rabatt";
        var rabattPositionen = new List<Position>();
        // Categories whose share rounds to zero or below get no posting, so the list returned can
        // be shorter than the number of categories.
        foreach (var (kategorie, betrag) in anteile.Where(a => a.Betrag > 0))
            rabattPositionen.Add(_vorgaenge.PositionBuchen(bon,
                new Artikel(RabattNummer, text, -betrag, kategorie, "", GvTyp.Rabatt, false),
                rabattProzent: prozent));
        return rabattPositionen;
    }

    /// <summary>Setzt den Zusatztext einer Zeile (höchstens 200 Zeichen).</summary>
    public void Zusatztext(int posNr, string? text)
    {
        var bon = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        if (SichtbarePositionen(bon).All(p => p.PosNr != posNr))
            throw new InvalidOperationException("Zeile nicht gefunden.");
        if (text?.Length > 200)
            throw new ArgumentException("Zusatztext: höchstens 200 Zeichen.");
        _vorgaenge.ZusatztextSetzen(bon, posNr, text);
    }
    /// <summary>Der aktuelle Bon wird geparkt; teilweise bezahlte oder leere Bons nicht. Danach ist
    /// kein Bon mehr offen.</summary>
    public Vorgang Parken()
    {
        var bon = Aktuell ?? throw new InvalidOperationException("Es ist kein Bon offen.");
        if (bon.Zahlungen.Count > 0)
            throw new InvalidOperationException("Ein teilweise bezahlter Bon kann nicht geparkt werden.");
        if (SichtbarePositionen(bon).Count == 0)
            throw new InvalidOperationException("Der Bon ist leer.");
        // The parked flag is set before the current bon is cleared. If Parken throws, the bon
        // stays current.
        _vorgaenge.Parken(bon, true);
        Aktuell = null;
        return bon;
    }

    /// <summary>Die geparkten Bons.</summary>
    public IReadOnlyList<Vorgang> Geparkte() => _vorgaenge.Geparkte();

    /// <summary>Ein geparkter Bon wird zum aktuellen. Der bisherige aktuelle muss zuvor
    /// abgeschlossen oder geparkt sein.</summary>
    public Vorgang Zurueckholen(Guid id)
    {
        if (Aktuell is not null)
            throw new InvalidOperationException("Bitte zuerst den aktuellen Bon abschließen oder parken.");
        var bon = _vorgaenge.Laden(id);
        // Only bons that are open and still parked can be recalled, which stops an already
        // recalled or closed bon from being taken twice.
        if (bon is null || bon.Status != VorgangStatus.Offen || !bon.Geparkt)
            throw new InvalidOperationException("Dieser Bon ist nicht mehr geparkt.");
        _vorgaenge.Parken(bon, false);
        Aktuell = bon;
        return bon;
    }

    /// <summary>Rückgabe-Suche nach Belegnummer.</summary>
    public Vorgang? BonSuchen(long bonNr) => _vorgaenge.NachBonNr(bonNr);

    /// <summary>Was von einem abgeschlossenen Bon noch zurückgegeben werden kann: je
    /// verkaufter Position Menge und noch offene Menge. Komplett stornierte Bons sind nicht
    /// rückgabefähig.</summary>
    public IReadOnlyList<RueckgabeZeile> Rueckgabefaehig(Vorgang bon)
    {
        if (bon.Status != VorgangStatus.Abgeschlossen || bon.Training)
            throw new InvalidOperationException("Nur abgeschlossene Echtbelege.");
        var sichtbar = SichtbarePositionen(bon);
        // Komplettstornierte Bons sind nicht rückgabefähig.
        if (_vorgaenge.Referenzierend(bon.Id).Any(x => x.Status == VorgangStatus.Abgeschlossen))
            throw new InvalidOperationException("Dieser Beleg wurde komplett storniert.");
        // Bons without a number are looked up under 0. Returned quantities count negatively, so
        // the sign is flipped to get the quantity already returned per origin key.
        var schon = _vorgaenge.MitRueckgabeZuBon(bon.BonNr.GetValueOrDefault())
            .Where(x => x.Status == VorgangStatus.Abgeschlossen)
            .ToList()
            .SelectMany(SichtbarePositionen)
            .Where(p => p.Herkunft is not null)
            .GroupBy(p => p.Herkunft!)
            .ToDictionary(g => g.Key, g => -g.Sum(p => p.Menge));
        // Bon-Rabatte je Steuerkategorie und ihr Grundbetrag (Posten + am Posten hängende
        // Einzelrabatte), wie RabattBon ihn bildet.
        long Gruppenwert(Position p)
            => p.BruttoCent + sichtbar
                .Where(r => r.GvTyp == GvTyp.Rabatt && r.BezugPosNr == p.PosNr)
                .Sum(r => r.BruttoCent);
        // Bon discounts have no reference position. These sums are negative cents per tax
        // category.
        var rabattJeKategorie = sichtbar
            .Where(p => p.GvTyp == GvTyp.Rabatt && p.BezugPosNr is null)
            .GroupBy(p => p.Steuerkategorie)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.BruttoCent));
        var rabattBasisJeKategorie = sichtbar
            .Where(p => p.GvTyp == GvTyp.Umsatz && p.Rabattfaehig && p.BruttoCent > 0)
            .GroupBy(p => p.Steuerkategorie)
            .ToDictionary(g => g.Key, g => g.Sum(p => Gruppenwert(p)));
        var zeilen = new List<RueckgabeZeile>();
        // Only original sale lines are listed. Add-ons and lines that are themselves returns are
        // excluded, because add-ons are covered by their main line's price.
        foreach (var p in sichtbar.Where(p => p.GvTyp == GvTyp.Umsatz && p.Menge > 0 && p.Herkunft is null && !IstAnhang(p)))
        {
            var rest = p.Menge - schon.GetValueOrDefault(Herkunft(bon, p));
            // If more was returned than was sold, the remaining quantity stays at 0 rather than
            // going negative.
            zeilen.Add(new RueckgabeZeile(p, p.Menge, Math.Max(0, rest),
                // der effektive Stückpreis inkl. anteiliger Rabatte
                EinzelpreisNachRabatt(sichtbar, p, rabattJeKategorie, rabattBasisJeKategorie)));
        }
        return zeilen;
    }

    /// <summary>Der Einzelpreis einer verkauften Zeile mit allen Rabatten (Zeilenrabatte und
    /// anteiliger Bon-Rabatt je Steuerkategorie) — geteilt durch die Menge der Zeile, damit eine
    /// Rückgabe den effektiv bezahlten Preis erstattet.</summary>
    private static long EinzelpreisNachRabatt(IReadOnlyList<Position> sichtbar, Position p,
            Dictionary<Steuerkategorie, long> bonRabatt, Dictionary<Steuerkategorie, long> rabattBasis)
    {
        // die am Posten hängenden Einzelrabatte wie RabattBon sie abzieht
        var zbasis = p.BruttoCent + sichtbar.Where(r => r.GvTyp == GvTyp.Rabatt && r.BezugPosNr == p.PosNr)
            .Sum(r => r.BruttoCent);
        long anteilRabatt = 0;
        if (p.Rabattfaehig && bonRabatt.TryGetValue(p.Steuerkategorie, out var rabatt)
                           && rabattBasis.GetValueOrDefault(p.Steuerkategorie) > 0)
            anteilRabatt = (long)Math.Round((decimal)rabatt * zbasis / rabattBasis[p.Steuerkategorie],
                                            MidpointRounding.AwayFromZero);
        // anteilRabatt is negative, so this reduces the gross amount. Example: 1000 gross, -100
        // line discount, a -90 share gives 810.
        var orgBrutto = zbasis + anteilRabatt;
        // The result is rounded per unit. Example: 810 over 4 units gives 202.5, which rounds to
        // 203, so the refund for all units can differ from the amount actually paid.
        return (long)Math.Round((decimal)orgBrutto / p.Menge, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// This key must match the origin text stored on return positions, otherwise the quantity
    /// already returned is not found.
    /// </summary>
    private static string Herkunft(Vorgang bon, Position p) => $"{bon.BonNr}/{p.PosNr}";

    private static long RabattBetrag(long basisCent, decimal? prozent, long? betragCent)
    {
        if (prozent is { } p)
        {
            // 100 % is allowed and removes the whole base. 0 % and negative values are rejected.
            if (p <= 0 || p > 100) throw new ArgumentException("Rabatt in Prozent: größer als 0 und höchstens 100.");
            // kaufmännisch runden (halbe Cent aufwärts)
            var cent = (long)Math.Round(basisCent * p / 100, MidpointRounding.AwayFromZero);
            return cent != 0 ? cent : throw new ArgumentException("Der Rabatt ergibt weniger als einen Cent.");
        }
        // The percentage takes precedence. A cent amount is only used when no percentage is given.
        if (betragCent is not { } b || b <= 0)
            throw new ArgumentException("Bitte einen Rabatt in Prozent oder Euro angeben.");
        // A fixed amount may not exceed the base, so the discount never pushes the base below
        // zero.
        if (b > basisCent) throw new ArgumentException($"Der Rabatt ist höher als der Betrag ({Betrag.AlsAnzeige(basisCent)} €).");
        return b;
    }

    
    /// <summary>Tischbetrieb: Tischnummer, Kellner, aktueller Gast. Ohne Tisch bleibt es ein
    /// reiner Kassenverkauf.</summary>
    public int? TischNr { get; private set; }
    public string? Kellner { get; private set; }
    public int AktuellerGast { get; set; } = 1;

    /// <summary>Außer-Haus-Modus: am Tisch wird für Artikel mit Außer-Haus-Steuerkategorie diese
    /// verwendet.</summary>
    public bool AusserHausModus { get; set; }
    public bool InEinzelabrechnung => _restTisch is not null;

    /// <summary>Startet einen neuen Vorgang; am Tisch wird er gleich dem Tisch und Kellner
    /// zugeordnet.</summary>
    private async Task<Vorgang> NeuerVorgang(string? bediener, CancellationToken ct)
    {
        // The last argument is true only when no table is selected.
        var vorgang = await _vorgaenge.Starten(bediener, false, null, ct, TischNr is null);
        if (TischNr is { } t)
        {
            // der neue Bon liegt gleich auf dem Tisch
            _vorgaenge.TischSetzen(vorgang, t, Kellner ?? bediener);
        }
        return vorgang;
    }

    /// <summary>Kehrt von einer Einzelabrechnung zum Tischbon zurück. Nur ein noch offener Tischbon
    /// wird zurückgegeben.</summary>
    private Vorgang? ZurueckZumTisch()
    {
        var tisch = _restTisch;
        // The table reference is cleared before checking, so the single-bill mode ends even when
        // the table bill is gone or closed.
        _restTisch = null;
        if (tisch is null) return null;
        var neu = _vorgaenge.Laden(tisch.Id);
        if (neu is not { Status: VorgangStatus.Offen }) return null;
        return neu;
    }

    /// <summary>Außer-Haus gilt nur am Tisch und nur für Artikel mit Außer-Haus-Steuerkategorie:
    /// im Außer-Haus-Modus oder an Tisch 0.</summary>
    private bool AusserHausBuchen(ArtikelStamm a)
        => TischNr is { } t && a.SteuerkategorieAusserHaus is not null && (AusserHausModus || t == 0);
}
