using Kasse.Core.Geld;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Verkauf;

public sealed partial class Kassiervorgang
{
    /// <summary>
    /// Hält am Tisch Gast und Außer-Haus-Merkmal einer neu gebuchten Position fest.
    /// </summary>
    private void GastroZeile(Position pos, bool ausserHaus)
    {
        // This only runs at a table with a current transaction.
        if (TischNr is null || Aktuell is null) return;
        // Nothing is recorded for guest 0 on a line that is not takeaway.
        if (AktuellerGast > 0 || ausserHaus)
            _vorgaenge.GastroAngaben(Aktuell, pos.PosNr, AktuellerGast > 0 ? AktuellerGast : null, ausserHaus: ausserHaus ? true : null);
    }

    /// <summary>
    /// Öffnet oder setzt den offenen <b>Tisch</b> fort.
    /// </summary>
    public Vorgang? TischOeffnen(int tischNr, string kellner, bool zuordnungPruefen, bool alleTische)
    {
        // Only one table can be active at a time.
        if (Aktuell is not null)
            throw new InvalidOperationException("Bitte zuerst den aktuellen Tisch verlassen.");
        if (tischNr is < 0 or > 9999) throw new ArgumentException("Tischnummer 0 bis 9999.");
        var offen = _vorgaenge.OffenerTisch(tischNr);
        // Only when assignment checking is on and not in all-tables mode may another waiter's
        // table be refused.
        if (offen is not null && zuordnungPruefen && !alleTische && offen.TischKellner is { } zustaendig && zustaendig != kellner)
            throw new UnauthorizedAccessException($"Tisch {tischNr} gehört {zustaendig}. Bitte vom Chef übergeben lassen.");
        TischNr = tischNr;
        Kellner = kellner;
        AktuellerGast = 0;
        AusserHausModus = false;
        // With no open table only the table number is set; the transaction is created with the
        // first booking.
        if (offen is null) return null;
        // A parked table becomes active again when it is resumed.
        if (offen.Geparkt) _vorgaenge.Parken(offen, false);
        // A table without a waiter is claimed by the one who opens it, but not in all-tables mode.
        if (offen.TischKellner is null && !alleTische) _vorgaenge.TischKellnerSetzen(offen, kellner, kellner);
        Aktuell = offen;
        return offen;
    }

    /// <summary>Offene Küchenzeilen (noch nicht gemeldet).</summary>
    public IReadOnlyList<Position> OffeneKuechenzeilen()
    {
        if (Aktuell is not { } v) return [];
        var sichtbar = SichtbarePositionen(v).Select(p => p.PosNr).ToHashSet();
        // A cancellation line counts as open only if the line it cancels was already reported;
        // cancelling an unreported line needs no kitchen notice. Other lines count only while
        // still visible.
        return v.Positionen.Where(p => !p.KuecheGemeldet && p.GvTyp == GvTyp.Umsatz && !IstAnhang(p)
            && (p.StorniertPosNr is { } s
                ? v.Positionen.Any(o => o.PosNr == s && o.KuecheGemeldet)
                : sichtbar.Contains(p.PosNr))).ToList();   // noch nicht gemeldet: Küchenbon offen
    }

    /// <summary>Offene Zeilen, deren Bestellung noch nicht signiert und die noch nicht an die Küche gemeldet sind.</summary>
    public IReadOnlyList<Position> OffeneBestellzeilen()
    {
        if (Aktuell is not { } v) return [];
        var sichtbar = SichtbarePositionen(v).Select(p => p.PosNr).ToHashSet();
        // Same rule as for kitchen lines, except that an already signed original also makes its
        // cancellation line count.
        return v.Positionen.Where(p => !p.BestellungSigniert && !p.KuecheGemeldet && p.GvTyp == GvTyp.Umsatz && !IstAnhang(p)
            && (p.StorniertPosNr is { } s
                ? v.Positionen.Any(o => o.PosNr == s && (o.BestellungSigniert || o.KuecheGemeldet))
                : sichtbar.Contains(p.PosNr))).ToList();
    }

    /// <summary>Offene Küchenzeilen an die Küche melden.</summary>
    public async Task<IReadOnlyList<Position>> KuechenbonErstellen(CancellationToken ct = default)
    {
        var zeilen = OffeneKuechenzeilen();
        if (Aktuell is { } v && zeilen.Count > 0)
            await _vorgaenge.KuecheMelden(v, zeilen, Kellner, ct);
        return zeilen;
    }

    /// <summary>
    /// Tisch verlassen. Ein Tisch ohne Positionen und Zahlungen wird abgebrochen, sonst werden die
    /// offenen Bestellzeilen signiert und der Vorgang geparkt.
    /// </summary>
    public async Task TischVerlassen(CancellationToken ct = default)
    {
        // A running separate bill is moved back first. This throws if a partial payment was
        // already taken, and then the table is not left.
        if (InEinzelabrechnung && Aktuell is { } split) await EinzelabrechnungZurueck(split, ct);
        if (Aktuell is { } v)
        {
            // A table with nothing visible and no payments is cancelled instead of parked, so
            // empty tables do not stay open.
            if (SichtbarePositionen(v).Count == 0 && v.Zahlungen.Count == 0)
                await _vorgaenge.Abbrechen(v, "Tisch ohne Positionen verlassen", ct);
            else
            {
                // Only a table signs its pending order lines; a plain receipt is just parked.
                if (TischNr is not null) await _vorgaenge.BestellungSignieren(v, OffeneBestellzeilen(), Kellner, ct);
                _vorgaenge.Parken(v, true);
            }
        }
        _aktuell = null;
        TischNr = null;
        AktuellerGast = 0;
        AusserHausModus = false;
    }

    public void GaesteSetzen(int? anzahl)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Am Tisch ist noch nichts gebucht.");
        _vorgaenge.GaesteSetzen(v, anzahl);
    }

    // ---------------------------------------------------------------------
    // Trinkgeld
    // ---------------------------------------------------------------------

    /// <summary>Trinkgeld aus der eingegebenen <b>Gesamtsumme</b>: alles, was über dem offenen Betrag liegt.</summary>
    public long TrinkgeldAusGesamtbetrag(long gesamtCent)
    {
        var offen = OffenCent;
        // The total must be strictly above the amount due: 20.00 entered on 18.50 open gives a tip
        // of 150 cents; equal or lower throws.
        if (gesamtCent <= offen)
            throw new ArgumentException($"Der Gesamtbetrag muss über dem offenen Betrag ({Betrag.AlsAnzeige(offen)} €) liegen.");
        return gesamtCent - offen;
    }

    public Position TrinkgeldBuchen(long cent, bool fuerBetrieb)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Bitte zuerst den Tisch bzw. Bon öffnen.");
        if (cent <= 0) throw new ArgumentException("Bitte einen Trinkgeldbetrag über 0 eingeben.");
        // A bill with nothing paid yet accepts a tip even when nothing is open.
        if (v.OffenCent <= 0 && v.Zahlungen.Count > 0)
            throw new InvalidOperationException("Der Bon ist schon bezahlt.");
        // The tip for the business is taxed under the general category, while the tip for staff is
        // booked as zero or non-taxable.
        var art = fuerBetrieb
            ? new Artikel("", "Trinkgeld (Betrieb)", cent, Steuerkategorie.Allgemein, "Stk", GvTyp.TrinkgeldAG)
            : new Artikel("", "Trinkgeld (Personal)", cent, Steuerkategorie.NullOderNichtSteuerbar, "Stk", GvTyp.TrinkgeldAN);
        return _vorgaenge.PositionBuchen(v, art, 1m, abweichenderPreisCent: cent);
    }

    /// <summary>Trinkgeld an das Personal auszahlen, als eigene Geldbewegung ohne Tisch.</summary>
    public Task<Vorgang> TrinkgeldAuszahlen(long cent, string kellner, CancellationToken ct = default)
    {
        if (cent <= 0) throw new ArgumentException("Bitte einen Betrag über 0 eingeben.");
        // Paying out is booked with a negative amount, so money leaves the register.
        return _vorgaenge.Geldbewegung(GvTyp.TrinkgeldAN, -cent, "Trinkgeld an " + (kellner ?? "Personal"),
            kellner, ct);
    }

    /// <summary>
    /// Zeile aufteilen: aus einer Zeile mit der Menge n werden n Zeilen mit der Menge 1 — bei
    /// „4 x Bier" vier Zeilen „1 x Bier". Das geschieht mit Sofortstornos für die alte
    /// Zeile (und die zu ihr gehörenden Anhänge) sowie neuen Zeilen mit denselben Inhalten.
    /// </summary>
    public async Task<IReadOnlyList<Position>> ZeileAufteilen(int posNr, CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        var alt = v.Positionen.SingleOrDefault(p => p.PosNr == posNr) ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        if (!Stornierbar(alt) || alt.GvTyp != GvTyp.Umsatz || alt.Herkunft is not null)
            throw new InvalidOperationException("Diese Zeile kann nicht aufgeteilt werden. Bitte eine Artikelzeile markieren.");
        var menge = Math.Abs(alt.Menge);
        // Only whole quantities of 2 or more can be split; 2.5 or 1 are refused.
        if (menge < 2 || menge != decimal.Truncate(menge))
            throw new InvalidOperationException("Aufteilen geht nur bei Zeilen mit ganzer Menge ab 2 (z. B. „4 x Bier“).");
        // Each piece becomes its own line, so the count is capped at 50.
        if (menge > 50) throw new InvalidOperationException("Höchstens 50 Stück lassen sich auf einmal aufteilen.");
        var anhaenge = Anhaenge(v, alt);
        // Discounts on the line or its attachments refer to the old line numbers and would not
        // follow the copies.
        if (AktiveRabatte(v, posNr).Count > 0 || anhaenge.Any(a => AktiveRabatte(v, a.PosNr).Count > 0))
            throw new InvalidOperationException(
                "Auf dieser Zeile liegt ein Rabatt. Bitte den Rabatt zuerst entfernen und nach dem Aufteilen neu geben.");
        // A tiered price depends on the quantity, so four lines of 1 would be priced differently
        // from one line of 4. The check is skipped with price list 2 or when tax-free.
        if (alt.ArtikelNr is { } anr && _stamm.Artikel(anr) is { Staffel: [_, ..] }
            && !Preisliste2 && !UstFrei)
            throw new InvalidOperationException("Artikel mit Staffelpreis lassen sich nicht aufteilen, weil sich sonst der Preis ändert.");
        var gemeldet = alt.KuecheGemeldet || alt.BestellungSigniert;
        // The cancellation of the old line takes over its kitchen or signed state. The copies
        // below get the same flag, so splitting an already reported line sends neither a
        // cancellation nor new items to the kitchen, while an unreported one stays open for the
        // next kitchen ticket.
        _vorgaenge.Sofortstorno(v, posNr).KuecheGemeldet = gemeldet;
        foreach (var a in anhaenge) _vorgaenge.Sofortstorno(v, a.PosNr);
        var neue = new List<Position>();
        // The counter is decimal so it can be compared with the whole-number amount directly. Each
        // copy gets quantity +1 or -1 from the sign of the old line, so a return line of -4
        // becomes four lines of -1.
        for (var i = 0m; i < menge; i++)
            neue.Add(await ZeileKopieren(v, alt, anhaenge, Math.Sign(alt.Menge), gemeldet, ct));
        return neue;
    }

    /// <summary>Gast-Zuordnung nachträglich — die Anhänge der Zeile gehen mit.</summary>
    public void GastZuordnen(int posNr, int gast)
    {
        if (Aktuell is not { } v) throw new InvalidOperationException("Kein offener Tisch.");
        // Guest 0 removes the assignment from the filter view, since ZeilenDesGastes(0) returns
        // all lines.
        if (gast is < 0 or > 99) throw new ArgumentException("Gastnummer 0 bis 99.");
        // Attachments follow their line to the same guest.
        foreach (var p in MitAnhang(v, new[] { posNr }))
            _vorgaenge.GastroAngaben(v, p.PosNr, gast: gast);
    }

    /// <summary>Eine Küchen-Textinformation nachträglich setzen.</summary>
    public void KuecheninfoSetzen(int posNr, string text)
    {
        if (Aktuell is not { } v) throw new InvalidOperationException("Kein offener Tisch.");
        var p = v.Positionen.SingleOrDefault(x => x.PosNr == posNr) ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        // Reported lines keep their kitchen text.
        if (p.KuecheGemeldet) throw new InvalidOperationException("Diese Zeile ist schon an die Küche gemeldet. Die Info bitte als neue Zeile oder direkt an die Küche geben.");
        _vorgaenge.GastroAngaben(v, posNr, kuecheninfo: text);
    }

    /// <summary>
    /// Die sichtbaren Zeilen eines Gastes; Gast 0 liefert alle Zeilen.
    /// </summary>
    public IReadOnlyList<Position> ZeilenDesGastes(int gast) => Aktuell is null ? [] :
        SichtbarePositionen(Aktuell).Where(p => gast == 0 || p.Gast == gast).ToList();

    /// <summary>Wählt den aktuellen Gast; die Nummer bleibt zwischen 0 (alle Gäste) und 99.</summary>
    public void GastWaehlen(int gast) => AktuellerGast = Math.Clamp(gast, 0, 99);

    /// <summary>
    /// Die am Tisch vergebenen Gastnummern, sortiert.
    /// </summary>
    public IReadOnlyList<int> Gastnummern() => Aktuell is null ? [] :
        SichtbarePositionen(Aktuell).Where(p => p.Gast is not null).Select(p => p.Gast!.Value)
                                      .Distinct().Order().ToList();

    /// <summary>
    /// Positionen (ohne Angabe alle sichtbaren) auf einen anderen Tisch umbuchen. Nach Tisch 0 gilt
    /// der Außer-Haus-Steuersatz.
    /// </summary>
    public async Task UmbuchenAufTisch(IEnumerable<int>? posNrs, int zielTisch, CancellationToken ct = default)
    {
        var quelle = Aktuell ?? throw new InvalidOperationException("Am Tisch ist nichts gebucht.");
        if (zielTisch == quelle.TischNr) throw new InvalidOperationException("Das ist derselbe Tisch.");
        var nummern = (posNrs ?? SichtbarePositionen(quelle).Select(p => p.PosNr)).ToList();
        var ziel = _vorgaenge.OffenerTisch(zielTisch)
            ?? await _vorgaenge.TischStarten(zielTisch, kellner: Kellner, ct: ct);
        await _vorgaenge.Umbuchen(quelle, nummern, ziel, Kellner,
            neueSteuer: zielTisch == 0 ? AusserHausSteuer : null, ct);
        // The target table is parked so it stays open in the background and the current table
        // remains the active one. The Id check keeps it from parking the source itself.
        if (ziel.Id != quelle.Id) _vorgaenge.Parken(ziel, true);
        // Once every line has moved away the source is no longer open, so nothing stays current.
        if (quelle.Status != VorgangStatus.Offen) _aktuell = null;          // alle Positionen weg: dieser Tisch schließt
    }

    /// <summary>
    /// Alle Positionen nach außer Haus (Tisch 0) umbuchen, den Tisch verlassen und Tisch 0 öffnen.
    /// </summary>
    public async Task AllesAusserHaus(CancellationToken ct = default)
    {
        if (TischNr == 0) throw new InvalidOperationException("Das ist schon der Außer-Haus-Tisch.");
        // An empty position list is not passed here. null means all visible lines.
        await UmbuchenAufTisch(null, 0, ct);
        var kellner = Kellner;
        await TischVerlassen(ct);
        // Table 0 is opened without the waiter ownership check and without assigning a waiter.
        TischOeffnen(0, kellner, zuordnungPruefen: false, alleTische: true);
    }

    /// <summary>Steuersatz einer Position außer Haus: der Außer-Haus-Satz des Artikels, sonst der bisherige der Position.</summary>
    private Steuerkategorie AusserHausSteuer(Position p) => p.GvTyp == GvTyp.Umsatz &&
        p.ArtikelNr is { } nr && _stamm.Artikel(nr)?.SteuerkategorieAusserHaus is { } ah ? ah : p.Steuerkategorie;

    /// <summary>
    /// Eine Position außer Haus markieren. Hat der Artikel einen eigenen Außer-Haus-Satz, wird stattdessen
    /// der Steuersatz der Zeile geändert; das geht nicht, solange sich eine andere Zeile auf sie bezieht.
    /// </summary>
    public async Task ZeileAusserHaus(int posNr, CancellationToken ct = default)
    {
        if (Aktuell is not { } v) throw new InvalidOperationException("Kein offener Tisch.");
        var p = SichtbarePositionen(v).SingleOrDefault(x => x.PosNr == posNr)
            ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        if (p.AusserHaus) return;
        var satz = AusserHausSteuer(p);
        // If the takeaway rate equals the current one, only the takeaway flag is set and the tax
        // stays unchanged.
        if (satz == p.Steuerkategorie)
        { _vorgaenge.GastroAngaben(v, posNr, ausserHaus: true); return; }
        // A discount refers to this line, and a new tax rate would leave it at the old one.
        if (SichtbarePositionen(v).Any(r => r.BezugPosNr == posNr))
            throw new InvalidOperationException(
                "Die Zeile hat einen Rabatt. Bitte den Rabatt danach neu geben: zuerst Rabatt entfernen (Storno), dann außer Haus.");
        _vorgaenge.SteuerAendern(v, posNr, satz);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Offenen Tisch-Vorgang gleicher Nummer für den Rest anlegen, falls der alte Tisch schon kassiert
    /// und geschlossen ist. Erbt Kellner und Gastanzahl.
    /// </summary>
    private async Task<Vorgang> NeuerTischVorgang(Vorgang alt, CancellationToken ct)
    {
        // A bill without a table number falls back to table 0, and a missing table waiter falls
        // back to the current one.
        var tisch = await _vorgaenge.TischStarten(alt.TischNr ?? 0, kellner: alt.TischKellner ?? Kellner, ct: ct);
        if (alt.Gaeste is { } g) _vorgaenge.GaesteSetzen(tisch, g);
        return tisch;
    }

    /// <summary>
    /// Einen Teil der Zeilen als eigene Rechnung abrechnen: die gewählten Zeilen gehen auf einen neuen
    /// Vorgang am selben Tisch über, der Rest bleibt auf dem Tisch. Sind alle Zeilen gewählt, wird ganz
    /// normal kassiert.
    /// </summary>
    public async Task EinzelabrechnungStarten(IEnumerable<int> posNrs, CancellationToken ct = default)
    {
        var tisch = Aktuell ?? throw new InvalidOperationException("Am Tisch ist nichts gebucht.");
        if (InEinzelabrechnung) throw new InvalidOperationException("Es läuft schon eine Einzelabrechnung.");
        var nummern = posNrs.ToList();
        if (nummern.Count == 0) throw new InvalidOperationException("Bitte die Zeilen des Gastes wählen.");
        // If every visible line is chosen, no separate transaction is created and the table is
        // settled as a whole.
        if (nummern.Count == SichtbarePositionen(tisch).Count) return;   // alle Zeilen: ganz normal kassieren
        var split = await _vorgaenge.TischStarten(tisch.TischNr ?? 0, kellner: Kellner, ct: ct);
        await _vorgaenge.Umbuchen(tisch, nummern, split, Kellner, ct: ct);
        // The remaining table is remembered so cancelling or leaving can move the lines back to
        // it.
        _restTisch = tisch;
        _aktuell = split;
    }

    /// <summary>Noch keine Zahlung -> zurück auf denselben Tisch. Sonst zu Ende kassieren.</summary>
    public async Task EinzelabrechnungAbbrechen(CancellationToken ct = default)
    { if (InEinzelabrechnung && Aktuell is { } split) await EinzelabrechnungZurueck(split, ct); }

    private async Task EinzelabrechnungZurueck(Vorgang split, CancellationToken ct)
    {
        if (split.Zahlungen.Count > 0)
            throw new InvalidOperationException("Es wurde schon ein Teilbetrag kassiert. Bitte zu Ende kassieren.");
        var ziel = _restTisch!;
        // Ist der Rest-Vorgang nicht mehr offen, am selben Tisch einen neuen öffnen.
        var rest = _vorgaenge.Laden(ziel.Id) is { Status: VorgangStatus.Offen } r ? r : await NeuerTischVorgang(ziel, ct);
        // This is cleared before moving, so InEinzelabrechnung no longer holds afterwards.
        _restTisch = null;
        await _vorgaenge.Umbuchen(split, SichtbarePositionen(split).Select(p => p.PosNr), rest, Kellner, ct: ct);
        _aktuell = rest;
    }

    /// <summary>
    /// Den gewählten Gast direkt abrechnen: eine Einzelabrechnung über dessen stornierbare Zeilen.
    /// </summary>
    public async Task GastFilterAbrechnen(CancellationToken ct = default)
    {
        // Without a table, a selected guest, or while already splitting, this does nothing.
        if (TischNr is null || AktuellerGast == 0 || InEinzelabrechnung) return;
        // Only cancellable lines can be moved to the separate bill.
        var nrs = ZeilenDesGastes(AktuellerGast).Where(Stornierbar).Select(p => p.PosNr).ToList();
        if (nrs.Count == 0) throw new InvalidOperationException($"Gast {AktuellerGast} hat keine Zeilen.");
        await EinzelabrechnungStarten(nrs, ct);
        // The guest filter is reset, since the current transaction now holds only that guest's
        // lines.
        AktuellerGast = 0;
    }
}
