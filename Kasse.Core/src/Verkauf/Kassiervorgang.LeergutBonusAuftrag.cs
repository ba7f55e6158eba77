/*
 * Extends the checkout session with deposit returns, coupon and bonus-point discounts, voucher and
 * direct-debit payments, cash-back card payments, single-purpose goods vouchers, and parking a
 * receipt as an order with down payments. Most booking methods create the current transaction on
 * first use (`Aktuell ??= NeuerVorgang`) and book positions through `_vorgaenge`. The payment
 * methods that close a transaction do so through `AbschliessenWennBezahlt`, and only once nothing
 * is left open. `BonusEinloesen` records redeemed points on the transaction, and
 * `BonusNachAbschluss` later books earned points minus redeemed ones. Down payments are split
 * across tax categories by `AuftragJeKategorie` and `Aufteilen`.
 */
using Kasse.Core.Geld;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Verkauf;

public sealed partial class Kassiervorgang
{
    /// Waagen-Etiketten: den PLU zur Stammnummer suchen, mit und ohne führende Null.
    private ArtikelStamm? WaagenArtikel(string plu)
    {
        // The untrimmed code is tried first, then without leading zeros, so "000123" falls back to
        // "123". An all-zero PLU trims to empty and is skipped by the length check. Only active
        // articles are returned.
        var trimmed = plu.TrimStart('0');
        foreach (var kandidat in new[] { plu, trimmed })
            if (kandidat.Length > 0 && _stamm.Artikel(kandidat) is { Aktiv: true } a) return a;
        return null;
    }

    /// <summary>Steuerfreie Verkäufe: Artikel werden ohne Mehrwertsteuer (netto) gebucht.</summary>
    public bool UstFrei { get; set; }

    /// <summary>
    /// Returns the article and price unchanged unless tax-free mode applies. Otherwise it returns a
    /// net copy and the net price, which is then non-null even when the input price was null.
    /// </summary>
    private (Artikel, long?) SteuerfreiUmrechnen(Artikel a, long? preis)
    {
        // Nur Artikel mit Steuersatz werden auf netto umgerechnet.
        if (UstFrei && a.Steuerkategorie is not (Steuerkategorie.NullOderNichtSteuerbar or Steuerkategorie.Steuerfrei)
            && a.GvTyp == GvTyp.Umsatz)
        {
            // Basis points: 1900 stands for 19 %, so a 1190-cent gross price becomes 1190 × 10000
            // / 11900 = 1000 cents net. An explicit price takes precedence over the article's
            // gross price.
            var satz = _vorgaenge.SteuersatzFuer(a.Steuerkategorie).SatzBasispunkte;
            var netto = (long)Math.Round((preis ?? a.VkBruttoCent) * 10000m / (10000 + satz), MidpointRounding.AwayFromZero);
            // The copy is marked `Steuerfrei`, which the condition above excludes, so a second
            // call will not reduce the price again.
            return (a with { Steuerkategorie = Steuerkategorie.Steuerfrei, VkBruttoCent = netto, Bontext = a.Bontext + " (steuerfrei)" }, netto);
        }
        return (a, preis);
    }

    /// <summary>Leergut an der Kasse annehmen: der Betrag wird als Pfandrückzahlung (Menge 1)
    /// gebucht.</summary>
    public async Task<Position> LeergutBuchen(long betragCent, string bediener, CancellationToken ct = default,
        Steuerkategorie steuerkategorie = Steuerkategorie.Allgemein)
    {
        // Zero or negative amounts are rejected. The amount is negated below so the position
        // lowers the receipt total.
        if (betragCent <= 0) throw new ArgumentException("Bitte den Leergutbetrag eingeben.");
        Aktuell ??= await NeuerVorgang(bediener, ct);
        return _vorgaenge.PositionBuchen(Aktuell, new Artikel(LeergutNummer, "Leergut", -betragCent, steuerkategorie, "Stk", GvTyp.PfandRueckzahlung),
            1m);
    }

    /// <summary>Leergut nach Sorte: Anzahl mal Pfandbetrag der Sorte als Pfandrückzahlung.</summary>
    public async Task<Position> LeergutSorteBuchen(Leergutsorte sorte, int anzahl, string bediener, CancellationToken ct = default)
    {
        if (anzahl <= 0) throw new ArgumentException("Anzahl muss positiv sein.");
        if (sorte.Cent <= 0) throw new ArgumentException("Pfandbetrag der Sorte fehlt.");
        Aktuell ??= await NeuerVorgang(bediener, ct);
        // The unit price is the sort's deposit amount negated, and the quantity is the count. Both
        // were checked positive above, so the position always reduces the total.
        return _vorgaenge.PositionBuchen(Aktuell, new Artikel(LeergutNummer, "Leergut " + sorte.Text, -sorte.Cent,
            sorte.Steuerkategorie, "Stk", GvTyp.PfandRueckzahlung), anzahl);
    }

    /// <summary>Leergutbon (13 Ziffern, beginnt mit 98 oder 99): der Betrag in Cent steht in den
    /// Stellen 8 bis 12; sonst null.</summary>
    public static long? LeergutbonBetrag(string code)
        => code.Length == 13 && code.All(char.IsDigit) && (code.StartsWith("98") || code.StartsWith("99"))
            && long.TryParse(code.Substring(7, 5), out var betrag)
                ? betrag : null;

    /// <summary>Bonrabatt per Rabattcoupon (Code) einlösen.</summary>
    public IReadOnlyList<Position> CouponEinloesen(string code, DateOnly heute)
    {
        // The checks run in a fixed order: unknown, inactive, expired, no open receipt, minimum
        // spend not reached. The expiry date itself is still valid, because only a later day
        // fails.
        var def = _stamm.Rabattcoupon(code) ?? throw new InvalidOperationException($"Coupon {code} ist unbekannt.");
        if (!def.Aktiv)
            throw new InvalidOperationException($"Coupon {def.Bezeichnung} ist nicht mehr gültig.");
        if (def.GueltigBis is { } bis && heute > bis)
            throw new InvalidOperationException($"Coupon {def.Bezeichnung} ist am {bis:dd.MM.yyyy} abgelaufen.");
        if (Aktuell is null) throw new InvalidOperationException("Bitte zuerst die Artikel buchen, dann den Coupon.");
        // The minimum spend is compared against the current receipt total before the discount is
        // added. The coupon's percentage or fixed amount is passed on unchanged.
        if (SummeCent < def.MindestumsatzCent)
            throw new InvalidOperationException("Der Coupon gilt ab " + Betrag.AlsAnzeige(def.MindestumsatzCent) + " € Einkauf.");
        return RabattBon(def.Prozent, def.BetragCent);
    }

    /// <summary>Gutschein eines fremden Ausstellers als unbare Zahlung erfassen, höchstens der
    /// offene Betrag.</summary>
    public async Task<Vorgang?> FremdgutscheinZahlen(string name, long betragCent, CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Es ist noch nichts gebucht.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Bitte angeben, welcher Gutschein es ist.");
        // The amount is capped at the open balance, so a voucher worth more than the receipt only
        // covers what is open. The trimmed name goes into the payment text.
        _vorgaenge.ZahlungErfassen(v, Zahlart.Unbar, Math.Min(betragCent, v.OffenCent), "Gutschein " + name.Trim());
        return await AbschliessenWennBezahlt(v, ct);
    }

    /// <summary>Den offenen Betrag per SEPA-Lastschrift vom gewählten Kunden einziehen (IBAN und
    /// Mandatsreferenz nötig).</summary>
    public async Task<Vorgang?> SepaLastschrift(CancellationToken ct = default)
    {
        // Both an IBAN and a mandate reference must be present. The whole open amount is
        // collected, so the transaction normally closes right after.
        var v = Aktuell ?? throw new InvalidOperationException("Es ist noch nichts gebucht.");
        var kunde = Kunde ?? throw new InvalidOperationException("Für eine Lastschrift bitte zuerst den Kunden wählen.");
        if (string.IsNullOrWhiteSpace(kunde.Iban) || string.IsNullOrWhiteSpace(kunde.Mandatsreferenz))
            throw new InvalidOperationException("Für " + kunde.Anzeige + " fehlen IBAN oder Mandatsreferenz.");
        _vorgaenge.ZahlungErfassen(v, Zahlart.Unbar, v.OffenCent, "SEPA-Lastschrift " + kunde.Mandatsreferenz);
        return await AbschliessenWennBezahlt(v, ct);
    }

    /// <summary>Bargeldauszahlung mit EC- oder Kreditkarte.</summary>
    public async Task<Vorgang?> KarteMitBargeld(Zahlart art, long bargeldCent, CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Es ist noch nichts gebucht.");
        // Only EC or credit card is accepted; the cash-back handling itself is done by
        // `_vorgaenge.KarteMitBargeld`.
        if (art is not (Zahlart.ECKarte or Zahlart.Kreditkarte))
            throw new ArgumentException("Bargeldauszahlung nur mit Karte.");
        _vorgaenge.KarteMitBargeld(v, art, bargeldCent);
        return await AbschliessenWennBezahlt(v, ct);
    }

    /// <summary>
    /// Returns null while any amount is open, leaving the transaction current. Otherwise it awaits
    /// the close, clears `Aktuell` so the next booking starts a fresh transaction, and then runs
    /// the post-close step.
    /// </summary>
    private async Task<Vorgang?> AbschliessenWennBezahlt(Vorgang v, CancellationToken ct)
    {
        if (v.OffenCent != 0) return null;
        await _vorgaenge.Abschliessen(v, ct);
        Aktuell = null;
        NachAbschluss(v);
        return v;
    }

    /// <summary>Bonuspunkte des Kunden am Bon einlösen, höchstens die Bonsumme; liefert den
    /// Rabatt in Cent.</summary>
    public long BonusEinloesen(long punkte)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Bitte zuerst die Artikel buchen.");
        var kunde = Kunde ?? throw new InvalidOperationException("Bitte zuerst den Kunden wählen.");
        var einstellungen = _stamm.KassenEinstellungen();
        // A points-per-euro setting of zero is treated as the bonus system being switched off.
        if (einstellungen.BonusPunkteJeEuro == 0)
            throw new InvalidOperationException("Das Bonussystem ist ausgeschaltet (Einstellungen → Kassenbetrieb).");
        var vorhanden = _stamm.Bonuspunkte(kunde.Nummer);
        // The requested points must be positive and at most the customer's balance.
        if (punkte <= 0 || punkte > vorhanden)
            throw new InvalidOperationException($"{kunde.Anzeige} hat {vorhanden} Punkte.");
        // The discount is capped at the receipt total. The point count is then recomputed rounding
        // up, so a part-point still costs a whole point. Example at 2 cents per point: 500 points
        // requested with a 995-cent total gives 995 cents discount and (995 + 1) / 2 = 498 points.
        var einloesebar = Math.Min(punkte * einstellungen.BonusCentJePunkt, SummeCent);
        punkte = (einloesebar + einstellungen.BonusCentJePunkt - 1) / einstellungen.BonusCentJePunkt;
        RabattBon(null, einloesebar);
        // Stores the recomputed point count, not the requested one, on the transaction.
        _vorgaenge.BonusSetzen(v, punkte);
        return einloesebar;
    }

    /// <summary>Nach dem Abschluss die Bonuspunkte des Kunden buchen: Punkte je volle Euro
    /// Warenumsatz, abzüglich eingelöster Punkte. Bezieht sich der Bon auf einen anderen, werden
    /// dessen Punkte zurückgerechnet.</summary>
    private void BonusNachAbschluss(Vorgang v)
    {
        var kundeNr = v.KundeNr;
        // Receipts without a customer earn and redeem nothing.
        if (kundeNr is null) return;
        var einstellungen = _stamm.KassenEinstellungen();
        // Only sales and discount positions count as goods revenue; deposits, vouchers and down
        // payments are left out.
        var warenCent = v.Positionen.Where(static x => x.GvTyp is GvTyp.Umsatz or GvTyp.Rabatt).Sum(static x => x.BruttoCent);
        // For a receipt that refers to another one, the referenced receipt's earnings are reversed
        // and its redeemed points returned. Example at 1 point per euro: an original of 4599 cents
        // earned 45 points and redeemed 10, so 10 − 45 = −35 is booked.
        if (v.ReferenzVorgangId is { } refId)
        {
            var original = _vorgaenge.Laden(refId);
            var alt = einstellungen.BonusPunkteJeEuro == 0 || original is null ? 0
                : Math.Max(0, original.Positionen.Where(static x => x.GvTyp is GvTyp.Umsatz or GvTyp.Rabatt).Sum(static x => x.BruttoCent))
                  / 100 * einstellungen.BonusPunkteJeEuro;
            _stamm.BonusBuchen(kundeNr, (original?.BonusEingeloest ?? 0) - alt, v.BonNr, v.BedienerId);
        }
        else
        {
            // Integer division counts only whole euros: 4599 cents gives 45 × points-per-euro.
            // Negative revenue earns zero. The booking is earned minus redeemed and can be
            // negative.
            var netto = einstellungen.BonusPunkteJeEuro == 0 ? 0 : Math.Max(0, warenCent) / 100 * einstellungen.BonusPunkteJeEuro;
            _stamm.BonusBuchen(kundeNr, netto - v.BonusEingeloest, v.BonNr, v.BedienerId);
        }
    }
}

public sealed partial class Kassiervorgang
{
    /// <summary>Gescannten Barcode auf eine Kundenkarte prüfen und den Kunden setzen;
    /// null, wenn der Code keine Kundenkarte ist.</summary>
    public async Task<Kunde?> KundenkarteScannen(string code, string bediener, CancellationToken ct = default)
    {
        var kunde = _stamm.KundeZurKarte(code);
        // A code that is not a customer card leaves the current customer untouched.
        if (kunde is null) return null;
        await KundeSetzen(kunde.Nummer, bediener, ct);
        return kunde;
    }

    /// <summary>Warengutschein verkaufen: gebucht als Einzweckgutschein zum Preis des Artikels;
    /// die Gutscheinnummer steht in der Artikelnummer der Position und muss neu sein.</summary>
    public async Task<Position> WarengutscheinVerkaufen(ArtikelStamm artikel, string nummer, string bediener,
        CancellationToken ct = default)
    {
        // A blank number gets a generated one. Uniqueness is checked only against stored vouchers.
        nummer = string.IsNullOrWhiteSpace(nummer) ? NeueGutscheinNummer() : nummer.Trim();
        if (_stamm.Gutschein(nummer) is not null)
            throw new InvalidOperationException("Gutschein " + nummer + " gibt es schon.");
        Aktuell ??= await NeuerVorgang(bediener, ct);
        // The article number combines prefix, voucher number, "|" and the goods article number.
        // `WarengutscheinEinloesen` matches on prefix plus number plus "|" to find a voucher
        // already on the receipt. The price is the article's current gross price.
        return _vorgaenge.PositionBuchen(Aktuell, new Artikel(WarengutscheinPrefix + nummer + "|" + artikel.Nummer,
            "Warengutschein " + nummer + ": " + artikel.Bezeichnung, artikel.VkBruttoCent, artikel.Steuerkategorie,
            "Stk", GvTyp.EinzweckgutscheinKauf));
    }

    /// <summary>Warengutschein einlösen: den Artikel zum Gutscheinwert buchen und mit einer
    /// Einlöse-Position in gleicher Höhe ausgleichen.</summary>
    public async Task WarengutscheinEinloesen(string nummer, string bediener, CancellationToken ct = default)
    {
        var g = _stamm.Gutschein(nummer.Trim()) ?? throw new InvalidOperationException("Gutschein " + nummer + " ist unbekannt.");
        if (g.ArtikelNr is null)
            throw new InvalidOperationException(nummer + " ist kein Warengutschein. Bitte „Gutschein einlösen“ verwenden.");
        // A voucher is refused if it is blocked or has no remaining value.
        if (g.Gesperrt || g.RestCent <= 0)
            throw new InvalidOperationException("Warengutschein " + nummer + " ist bereits eingelöst oder gesperrt.");
        // Prevents booking the same goods voucher twice on one receipt.
        if (Aktuell is { } vorher && SichtbarePositionen(vorher)
            .Any(p => p.ArtikelNr?.StartsWith(WarengutscheinPrefix + g.Nummer + "|", StringComparison.Ordinal) == true))
            throw new InvalidOperationException("Dieser Warengutschein ist schon auf dem Bon.");
        var artikel = _stamm.Artikel(g.ArtikelNr) ?? throw new InvalidOperationException("Artikel " + g.ArtikelNr + " des Gutscheins gibt es nicht mehr.");
        // The goods are booked at the voucher's stored value rather than the current article
        // price.
        var buchung = await ArtikelBuchenAsync(artikel, 1m, bediener, g.WertCent, ct);
        // The offsetting position uses the booked position's actual gross amount and tax category,
        // so the pair nets to zero even if booking changed the amount.
        _vorgaenge.PositionBuchen(Aktuell, new Artikel(WarengutscheinPrefix + g.Nummer + "|" + artikel.Nummer,
            "Warengutschein " + g.Nummer + " eingelöst", -buchung.BruttoCent, buchung.Steuerkategorie,
            "Stk", GvTyp.EinzweckgutscheinEinloesung));
    }
}

/// <summary>Aufträge: die Artikel des Bons werden als Auftrag abgelegt und der Bon ohne Zahlung
/// abgebrochen; Anzahlungen werden je Steuerkategorie gebucht.</summary>
public sealed partial class Kassiervorgang
{
    /// <summary>
    /// Only sales positions with an article number and positive quantity are carried over. The unit
    /// price includes active discounts spread over the quantity: 3 items at 900 cents with a −90
    /// discount give 810 / 3 = 270 cents each. A receipt with payments is refused, and the receipt
    /// is cancelled, not paid.
    /// </summary>
    public async Task<Auftrag> AlsAuftragAblegen(string name, DateOnly? termin, string? notiz,
        CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Es ist nichts gebucht.");
        if (v.Zahlungen.Count > 0)
            throw new InvalidOperationException("Der Bon hat schon Zahlungen.");
        var positionen = SichtbarePositionen(v)
            .Where(static p => p.GvTyp == GvTyp.Umsatz && p.ArtikelNr is not null && p.Menge > 0)
            .Select(p => new AuftragPosition(p.ArtikelNr!, p.Text, p.Menge,
                p.Menge == 0 ? 0 : (long)Math.Round(
                    (p.BruttoCent + AktiveRabatte(v, p.PosNr).Sum(static r => r.BruttoCent)) / p.Menge,
                    MidpointRounding.AwayFromZero), p.Zusatztext))
            .ToList();
        var auftrag = _stamm.AuftragSpeichern(new Auftrag { KundeNr = v.KundeNr, Name = name, Termin = termin, Notiz = notiz, Positionen = positionen }, null);
        // Cancellation is awaited before `Aktuell` is cleared, so a failed cancellation leaves the
        // receipt current.
        await _vorgaenge.Abbrechen(v, $"Als Auftrag {auftrag.Nr} abgelegt", ct);
        Aktuell = null;
        return auftrag;
    }

    /// <summary>Anzahlung auf einen offenen Auftrag buchen, aufgeteilt nach den Steuerkategorien
    /// der Auftragsartikel; je Kategorie eine Position mit der Auftragsnummer als Herkunft und Zusatztext.</summary>
    public async Task<IReadOnlyList<Position>> AnzahlungBuchen(long auftragNr, long betragCent, string bediener,
        CancellationToken ct = default)
    {
        var auftrag = _stamm.Auftrag(auftragNr) ?? throw new InvalidOperationException($"Auftrag {auftragNr} ist unbekannt.");
        if (auftrag.Status != AuftragStatus.Offen)
            throw new InvalidOperationException("Der Auftrag ist erledigt.");
        // The new amount plus all earlier down payments may not exceed the order total.
        if (betragCent <= 0 || (auftrag.AnzahlungCent + betragCent) > auftrag.SummeCent)
            throw new ArgumentException("Die Anzahlung ist höher als der Auftrag.");
        Aktuell ??= await NeuerVorgang(bediener, ct);
        var positionen = new List<Position>();
        // One position is booked per tax category share, each carrying the order number as origin
        // and extra text.
        foreach (var (kat, anteil) in Aufteilen(betragCent, AuftragJeKategorie(auftrag)))
            positionen.Add(_vorgaenge.PositionBuchen(Aktuell,
                new Artikel(AnzahlungNummer, $"Anzahlung Auftrag {auftragNr}", anteil, kat, "", GvTyp.Anzahlungseinstellung),
                herkunft: auftragNr.ToString(), zusatztext: auftragNr.ToString()));
        return positionen;
    }

    /// <summary>Summe der Auftragsartikel je Steuerkategorie; Artikel, die es nicht mehr gibt,
    /// zählen zur allgemeinen Kategorie.</summary>
    private Dictionary<Steuerkategorie, long> AuftragJeKategorie(Auftrag a)
        => a.Positionen.GroupBy(p => _stamm.Artikel(p.ArtikelNr)?.Steuerkategorie ?? Steuerkategorie.Allgemein)
            .ToDictionary(g => g.Key, g => g.Sum(static p => (long)Math.Round(p.Menge * p.EinzelpreisCent, MidpointRounding.AwayFromZero)));

    /// <summary>Einen Betrag im Verhältnis zu den Anteilen je Steuerkategorie verteilen, Rundungsrest
    /// auf den größten Anteil; Anteile ohne Betrag fallen heraus. Ganz ohne Anteile landet der
    /// Betrag voll in der allgemeinen Kategorie.</summary>
    private static List<(Steuerkategorie Kategorie, long Betrag)> Aufteilen(long betrag, IReadOnlyDictionary<Steuerkategorie, long> anteile)
    {
        // Shares of zero or less are dropped, and the largest share comes first so it absorbs the
        // rounding rest.
        var teile = anteile.Where(static x => x.Value > 0).OrderByDescending(static x => x.Value).ToList();
        // Without any positive share, the whole amount goes to the general category.
        if (teile.Count == 0) return [(Steuerkategorie.Allgemein, betrag)];
        var gesamt = teile.Sum(static x => x.Value);
        // Example: 1000 cents over shares 2000 and 1000 gives 667 and 333. For 100 cents over
        // three equal shares, each gets 33.
        var verteilt = teile.Select(x => (x.Key, Betrag: (long)Math.Round((decimal)betrag * x.Value / gesamt, MidpointRounding.AwayFromZero))).ToList();
        // The difference to the exact total is added to the largest share, so 33 + 33 + 33 becomes
        // 34 + 33 + 33 and the parts always sum to the input.
        verteilt[0] = (verteilt[0].Key, verteilt[0].Betrag + betrag - verteilt.Sum(static t => t.Betrag));
        // Parts that rounded to zero are removed, so the result can have fewer entries than there
        // are categories.
        return verteilt.Where(static t => t.Betrag != 0).ToList();
    }
}
