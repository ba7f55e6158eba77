/*
 * Handles the special cases of a checkout session: rescuing and handing over a table, interim
 * receipts, vouchers and stored-value cards, customers, invoices and paying them, a second price
 * and scale barcodes. Most public methods check the open transaction `Aktuell` and then book a
 * position with a specific `GvTyp` through `_vorgaenge`. Voucher balances and open items are not
 * changed while a receipt is open. They are changed in `NachAbschluss`, which reads each position
 * of a closed receipt by its `GvTyp` and sign, and a negative sign undoes an earlier effect. For
 * this reason `Rechnung` and `TischRetten` call `NachAbschluss` only after closing or reversing.
 */
using System.Security.Cryptography;
using Kasse.Core.Fiskal;
using Kasse.Core.Geld;
using Kasse.Core.Steuer;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Verkauf;

public sealed partial class Kassiervorgang
{
    /// <summary>Tisch retten: den letzten abgerechneten Beleg des Tisches
    /// nachstornieren und seine Positionen in einen neuen offenen
    /// Tischvorgang übernehmen.</summary>
    public async Task<Vorgang> TischRetten(CancellationToken ct = default)
    {
        // A table must be chosen and must be free, because the rescued items go into a new
        // transaction that becomes `Aktuell`.
        var tisch = TischNr ?? throw new InvalidOperationException("Bitte zuerst einen Tisch wählen.");
        if (Aktuell is not null)
            throw new InvalidOperationException("Der Tisch ist noch offen. Tisch retten geht nur bei einem freien Tisch.");
        // Only the most recent settled receipt of this table can be rescued. If there is none, the
        // method stops before anything is reversed.
        var alt = _vorgaenge.LetzterBelegDesTisches(tisch)
            ?? throw new InvalidOperationException($"Für {tisch} gibt es keinen abgerechneten Beleg.");
        var storno = await _vorgaenge.Nachstorno(alt.Id, Kellner, ct);
        // The reversal goes through the same master-data bookkeeping as any closed receipt.
        // `NachAbschluss` acts only if the reversal is closed and is not a training receipt.
        NachAbschluss(storno);
        var vorgang = await _vorgaenge.TischStarten(tisch, Kellner, ct);
        // The guest count of the old receipt is carried over to the new table transaction.
        if (alt.Gaeste is { } g)
            _vorgaenge.GaesteSetzen(vorgang, g);
        // Maps old position numbers to new ones, so that a copied discount or add-on points to the
        // copy of its base line. For example, old 3 becomes new 1, so old 4 with reference 3 gets
        // reference 1. A reference whose target was not copied first becomes null.
        var alteZuNeuePos = new Dictionary<int, int>();
        // Only sales, deposit and discount lines are copied. Payments, vouchers and invoice lines
        // of the old receipt stay behind.
        foreach (var p in SichtbarePositionen(alt).Where(
                     p => p.GvTyp is GvTyp.Umsatz or GvTyp.Pfand or GvTyp.Rabatt))
        {
            var neuerBezug = p.BezugPosNr is { } b && alteZuNeuePos.TryGetValue(b, out var nb) ? (int?)nb : null;
            // Rebooks each line with its old unit price, gross amount, discount and tax rate, plus
            // a text naming the old receipt number. A missing article number becomes an empty
            // string.
            var neu = _vorgaenge.PositionBuchen(vorgang,
                new Artikel(p.ArtikelNr ?? "", p.Text, p.EinzelpreisCent, p.Steuerkategorie,
                            p.Einheit, p.GvTyp, p.Rabattfaehig),
                p.Menge, p.EinzelpreisCent, neuerBezug, p.RabattProzent,
                $"Bon {alt.BonNr}", p.BruttoCent, p.SteuersatzId);
            // The mapping is recorded right after booking, so later lines in the loop can use it.
            alteZuNeuePos[p.PosNr] = neu.PosNr;
            // Copies the guest number, with 0 when none was set, the kitchen note and the
            // take-away flag.
            _vorgaenge.GastroAngaben(vorgang, neu.PosNr, p.Gast ?? 0, p.Kuecheninfo ?? "",
                true, p.AusserHaus, false, true);
        }
        // The new transaction becomes current only after every line has been copied.
        Aktuell = vorgang;
        return vorgang;
    }

    /// <summary>Den offenen Tisch an einen anderen Kellner übergeben.</summary>
    public void TischUebergeben(string neuerKellner)
    {
        // A handover needs an open transaction. The current waiter is passed along with the new
        // one.
        var a = Aktuell ?? throw new InvalidOperationException("Am Tisch ist nichts gebucht.");
        _vorgaenge.TischKellnerSetzen(a, neuerKellner, Kellner);
    }

    /// <summary>Zwischenbon für den offenen Tisch signieren.</summary>
    public Task<TseTransaktion> ZwischenbonSignieren(CancellationToken ct = default)
        => _vorgaenge.ZwischenbonSignieren(
            Aktuell ?? throw new InvalidOperationException("Am Tisch ist nichts gebucht."), Kellner, ct);

    /// <summary>Die gewählten Positionen samt ihrer Anhänge und aller Positionen,
    /// die sich auf eine gewählte Position beziehen.</summary>
    private static IEnumerable<Position> MitAnhang(Vorgang v, IEnumerable<int> posNrs)
    {
        // The result has three parts: the chosen lines, their attachments from `Anhaenge`, and any
        // visible line whose reference points into that enlarged set. Deeper chains are not
        // followed.
        var positionen = SichtbarePositionen(v);
        var gewaehlt = posNrs.ToHashSet();
        // `ToList` fixes the starting lines before `gewaehlt` grows. Without it, the lazy filter
        // would also pick up attachments that were added during the loop.
        foreach (var zuZiehen in positionen.Where(p => gewaehlt.Contains(p.PosNr)).ToList())
            foreach (var a in Anhaenge(v, zuZiehen))
                gewaehlt.Add(a.PosNr);
        return positionen.Where(p => gewaehlt.Contains(p.PosNr)
            || p.BezugPosNr is { } b && gewaehlt.Contains(b));
    }

    /// <summary>Mehrzweckgutschein verkaufen.</summary>
    public async Task<Position> GutscheinVerkaufen(long wertCent, string nummer, string bediener,
        CancellationToken ct = default)
        => await GutscheinVerkaufenAsync(nummer, wertCent, false, bediener, ct);

    /// <summary>Wertkarte aufladen; eine Nummer, die es noch nicht gibt, wird als
    /// neue Wertkarte verkauft.</summary>
    public async Task<Position> WertkarteAufladen(long betragCent, string nummer, string bediener,
        CancellationToken ct = default)
    {
        // A blank number is rejected before any lookup.
        if (string.IsNullOrWhiteSpace(nummer))
            throw new ArgumentException("Bitte die Kartennummer scannen.");
        // An existing number must be an unblocked stored-value card. A number that is not found
        // continues and is sold as a new card.
        if (_stamm.Gutschein(nummer.Trim()) is { } vorhanden && (!vorhanden.Wertkarte || vorhanden.Gesperrt))
            throw new InvalidOperationException(nummer + " ist keine aufladbare Wertkarte.");
        return await GutscheinVerkaufenAsync(nummer, betragCent, true, bediener, ct);
    }

    /// <summary>
    /// Builds a 12-digit number from a cryptographic random generator. It accepts a number only if
    /// the first digit is not 0 and no voucher with that number exists. After 20 failed tries it
    /// gives up.
    /// </summary>
    private string NeueGutscheinNummer()
    {
        for (int versuch = 0; versuch < 20; versuch++)
        {
            var n = string.Concat(Enumerable.Range(0, 12).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
            if (n[0] != '0' && _stamm.Gutschein(n) is null)
                return n;
        }
        throw new InvalidOperationException("Es konnte keine freie Gutscheinnummer erzeugt werden.");
    }

    /// <summary>Restbetrag des Gutscheins abzüglich dessen, was im offenen Bon
    /// bereits mit ihm eingelöst ist.</summary>
    public long GutscheinVerfuegbar(string nummer)
    {
        // Unknown or blocked vouchers throw, so a caller never gets a balance for them.
        var g = _stamm.Gutschein(nummer) ?? throw new InvalidOperationException($"Gutschein {nummer} ist unbekannt.");
        if (g.Gesperrt)
            throw new InvalidOperationException($"Gutschein {nummer} ist gesperrt.");
        // Redemption lines carry negative gross amounts, so the negated sum is the amount already
        // set aside in this receipt. For example, a rest of 5000 with a line of −2000 leaves 3000.
        // With no open receipt nothing is subtracted.
        var abgeschrieben = Aktuell is { } offen
            ? -SichtbarePositionen(offen).Where(p => p.ArtikelNr == GutscheinPrefix + g.Nummer
                  && p.GvTyp == GvTyp.MehrzweckgutscheinEinloesung).Sum(p => p.BruttoCent)
            : 0L;
        return g.RestCent - abgeschrieben;
    }

    /// <summary>Gutschein einlösen: eine Zahlungsposition im laufenden Bon,
    /// höchstens bis zum verfügbaren Rest und zum offenen Betrag.</summary>
    /// <param name="betragCent">Einzulösender Betrag; ohne Angabe der ganze Restbestand.</param>
    public Position GutscheinEinloesen(string nummer, long? betragCent)
    {
        // Redeeming needs an open receipt that still has an amount due.
        var vorgang = Aktuell ?? throw new InvalidOperationException(
            "Bitte zuerst die Artikel buchen, dann den Gutschein einlösen.");
        var verfuegbar = GutscheinVerfuegbar(nummer);
        if (verfuegbar <= 0)
            throw new InvalidOperationException($"Gutschein {nummer} ist bereits vollständig eingelöst.");
        if (vorgang.OffenCent <= 0)
            throw new InvalidOperationException("Es ist nichts mehr offen.");
        // Takes the smallest of three values: the requested amount (unlimited if none is given),
        // the voucher's available rest, and the open amount. For example, no request, 3000
        // available and 1800 open gives 1800. A request of zero or less ends up at most 0 and is
        // rejected.
        var einzulösen = Math.Min(Math.Min(betragCent ?? long.MaxValue, verfuegbar), vorgang.OffenCent);
        if (einzulösen <= 0)
            throw new ArgumentException("Bitte einen Betrag größer 0 angeben.");
        // The amount is booked as a negative price with zero tax. The voucher's stored rest drops
        // only when `NachAbschluss` adds this negative amount.
        return _vorgaenge.PositionBuchen(vorgang, new Artikel(GutscheinPrefix + nummer.Trim(),
            "Gutschein " + nummer.Trim() + " eingelöst", -einzulösen,
            Steuerkategorie.NullOderNichtSteuerbar, "Stk",
            GvTyp.MehrzweckgutscheinEinloesung, Rabattfaehig: false));
    }

    /// <summary>
    /// Null when there is no open transaction or no customer has been set on it.
    /// </summary>
    public Kunde? Kunde => Aktuell?.KundeNr is { } n ? _stamm.Kunde(n) : null;

    public async Task KundeSetzen(string? kundeNr, string bediener, CancellationToken ct = default)
    {
        // A given number must belong to an active customer. A null number clears the customer.
        if (kundeNr is not null && _stamm.Kunde(kundeNr) is not { Aktiv: true })
            throw new InvalidOperationException($"Kunde {kundeNr} ist unbekannt.");
        // Clearing with no open transaction returns at once, so no empty transaction is created.
        if (Aktuell is null && kundeNr is null)
            return;
        // Setting a customer opens a transaction first if none is open.
        Aktuell ??= await NeuerVorgang(bediener, ct);
        _vorgaenge.KundeSetzen(Aktuell, kundeNr);
    }

    /// <summary>Rechnung: den offenen Betrag als Forderung gegen den gewählten
    /// Kunden buchen und den Bon abschließen; fällig wird sie nach dem
    /// Zahlungsziel des Kunden.</summary>
    public async Task<Vorgang> Rechnung(CancellationToken ct = default)
    {
        // An invoice needs an open receipt, a selected customer with invoice payment allowed, and
        // a positive amount due.
        var v = Aktuell ?? throw new InvalidOperationException("Es ist noch nichts gebucht.");
        var kunde = Kunde ?? throw new InvalidOperationException("Für eine Rechnung bitte zuerst den Kunden wählen.");
        if (!kunde.RechnungErlaubt)
            throw new InvalidOperationException(
                $"Für {kunde.Anzeige} ist Zahlung per Rechnung nicht freigegeben.");
        if (v.OffenCent <= 0)
            throw new InvalidOperationException("Auf Rechnung geht nur ein positiver offener Betrag.");
        // Takes the next value of the counter named "rechnung" and the year the receipt was
        // opened. For example, 7 gives R<year>-00007, and values above 99999 simply get more
        // digits.
        var rechnungsNr = RechnungsnummerFormat(_stamm.NaechsteNummer("rechnung"), v.EroeffnetUtc);
        // The whole open amount is booked negatively as a new receivable, which brings the amount
        // due to zero. The invoice number goes along with the position.
        _vorgaenge.PositionBuchen(v,
            new Artikel(RechnungNummer, "Auf Rechnung " + rechnungsNr, -v.OffenCent,
                Steuerkategorie.NullOderNichtSteuerbar, "",
                GvTyp.Forderungsentstehung, false),
            1, null, null, null, rechnungsNr);
        // The receipt is closed first, because `NachAbschluss` ignores receipts that are not
        // closed. It then creates the open item from this position.
        await _vorgaenge.Abschliessen(v, ct);
        Aktuell = null;
        NachAbschluss(v);
        return v;
    }

    /// <summary>Rechnungsnummer aus Jahr und laufender Nummer, z. B. R2026-00001.</summary>
    public static string RechnungsnummerFormat(long laufend, DateTimeOffset datum)
        => $"R{datum.Year}-{laufend:00000}";

    /// <summary>Forderung kassieren: Zahlung auf eine offene Rechnung im laufenden
    /// Bon. Mit Betrag eine Teilzahlung, ohne Betrag der ganze noch offene Rest.</summary>
    public async Task<Position> ForderungKassieren(string rechnungsNr, long? betragCent, string bediener,
        CancellationToken ct = default)
    {
        // The invoice must exist as an open item.
        var op = _stamm.OffenerPosten(rechnungsNr)
            ?? throw new InvalidOperationException($"Rechnung {rechnungsNr} ist unbekannt.");
        // Payments for the same invoice already in this receipt are counted against what is still
        // open. For example, 10000 open with 4000 already booked leaves 6000.
        var schonImBon = Aktuell is { } laufend
            ? SichtbarePositionen(laufend).Where(p => p.GvTyp == GvTyp.Forderungsaufloesung
                  && p.Herkunft == op.RechnungsNr).Sum(p => p.BruttoCent)
            : 0L;
        var offen = op.OffenCent - schonImBon;
        if (offen <= 0)
            throw new InvalidOperationException($"Rechnung {op.RechnungsNr} ist bereits bezahlt.");
        // With no amount given, the whole remainder is paid. Amounts of zero or less, or above the
        // remainder, are rejected.
        var betrag = betragCent ?? offen;
        if (betrag <= 0 || betrag > offen)
            throw new ArgumentException($"Betrag: höchstens {Betrag.AlsAnzeige(offen)} €.");
        // Opens a receipt if needed, and gives it the invoice's customer unless a customer is
        // already set.
        Aktuell ??= await NeuerVorgang(bediener, ct);
        if (Aktuell.KundeNr is null)
            _vorgaenge.KundeSetzen(Aktuell, op.KundeNr);
        // The payment is booked positive with the invoice number as origin. `NachAbschluss` adds
        // it to the open item's paid amount.
        return _vorgaenge.PositionBuchen(Aktuell,
            new Artikel(RechnungNummer, "Zahlung Rechnung " + op.RechnungsNr, betrag,
                Steuerkategorie.NullOderNichtSteuerbar, "",
                GvTyp.Forderungsaufloesung, false), herkunft: op.RechnungsNr);
    }

    private void NachAbschluss(Vorgang v)
    {
        // Training receipts and receipts that are not closed change no master data.
        if (v.Training || v.Status != VorgangStatus.Abgeschlossen)
            return;
        // The closing time, or the opening time if there is none, is used to stamp every voucher
        // and payment movement.
        var zeitpunkt = v.AbgeschlossenUtc ?? v.EroeffnetUtc;
        BonusNachAbschluss(v);
        AuftraegeNachAbschluss(v);
        // Sums quantities per article over all sales lines. Net zero, such as 2 booked and 2
        // cancelled, reports nothing.
        foreach (var g in v.Positionen.Where(p => p.GvTyp == GvTyp.Umsatz && p.ArtikelNr is not null)
                                      .GroupBy(p => p.ArtikelNr!))
        {
            var menge = g.Sum(p => p.Menge);
            if (menge != 0)
                _stamm.Verkauft(g.Key, menge);
        }
        // Gutscheine und offene Posten nachführen; Positionen mit umgekehrtem
        // Vorzeichen sind Stornos und nehmen die Wirkung zurück
        foreach (var p in SichtbarePositionen(v))
        {
            switch (p.GvTyp)
            {
                case GvTyp.MehrzweckgutscheinKauf when p.ArtikelNr is { } nr:
                {
                    // The voucher number is the article number without the voucher prefix.
                    var nummer = nr[GutscheinPrefix.Length..];
                    var gs = _stamm.Gutschein(nummer);
                    // A negative sale undoes a purchase. A card loses value and rest, with the
                    // rest floored at 0: value 5000 and rest 3000 with −4000 gives 1000 and 0. A
                    // plain voucher gets rest 0 and is blocked.
                    if (p.BruttoCent < 0)
                    {
                        if (gs is not null)
                            _stamm.GutscheinSchreiben(gs with
                            {
                                WertCent = gs.Wertkarte ? gs.WertCent + p.BruttoCent : gs.WertCent,
                                RestCent = gs.Wertkarte ? Math.Max(0L, gs.RestCent + p.BruttoCent) : 0L,
                                Gesperrt = !gs.Wertkarte || gs.Gesperrt,
                                Bewegungen = gs.Bewegungen.Append(new GutscheinBewegung(zeitpunkt, v.BonNr, p.BruttoCent)).ToList()
                            }, v.BedienerId);
                    }
                    else if (gs is { Wertkarte: true })
                        _stamm.GutscheinSchreiben(gs with
                        {
                            WertCent = gs.WertCent + p.BruttoCent,
                            RestCent = gs.RestCent + p.BruttoCent,
                            Bewegungen = gs.Bewegungen.Append(new GutscheinBewegung(zeitpunkt, v.BonNr, p.BruttoCent)).ToList()
                        }, v.BedienerId);
                    else
                        _stamm.GutscheinSchreiben(new Gutschein
                        {
                            Nummer = nummer, WertCent = p.BruttoCent, RestCent = p.BruttoCent, AusgegebenUtc = zeitpunkt,
                            BonNr = v.BonNr, Wertkarte = p.Text.StartsWith("Wertkarte", StringComparison.Ordinal)
                        }, v.BedienerId);
                    break;
                }
                case GvTyp.EinzweckgutscheinKauf
                    when p.ArtikelNr is { } nr && nr.StartsWith(WarengutscheinPrefix, StringComparison.Ordinal):
                {
                    // After the prefix, the part before '|' is the voucher number. An optional
                    // second part is the article the voucher is tied to.
                    var teile = nr[WarengutscheinPrefix.Length..].Split('|');
                    if (p.BruttoCent < 0)
                    {
                        // Undoing a single-purpose voucher sale zeroes and blocks that voucher.
                        if (_stamm.Gutschein(teile[0]) is { } gs)
                            _stamm.GutscheinSchreiben(gs with
                            {
                                RestCent = 0,
                                Gesperrt = true,
                                Bewegungen = gs.Bewegungen.Append(new GutscheinBewegung(zeitpunkt, v.BonNr, p.BruttoCent)).ToList()
                            }, v.BedienerId);
                    }
                    else
                        _stamm.GutscheinSchreiben(new Gutschein
                        {
                            Nummer = teile[0], WertCent = p.BruttoCent, RestCent = p.BruttoCent, AusgegebenUtc = zeitpunkt,
                            BonNr = v.BonNr, ArtikelNr = teile.Length > 1 ? teile[1] : null
                        }, v.BedienerId);
                    break;
                }
                case GvTyp.EinzweckgutscheinEinloesung
                    when p.ArtikelNr is { } nr && nr.StartsWith(WarengutscheinPrefix, StringComparison.Ordinal):
                {
                    // A single-purpose voucher is all or nothing. A redemption sets the rest to 0,
                    // and its reversal (positive) restores the full value.
                    if (_stamm.Gutschein(nr[WarengutscheinPrefix.Length..].Split('|')[0]) is { } gs)
                        _stamm.GutscheinSchreiben(gs with
                        {
                            RestCent = p.BruttoCent > 0 ? gs.WertCent : 0,
                            Bewegungen = gs.Bewegungen.Append(new GutscheinBewegung(zeitpunkt, v.BonNr, p.BruttoCent)).ToList()
                        }, v.BedienerId);
                    break;
                }
                case GvTyp.Forderungsentstehung when p.Herkunft is { } rechnungsNr:
                {
                    // A positive amount undoes an invoice and lowers the open item's amount by
                    // that sum.
                    if (p.BruttoCent > 0)
                    {
                        if (_stamm.OffenerPosten(rechnungsNr) is { } op)
                            _stamm.OffenenPostenSchreiben(op with { BetragCent = op.BetragCent - p.BruttoCent }, v.BedienerId);
                    }
                    else
                    {
                        // A negative amount creates the open item. The due date is the closing
                        // date plus the customer's payment terms, or 14 days by default: −12000
                        // with 30 days gives 12000 due 30 days later.
                        var zielTage = (v.KundeNr is { } kundeNr ? _stamm.Kunde(kundeNr)?.ZahlungszielTage : null) ?? 14;
                        _stamm.OffenenPostenSchreiben(new OffenerPosten
                        {
                            RechnungsNr = rechnungsNr, KundeNr = v.KundeNr ?? "", BonNr = v.BonNr ?? 0, VorgangId = v.Id,
                            DatumUtc = zeitpunkt, Faellig = DateOnly.FromDateTime(zeitpunkt.UtcDateTime).AddDays(zielTage),
                            BetragCent = -p.BruttoCent
                        }, v.BedienerId);
                    }
                    break;
                }
                case GvTyp.MehrzweckgutscheinEinloesung when p.ArtikelNr is { } nr:
                {
                    // Adding the negative redemption lowers the rest, and a reversal with a
                    // positive amount raises it again.
                    if (_stamm.Gutschein(nr[GutscheinPrefix.Length..]) is { } gs)
                        _stamm.GutscheinSchreiben(gs with
                        {
                            RestCent = gs.RestCent + p.BruttoCent,
                            Bewegungen = gs.Bewegungen.Append(new GutscheinBewegung(zeitpunkt, v.BonNr, p.BruttoCent)).ToList()
                        }, v.BedienerId);
                    break;
                }
                case GvTyp.Forderungsaufloesung when p.Herkunft is { } rechnungsNr:
                {
                    // Payments add to the paid amount and reversals subtract from it. Each
                    // movement is kept in `Zahlungen`.
                    if (_stamm.OffenerPosten(rechnungsNr) is { } op)
                        _stamm.OffenenPostenSchreiben(op with
                        {
                            BezahltCent = op.BezahltCent + p.BruttoCent,
                            Zahlungen = op.Zahlungen.Append(new GutscheinBewegung(zeitpunkt, v.BonNr, p.BruttoCent)).ToList()
                        }, v.BedienerId);
                    break;
                }
            }
        }
    }

    public bool Preisliste2 { get; set; }

    /// <summary>Zweiten Preis setzen: die Zeile stornieren und den Artikel zu
    /// seinem zweiten Bruttopreis neu buchen.</summary>
    public async Task<Position> Vk2Setzen(int posNr, CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        // The position number must match exactly one visible line.
        var alt = SichtbarePositionen(v).SingleOrDefault(p => p.PosNr == posNr) ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        var artikel = alt.ArtikelNr is { } artikelNr ? _stamm.Artikel(artikelNr) : null;
        // The article must have a second gross price.
        var vk2 = artikel?.Vk2BruttoCent
            ?? throw new InvalidOperationException($"Für „{alt.Text}“ ist kein zweiter Preis hinterlegt.");
        // Only plain sales lines without an origin that may still be cancelled qualify.
        if (alt.GvTyp != GvTyp.Umsatz || alt.Herkunft is not null || !Stornierbar(alt))
            throw new InvalidOperationException("Bei dieser Zeile geht das nicht.");
        // The line is cancelled first and then rebooked with the same quantity at the second
        // price, as a new line.
        await Stornieren(posNr, ct);   // erst stornieren, dann zum zweiten Preis neu buchen
        return await ArtikelBuchenAsync(artikel!, alt.Menge, v.BedienerId, vk2, ct);
    }

    /// <summary>Waagen-Code buchen: mit Preis als ein Stück zu diesem Preis,
    /// sonst nach Gewicht zum Kilopreis des Artikels.
    /// Kein Waagen-Code erkannt → null.</summary>
    public async Task<Position?> WaageBuchen(string code, KassenEinstellungen e, string bediener, CancellationToken ct = default)
    {
        // A code that the settings do not read as a scale code returns null, so the caller can
        // treat it in another way.
        if (e.WaageLesen(code) is not { } lesung)
            return null;
        var artikel = WaagenArtikel(lesung.Plu)
            ?? throw new InvalidOperationException($"Waagen-Artikel {lesung.Plu} ist nicht angelegt.");
        // A code that carries a price books one piece at that price, which must be positive.
        if (lesung.PreisCent is { } preis)
        {
            if (preis <= 0)
                throw new InvalidOperationException("Der Waagen-Code enthält keinen Preis.");
            return await ArtikelBuchenAsync(artikel, 1, bediener, preis, ct);
        }
        // Otherwise the weight must be present. Grams become kilograms, for example 1250 g becomes
        // 1.25 kg.
        decimal kg = lesung.Gramm!.Value / 1000m;
        if (kg <= 0)
            throw new InvalidOperationException("Der Waagen-Code enthält kein Gewicht.");
        // Weight-based booking uses the article's own price as the per-kilo price, so that price
        // must be positive.
        if (artikel.VkBruttoCent <= 0)
            throw new InvalidOperationException($"Für „{artikel.Bezeichnung}“ fehlt der Kilopreis.");
        return await ArtikelBuchenAsync(artikel, kg, bediener, null, ct);
    }
}
