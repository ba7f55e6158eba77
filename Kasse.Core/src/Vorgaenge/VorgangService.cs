/*
 * Runs a till transaction (Vorgang) from opening through lines, payments and the final close or
 * abort, and adds table, kitchen and transfer handling on top of it. Most public mutators first
 * check that the Vorgang is still open, then change it, save it through _speicher and write a
 * journal event. Closing and aborting both go through Beenden: Signieren finishes the TSE
 * transaction, and only then is a receipt number assigned under a lock inside one store
 * transaction. Every start and finish call to the TSE goes through TseAufruf, which retries,
 * checks the transaction status and keeps the shared outage state
 * (TseAusfallSeit/TseAusfallUrsache) that later calls read. Kitchen orders and interim receipts
 * are signed as separate TSE transactions and collected on the Vorgang.
 */
using Kasse.Core.Fiskal;
using Kasse.Core.Geld;
using Kasse.Core.Journal;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;

namespace Kasse.Core.Vorgaenge;

/// <summary>
/// Verwaltet Kassiervorgänge: Positionen, Zahlungen, Abschluss und TSE-Signatur.
/// </summary>
public sealed partial class VorgangService
{
    /// <summary>
    /// Shared by both retry loops. Signieren makes at most two passes, and the second runs only
    /// after the TSE reported the transaction unknown. TseAufruf loops while versuch &lt;= this
    /// value, so with 2 it makes up to three calls: versuch 0, 1 and 2.
    /// </summary>
    public const int TseWiederholungen = 2;

    /// <summary>
    /// Passed with every TSE start and finish call and copied onto each new Vorgang, including the
    /// orphan and helper Vorgänge created for TSE-only work.
    /// </summary>
    private readonly string _kasseSeriennummer;
    /// <summary>
    /// Start and finish calls are wrapped in TseAufruf. OffeneTransaktionen (in Wiederanlauf) and
    /// TransactionStatus (inside TseAufruf) are called directly.
    /// </summary>
    private readonly IFiscalProvider _tse;
    private readonly Journal.Journal _journal;
    private readonly IVorgangSpeicher _speicher;
    private readonly Steuertabelle _steuern;
    private readonly IZeitgeber _zeit;

    /// <summary>
    /// Only stores the collaborators; nothing is read or contacted until a method is called.
    /// </summary>
    public VorgangService(string kasseSeriennummer, IFiscalProvider tse, Journal.Journal journal,
        IVorgangSpeicher speicher, Steuertabelle steuern, IZeitgeber zeit)
    {
        _kasseSeriennummer = kasseSeriennummer;
        _tse = tse;
        _journal = journal;
        _speicher = speicher;
        _steuern = steuern;
        _zeit = zeit;
    }

    /// <summary>Bonnummern werden nacheinander vergeben.</summary>
    private readonly SemaphoreSlim _bonNrSperre = new(1, 1);

    /// <summary>Beginn des laufenden TSE-Ausfalls.</summary>
    public DateTimeOffset? TseAusfallSeit { get; private set; }
    /// <summary>
    /// Derived from TseAusfallSeit. While true, TseAufruf makes a single attempt without retries
    /// and Wiederanlauf skips reconciling open TSE transactions.
    /// </summary>
    public bool TseAusgefallen => TseAusfallSeit is not null;
    /// <summary>
    /// Set together with TseAusfallSeit in AusfallBeginnen and cleared in AusfallBeenden. Beenden
    /// and BestellungTse use it as fallback error text.
    /// </summary>
    public string? TseAusfallUrsache { get; private set; }

    /// <summary>
    /// TseAufruf returns null instead of throwing on timeout or unreachability. In that case
    /// TseStart stays null and Signieren starts the transaction later, at close.
    /// </summary>
    public async Task<Vorgang> Starten(string bedienerId, bool training = false,
        Guid? referenz = null, CancellationToken ct = default, bool tseSofort = true)
    {
        var v = new Vorgang
        {
            KasseSeriennummer = _kasseSeriennummer,
            BedienerId = bedienerId,
            Training = training,
            ReferenzVorgangId = referenz,
            EroeffnetUtc = _zeit.JetztUtc,
        };
        // TischStarten passes false, so a table opened over a long time holds no running TSE
        // transaction until it is closed.
        if (tseSofort)
            v.TseStart = await TseAufruf(() => _tse.StartTransaction(v.TseClientTxId,
                _kasseSeriennummer, ct), v, ct);

        // Saved whether or not the TSE start succeeded. The journal entry then carries null for
        // the transaction number and start time.
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.VorgangGestartet, new
        {
            v.Id, v.Training, v.ReferenzVorgangId,
            TseClientTxId = v.TseClientTxId,
            TransaktionsNummer = v.TseStart?.TransaktionsNummer,
            StartZeit = v.TseStart?.StartZeit,
        }, bedienerId);
        return v;
    }

    /// <summary>Position buchen, wahlweise mit abweichendem Preis oder
    /// abweichendem Steuersatz derselben Kategorie.</summary>
    public Position PositionBuchen(Vorgang v, Artikel artikel, decimal menge = 1,
        long? abweichenderPreisCent = null, int? bezugPosNr = null,
        decimal? rabattProzent = null, string? herkunft = null,
        long? bruttoCent = null, int? steuersatzId = null, string? zusatztext = null)
    {
        // A zero quantity is rejected, but negative quantities pass and produce a negative line.
        PruefeOffen(v);
        if (menge == 0) throw new ArgumentException("Menge darf nicht 0 sein.");
        // A price override replaces the article's gross unit price; the line total below is still
        // computed from quantity times this unit price.
        var brutto = abweichenderPreisCent ?? artikel.VkBruttoCent;
        // Steuersatz aus dem Artikelstamm — es sei denn, es wurde ein anderer
        // Satz derselben Kategorie gewählt.
        Steuersatz steuersatz;
        // The chosen rate is taken only if its id exists in the table and belongs to the article's
        // own category. An unknown id or a rate of another category silently falls back to the
        // category's current rate.
        if (steuersatzId is int sid
            && _steuern.Saetze.FirstOrDefault(s => s.Id == sid) is { } gewaehlt
            && gewaehlt.Kategorie == artikel.Steuerkategorie)
        {
            steuersatz = gewaehlt;
        }
        else
        {
            steuersatz = _steuern.Fuer(artikel.Steuerkategorie, _zeit.JetztUtc);
        }
        // Lines are only ever appended, so Count + 1 keeps numbers dense and unique: a Vorgang
        // with 3 lines gets PosNr 4. Sofortstorno, Nachstorno, Umbuchen and SteuerAendern number
        // the same way.
        var position = new Position
        {
            PosNr = v.Positionen.Count + 1,
            ArtikelNr = artikel.Nummer,
            Text = artikel.Bontext,
            Menge = menge,
            Einheit = artikel.Einheit,
            EinzelpreisCent = brutto,
            BruttoCent = Betrag.Positionsbetrag(menge, brutto),
            Steuerkategorie = steuersatz.Kategorie,
            SteuersatzId = steuersatz.Id,
            SatzBasispunkte = steuersatz.SatzBasispunkte,
            SteuerKennzeichen = steuersatz.Kennzeichen,
            GvTyp = artikel.GvTyp,
            Rabattfaehig = artikel.Rabattfaehig,
            BezugPosNr = bezugPosNr,
            RabattProzent = rabattProzent,
            Herkunft = herkunft,
            Zusatztext = zusatztext,
        };
        // Ein übergebener Bruttobetrag ersetzt den berechneten.
        if (bruttoCent is { } explizit)
            position = new Position
            {
                PosNr = position.PosNr,
                ArtikelNr = position.ArtikelNr,
                Text = position.Text,
                Menge = position.Menge,
                Einheit = position.Einheit,
                EinzelpreisCent = position.EinzelpreisCent,
                BruttoCent = explizit,
                Steuerkategorie = position.Steuerkategorie,
                SteuersatzId = position.SteuersatzId,
                SatzBasispunkte = position.SatzBasispunkte,
                SteuerKennzeichen = position.SteuerKennzeichen,
                GvTyp = position.GvTyp,
                Rabattfaehig = position.Rabattfaehig,
                BezugPosNr = position.BezugPosNr,
                RabattProzent = position.RabattProzent,
                Herkunft = position.Herkunft,
            };
        // Appended only after the optional gross override, so the stored and journaled line
        // carries the final amount. The journal flag records whether a price override was used.
        v.Positionen.Add(position);
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.PositionGebucht,
            new { v.Id, Position = position, AbweichenderPreis = abweichenderPreisCent is not null }, v.BedienerId);
        return position;
    }

    /// <summary>Sofortstorno: neue negative Position mit Bezug auf die
    /// stornierte Position.</summary>
    public Position Sofortstorno(Vorgang v, int posNr)
    {
        PruefeOffen(v);
        // The target must exist and must not itself be a storno line (StorniertPosNr set), so a
        // cancellation cannot be cancelled again this way.
        var ziel = v.Positionen.SingleOrDefault(p => p.PosNr == posNr && p.StorniertPosNr is null)
                   ?? throw new InvalidOperationException($"Position {posNr} nicht gefunden.");
        // Each line can be cancelled only once. Any existing line pointing back at posNr via
        // StorniertPosNr blocks a second storno.
        if (v.Positionen.Any(p => p.StorniertPosNr == posNr))
            throw new InvalidOperationException($"Position {posNr} ist bereits storniert.");
        // Negates quantity and gross but keeps the unit price, so the pair nets to zero per tax
        // category. Example: 2 × 350 = 700 becomes −2 and −700.
        var storno = new Position
        {
            PosNr = v.Positionen.Count + 1,
            ArtikelNr = ziel.ArtikelNr,
            Text = "Storno " + ziel.Text,
            Menge = -ziel.Menge,
            Einheit = ziel.Einheit,
            EinzelpreisCent = ziel.EinzelpreisCent,
            BruttoCent = -ziel.BruttoCent,
            Steuerkategorie = ziel.Steuerkategorie,
            SteuersatzId = ziel.SteuersatzId,
            SatzBasispunkte = ziel.SatzBasispunkte,
            SteuerKennzeichen = ziel.SteuerKennzeichen,
            GvTyp = ziel.GvTyp,
            StorniertPosNr = posNr,
            Rabattfaehig = ziel.Rabattfaehig,
            BezugPosNr = ziel.BezugPosNr,
            RabattProzent = ziel.RabattProzent,
            Herkunft = ziel.Herkunft,
        };
        v.Positionen.Add(storno);
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.Sofortstorno, new { VorgangId = v.Id, storno.Text, storno.BruttoCent }, v.BedienerId);
        return storno;
    }

    /// <summary>
    /// Current rate for the category at the clock's present time; used by Umbuchen and
    /// SteuerAendern when rebooking lines.
    /// </summary>
    public Steuersatz SteuersatzFuer(Steuerkategorie k) => _steuern.Fuer(k, _zeit.JetztUtc);

    public Zahlung ZahlungErfassen(Vorgang v, Zahlart art, long betragCent, string? bezeichnung)
    {
        PruefeOffen(v);
        // This overload is only for named non-cash payments. Cash goes through the three-argument
        // overload, which handles change.
        if (art == Zahlart.Bar) throw new ArgumentException("Bezeichnete Zahlungen sind unbar.");
        // Allows only positive amounts up to the open amount. With 1250 open, 1 to 1250 is
        // accepted, so no change arises and a negative or zero open amount rejects every payment.
        if (betragCent <= 0 || betragCent > v.OffenCent)
            throw new InvalidOperationException("Der Betrag muss zwischen 0 und dem offenen Betrag liegen.");
        var z = new Zahlung { Zahlart = art, BetragCent = betragCent, Bezeichnung = bezeichnung };
        v.Zahlungen.Add(z);
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.ZahlungErfasst, new { v.Id, Zahlung = z, v.RueckgeldCent }, v.BedienerId);
        return z;
    }

    /// <summary>Kartenzahlung mit Bargeldauszahlung („cash back"): die Karte wird
    /// um den offenen Betrag plus Auszahlung belastet, die Auszahlung als
    /// negative Barzahlung gebucht.</summary>
    public void KarteMitBargeld(Vorgang v, Zahlart art, long bargeldCent)
    {
        // Card charge plus cash-back payout is booked as two payments that together equal the open
        // amount.
        PruefeOffen(v);
        if (bargeldCent <= 0) throw new ArgumentException("Bitte einen Auszahlungsbetrag angeben.");
        // Only a positive open amount is accepted, so cash back cannot be attached to a refund or
        // to an already settled Vorgang.
        if (v.OffenCent <= 0)
            throw new InvalidOperationException("Bargeldauszahlung nur bei einem offenen Betrag.");
        // Example: 2000 open with 5000 paid out gives a card payment of 7000 and a cash payment of
        // −5000, which together net to 2000.
        var karte = new Zahlung { Zahlart = art, BetragCent = v.OffenCent + bargeldCent };
        var bar = new Zahlung
        {
            Zahlart = Zahlart.Bar, BetragCent = -bargeldCent, Bezeichnung = "Bargeldauszahlung",
        };
        v.Zahlungen.Add(karte);
        v.Zahlungen.Add(bar);
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.ZahlungErfasst,
            new { v.Id, Zahlung = karte, Bargeld = bar }, v.BedienerId);
    }

    public Zahlung ZahlungErfassen(Vorgang v, Zahlart art, long betragCent)
    {
        PruefeOffen(v);
        // The open amount is read once, before the payment is added, and every comparison below
        // uses this value.
        long offen = v.OffenCent;
        if (betragCent == 0) throw new ArgumentException("Betrag darf nicht 0 sein.");
        // Signs must match: a refund with a negative open amount is paid with a negative amount.
        // When nothing is open, Math.Sign(0) is 0, so any non-zero payment is rejected here.
        if (Math.Sign(betragCent) != Math.Sign(offen))
            throw new InvalidOperationException("Zahlbetrag passt nicht zum offenen Betrag.");

        Zahlung zahlung;
        // Compared by magnitude so the rule works for both sales and refunds.
        if (Math.Abs(betragCent) > Math.Abs(offen))
        {
            // Überzahlung: Rückgeld. Unbare Zahlungen sind genau zu buchen.
            if (art != Zahlart.Bar)
                throw new InvalidOperationException("Unbare Zahlung höher als der offene Betrag.");
            // Only the open amount is booked as paid; the tendered sum is kept in GegebenCent.
            // Example: 1730 open with 2000 tendered books 1730 and sets RueckgeldCent to 270; for
            // a refund, −500 open with −1000 gives −500.
            zahlung = new Zahlung { Zahlart = art, BetragCent = offen, GegebenCent = betragCent };
            v.RueckgeldCent = betragCent - offen;
        }
        else
        {
            // A partial or exact payment. GegebenCent is kept only for cash, and RueckgeldCent is
            // left as it was.
            zahlung = new Zahlung { Zahlart = art, BetragCent = betragCent, GegebenCent = art == Zahlart.Bar ? betragCent : null };
        }
        v.Zahlungen.Add(zahlung);
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.ZahlungErfasst, new { v.Id, Zahlung = zahlung, v.RueckgeldCent }, v.BedienerId);
        return zahlung;
    }

    public async Task<Vorgang> Abschliessen(Vorgang v, CancellationToken ct = default)
    {
        PruefeOffen(v);
        // A Vorgang whose lines were all cancelled still has lines and can be closed. Only one
        // with no lines at all must be aborted instead.
        if (v.Positionen.Count == 0)
            throw new InvalidOperationException("Leerer Vorgang kann nicht abgeschlossen werden. Bitte abbrechen.");
        // Closing requires a fully settled amount. Rounding, change and cash back are all handled
        // when payments are recorded, so nothing is adjusted here.
        if (v.OffenCent != 0)
            throw new InvalidOperationException("Es sind noch " + Betrag.AlsAnzeige(v.OffenCent) + " € offen.");
        // Training receipts are still signed and numbered in Beenden, but under their own receipt
        // type.
        if (v.Training)
            v.Belegtyp = Belegtyp.AVTraining;
        // Built before signing; the same string goes to the TSE and into the journal entry, so
        // both record identical data.
        string processData = ProcessDataFuer(v, mitZahlungen: true);
        await Beenden(v, processData, VorgangStatus.Abgeschlossen, Ereignisse.VorgangAbgeschlossen, ct);
        return v;
    }

    public IReadOnlyList<Vorgang> Abgeschlossene(int anzahl)
    {
        // Takes the receipts numbered after (last − anzahl), newest first. With a last number of
        // 120 and anzahl 10, the store is asked for those after 110; Math.Max keeps the start at 0
        // when anzahl exceeds the count.
        long letzte = _speicher.LetzteBonNr();
        return _speicher.AbgeschlosseneNachBonNr(Math.Max(0, letzte - anzahl))
            .OrderByDescending(v => v.BonNr).ToList();
    }

    public Vorgang? LetzterAbgeschlossener()
    {
        long letzte = _speicher.LetzteBonNr();
        // 0 means no receipt number has been assigned yet.
        if (letzte == 0) return null;
        // Asks the store for receipts after last − 1, which covers the last number, and takes the
        // final entry.
        return _speicher.AbgeschlosseneNachBonNr(letzte - 1).LastOrDefault();
    }

    public async Task<Vorgang> Abbrechen(Vorgang v, string grund, CancellationToken ct = default)
    {
        PruefeOffen(v);
        // Aborting is blocked once money is recorded, so an aborted receipt never carries
        // payments; its process data is built without them below.
        if (v.Zahlungen.Count > 0)
            throw new InvalidOperationException("Vorgang mit erfassten Zahlungen kann nicht abgebrochen werden. Zahlungen zuerst zurückbuchen.");
        v.Belegtyp = Belegtyp.AVBelegabbruch;
        string processData = ProcessDataFuer(v, mitZahlungen: false);
        await Beenden(v, processData, VorgangStatus.Abgebrochen, Ereignisse.VorgangAbgebrochen, ct, grund);
        return v;
    }

    /// <summary>Nachstorno: abgeschlossener Beleg mit allen Positionen und
    /// Zahlungen negiert, mit Bezug auf den Ursprungsbeleg.</summary>
    public async Task<Vorgang> Nachstorno(Guid ursprungId, string bedienerId, CancellationToken ct = default)
    {
        // A storno is allowed only once per real closed receipt. Aborted earlier storno attempts
        // that reference the original do not block a new one, but any closed referencing Vorgang
        // does.
        var ursprung = _speicher.Laden(ursprungId)
                       ?? throw new InvalidOperationException("Ursprungsbeleg nicht gefunden.");
        if (ursprung.Status != VorgangStatus.Abgeschlossen || ursprung.Training)
            throw new InvalidOperationException("Nur abgeschlossene Echtbelege können nachträglich storniert werden.");
        if (_speicher.Referenzierend(ursprungId).Any(x => x.Status == VorgangStatus.Abgeschlossen))
            throw new InvalidOperationException("Dieser Beleg wurde bereits storniert.");

        // Opened like a normal sale with an immediate TSE start, and linked to the original
        // through ReferenzVorgangId.
        var storno = await Starten(bedienerId, referenz: ursprungId, ct: ct);
        // Lines are copied directly instead of through PositionBuchen, keeping the original tax
        // rate rather than today's. They are renumbered 1..n in list order, so when the original
        // is numbered 1..n, as the append methods here produce, copied StorniertPosNr and
        // BezugPosNr still point at the matching lines.
        foreach (var p in ursprung.Positionen)
        {
            storno.Positionen.Add(new Position
            {
                PosNr = storno.Positionen.Count + 1,
                ArtikelNr = p.ArtikelNr,
                Text = p.Text,
                Menge = -p.Menge,
                Einheit = p.Einheit,
                EinzelpreisCent = p.EinzelpreisCent,
                BruttoCent = -p.BruttoCent,
                Steuerkategorie = p.Steuerkategorie,
                SteuersatzId = p.SteuersatzId,
                SatzBasispunkte = p.SatzBasispunkte,
                SteuerKennzeichen = p.SteuerKennzeichen,
                GvTyp = p.GvTyp,
                StorniertPosNr = p.StorniertPosNr,
                BezugPosNr = p.BezugPosNr,
                Herkunft = p.Herkunft,
                AusserHaus = p.AusserHaus,
            });
        }
        // Payments are negated without GegebenCent, so the storno receipt shows no tendered amount
        // or change.
        foreach (var z in ursprung.Zahlungen)
        {
            storno.Zahlungen.Add(new Zahlung
            {
                Zahlart = z.Zahlart, BetragCent = -z.BetragCent, Waehrung = z.Waehrung, Bezeichnung = z.Bezeichnung,
            });
        }
        storno.KundeNr = ursprung.KundeNr;
        storno.TischNr = ursprung.TischNr;
        // One save and one journal entry cover all the copied lines and payments, instead of one
        // per line.
        _speicher.Speichern(storno);
        _journal.Schreiben(Ereignisse.PositionGebucht,
            new { storno.Id, StornoVonVorgang = ursprungId, storno.Positionen, storno.Zahlungen }, bedienerId);
        // The original closed with nothing open, so its negated lines and payments balance as well
        // and Abschliessen can pass its zero-open check.
        return await Abschliessen(storno, ct);
    }

    /// <summary>GV-Vorgang ohne Artikelstamm (Geldbewegung, Differenz Soll/Ist).</summary>
    public async Task<Vorgang> Geldbewegung(GvTyp typ, long betragCent, string grund,
        string bedienerId, CancellationToken ct = default)
    {
        // Only GV types that move money without goods are accepted; other types are rejected
        // before any TSE transaction is started.
        if (typ is not (GvTyp.Privateinlage or GvTyp.Privatentnahme or GvTyp.Anfangsbestand
                   or GvTyp.DifferenzSollIst or GvTyp.Geldtransit or GvTyp.Einzahlung
                   or GvTyp.Auszahlung or GvTyp.TrinkgeldAN))
            throw new ArgumentException($"{typ} ist keine Geldbewegung.");
        var v = await Starten(bedienerId, ct: ct);
        // An ad-hoc article is used instead of the article master: empty number, the reason as
        // text, the given amount as price and the zero/non-taxable category.
        var artikel = new Artikel("", grund, betragCent, Steuerkategorie.NullOderNichtSteuerbar,
            "Stk", typ, Rabattfaehig: true);
        PositionBuchen(v, artikel);
        // A cash payment with the same signed amount as the booked line, so that, with a matching
        // line total, nothing stays open for Abschliessen.
        ZahlungErfassen(v, Zahlart.Bar, betragCent);
        return await Abschliessen(v, ct);
    }

    /// <summary>Wiederanlauf nach Programmende.</summary>
    public async Task<int> Wiederanlauf(CancellationToken ct = default)
    {
        // Counts Vorgänge ended here: aborted unpaid sales plus orphan TSE transactions that were
        // finished.
        int anzahl = 0;
        // Unpaid, unparked Vorgänge without a table are aborted, which signs them. Unpaid,
        // unparked tables are parked. Paid or already parked Vorgänge are left open.
        foreach (var v in _speicher.Offene())
        {
            // Offene Tische bleiben über den Neustart hinaus bestehen und werden
            // geparkt; Vorgänge mit Zahlungen bleiben offen.
            if (v.Zahlungen.Count == 0 && !v.Geparkt && v.TischNr is null)
            {
                await Abbrechen(v, "Wiederanlauf nach Programmende", ct);
                anzahl++;
            }
            else if (v.TischNr is not null && !v.Geparkt && v.Zahlungen.Count == 0)
            {
                Parken(v, true);
            }
        }

        // During an outage the TSE is not asked for open transactions; the local cleanup above has
        // still run.
        if (TseAusgefallen) return anzahl;
        IReadOnlyList<TseTransaktion> offene;
        // Only unreachability starts an outage and ends the restart early; any other exception
        // from the TSE propagates to the caller.
        try { offene = await _tse.OffeneTransaktionen(ct); }
        catch (TseNichtErreichbarException e)
        {
            AusfallBeginnen(e.Ursache);
            return anzahl;
        }
        // Queried again after the aborts above, so it holds only the Vorgänge that are still open,
        // with their current client transaction ids.
        var offeneTxIds = _speicher.Offene().Select(v => v.TseClientTxId).ToHashSet();
        // Each TSE transaction with no open Vorgang behind it is finished as an empty aborted
        // receipt. It gets its own receipt number, no lines, no payments and no operator.
        foreach (var tx in offene.Where(t => !offeneTxIds.Contains(t.ClientTxId)))
        {
            // Verwaiste Transaktion (z. B. nach Kassenabsturz):
            // nachträglich beenden, eigener Bon ohne Zahlungen.
            var waise = new Vorgang
            {
                KasseSeriennummer = _kasseSeriennummer,
                EroeffnetUtc = tx.StartZeit, TseClientTxId = tx.ClientTxId, TseStart = tx,
                Belegtyp = Belegtyp.AVBelegabbruch,
            };
            // An abort receipt with empty tax sums and no payments.
            string processData = ProcessDataBuilder.Kassenbeleg("AVBelegabbruch",
                new Dictionary<Steuerkategorie, long>(), []);
            await Beenden(waise, processData, VorgangStatus.Abgebrochen, Ereignisse.VorgangAbgebrochen,
                ct, grund: "Hängende TSE-Transaktion beim Wiederanlauf beendet");
            // Written after Beenden's own journal entry so the restart log links the client
            // transaction id to the resulting receipt number and signature counter.
            _journal.Schreiben(Ereignisse.WiederanlaufTransaktionBeendet,
                new { tx.ClientTxId, waise.TseAbschluss?.TransaktionsNummer, waise.TseAbschluss?.SignaturZaehler, waise.BonNr });
            anzahl++;
        }
        return anzahl;
    }

    // ---- Zusatztext zu einer Position setzen ---------------------------------
    public void ZusatztextSetzen(Vorgang v, int posNr, string? text)
    {
        PruefeOffen(v);
        // The lookup covers all lines, including storno lines.
        var p = v.Positionen.SingleOrDefault(x => x.PosNr == posNr)
                ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        // Blank or whitespace-only text clears the note to null; anything else is stored trimmed.
        p.Zusatztext = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.ZusatztextGesetzt, new { v.Id, PosNr = posNr, Zusatztext = p.Zusatztext }, v.BedienerId);
    }

    public void Parken(Vorgang v, bool parken)
    {
        PruefeOffen(v);
        // Used both to park (true) and to resume (false); the journal event differs accordingly.
        v.Geparkt = parken;
        _speicher.Speichern(v);
        _journal.Schreiben(parken ? Ereignisse.BonGeparkt : Ereignisse.BonFortgesetzt,
            new { v.Id, v.SummeCent }, v.BedienerId);
    }

    public void BonusSetzen(Vorgang v, long punkte)
    {
        PruefeOffen(v);
        // Replaces any earlier value rather than adding to it.
        v.BonusEingeloest = punkte;
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.ZusatztextGesetzt, new { v.Id, Punkte = punkte }, v.BedienerId);
    }

    /// <summary>
    /// Parked tables are left out, including those parked by Wiederanlauf; the oldest parked
    /// receipt comes first.
    /// </summary>
    public IReadOnlyList<Vorgang> Geparkte() =>
        _speicher.Offene().Where(v => v.Geparkt && v.TischNr is null)
            .OrderBy(v => v.EroeffnetUtc).ToList();

    public Vorgang? Laden(Guid id) => _speicher.Laden(id);

    public void KundeSetzen(Vorgang v, string? kundeNr)
    {
        PruefeOffen(v);
        // Null clears the customer.
        v.KundeNr = kundeNr;
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.KundeZugeordnet, new { v.Id, KundeNr = kundeNr }, v.BedienerId);
    }

    /// <summary>
    /// Receipt numbers start at 1, so non-positive numbers return null without asking the store.
    /// Otherwise the store is asked for receipts after bonNr − 1 and the exact match is picked.
    /// </summary>
    public Vorgang? NachBonNr(long bonNr) =>
        bonNr > 0
            ? _speicher.AbgeschlosseneNachBonNr(bonNr - 1).FirstOrDefault(x => x.BonNr == bonNr)
            : null;

    public IReadOnlyList<Vorgang> BeendeteNach(long bonNr) => _speicher.AbgeschlosseneNachBonNr(bonNr);

    public IReadOnlyList<Vorgang> BeendeteZwischen(DateTimeOffset vonUtc, DateTimeOffset bisUtc) =>
        _speicher.BeendeteZwischen(vonUtc, bisUtc);

    public IReadOnlyList<Vorgang> MitRueckgabeZuBon(long bonNr) => _speicher.MitRueckgabeZuBon(bonNr);

    public IReadOnlyList<Vorgang> Referenzierend(Guid id) => _speicher.Referenzierend(id);

    private async Task Beenden(Vorgang v, string processData, VorgangStatus status, string ereignis,
        CancellationToken ct, string? grund = null)
    {
        // Signing happens before the lock is taken, so a slow or retrying TSE does not block other
        // terminals' receipt numbering.
        v.TseAbschluss = await Signieren(v, "Kassenbeleg-V1", processData, ct);
        // A failed signature does not stop the close: the Vorgang is ended and numbered anyway and
        // flagged as signed during an outage. A TseFehler already set by TseAufruf is kept.
        if (v.TseAbschluss is null)
        {
            v.TseAusgefallen = true;
            v.TseFehler ??= TseAusfallUrsache ?? "TSE ausgefallen";
        }
        // The semaphore plus the store transaction make "read last number, add one, save"
        // indivisible. Example: the last number is 41, so this Vorgang gets 42, and no concurrent
        // close can also read 41.
        await _bonNrSperre.WaitAsync(ct);
        try
        {
            _speicher.Atomar(() =>
            {
                // Aborted and orphan receipts draw from the same sequence as closed sales, so the
                // numbers stay gapless across all ended Vorgänge.
                v.BonNr = _speicher.LetzteBonNr() + 1;
                v.Status = status;
                v.AbgeschlossenUtc = _zeit.JetztUtc;
                _speicher.Speichern(v);
                _journal.Schreiben(ereignis, new
                {
                    v.Id, v.BonNr, v.Belegtyp, v.Training, v.ReferenzVorgangId, v.SummeCent,
                    ProcessType = "Kassenbeleg-V1", ProcessData = processData,
                    v.TseAbschluss, v.TseAusgefallen, v.TseFehler,
                    Grund = grund, Version = SoftwareInfo.Version,
                }, v.BedienerId);
            });
        }
        finally
        {
            // Released in finally so a store or journal failure does not leave numbering blocked.
            _bonNrSperre.Release();
        }
    }

    private async Task<TseTransaktion?> Signieren(Vorgang v, string processType, string processData,
        CancellationToken ct)
    {
        for (int versuch = 0; versuch < TseWiederholungen; versuch++)
        {
            try
            {
                // Starts the transaction here if Starten deferred it (tables) or the earlier start
                // failed. A failed start returns null and Beenden records the outage.
                if (v.TseStart is null)
                {
                    v.TseStart = await TseAufruf(() => _tse.StartTransaction(v.TseClientTxId,
                        _kasseSeriennummer, ct), v, ct);
                    if (v.TseStart is null) return null;
                }
                // The finish flag makes TseAufruf's status check accept a transaction only once it
                // is already finished.
                return await TseAufruf(() => _tse.FinishTransaction(v.TseClientTxId, _kasseSeriennummer,
                    processType, processData, ct), v, ct, finish: true);
            }
            catch (TseTransaktionUnbekanntException e) when (versuch == 0)
            {
                // Die TSE kennt die Transaktion nicht: mit neuer Client-Transaktion erneut beginnen.
                var neu = Guid.NewGuid();
                // Only the first attempt is caught. The old and new client ids are journaled, and
                // the next pass starts a fresh transaction with the new id. If the TSE again
                // reports the transaction unknown, the exception propagates to the caller.
                _journal.Schreiben(Ereignisse.TseTransaktionNeu,
                    new { v.Id, AlteClientTxId = e.ClientTxId, NeueClientTxId = neu, Fehler = e.Message }, v.BedienerId);
                v.TseClientTxId = neu;
                v.TseStart = null;
            }
        }
        return null;
    }

    private string ProcessDataFuer(Vorgang v, bool mitZahlungen)
    {
        var summen = v.Positionen.GroupBy(p => p.Steuerkategorie)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.BruttoCent));
        // Payments are reduced to signed amount, cash or non-cash, and currency. Aborts pass false
        // so no payments appear.
        IEnumerable<ProcessDataZahlung> zahlungen = mitZahlungen
            ? v.Zahlungen.Select(z => new ProcessDataZahlung(z.BetragCent,
                z.Zahlart == Zahlart.Bar ? ProcessDataZahlart.Bar : ProcessDataZahlart.Unbar, z.Waehrung))
            : Enumerable.Empty<ProcessDataZahlung>();
        return ProcessDataBuilder.Kassenbeleg(v.Belegtyp.ToString(), summen, zahlungen);
    }

    private async Task<TseTransaktion?> TseAufruf(Func<Task<TseTransaktion>> aufruf, Vorgang v,
        CancellationToken ct, bool finish = false)
    {
        Exception? letzterFehler = null;
        // During an outage, only one attempt is made and no status query runs, so each TSE call
        // fails fast until one succeeds. Otherwise up to three attempts are made.
        int maxVersuche = TseAusgefallen ? 0 : TseWiederholungen;
        for (int versuch = 0; versuch <= maxVersuche; versuch++)
        {
            try
            {
                // Before retrying, the TSE is asked whether the previous call reached it anyway.
                // This avoids starting or finishing the same transaction twice after a timeout.
                if (versuch > 0)
                {
                    _journal.Schreiben(Ereignisse.TseWiederholung,
                        new { v.Id, Versuch = versuch, Fehler = letzterFehler?.Message });
                    // Vor der Wiederholung prüfen, ob der vorige Aufruf die TSE doch erreicht hat.
                    var status = await _tse.TransactionStatus(v.TseClientTxId, ct);
                    // For a start, any known status counts as success. For a finish, only the
                    // Beendet state does; otherwise the call is repeated.
                    if (status is not null && (!finish || status.Zustand == TseTransaktionsZustand.Beendet))
                    {
                        AusfallBeenden();
                        return status;
                    }
                }
                // Any success ends a running outage, so one good call clears TseAusgefallen for
                // all later calls.
                var ergebnis = await aufruf();
                AusfallBeenden();
                return ergebnis;
            }
            catch (TseZeitueberschreitungException e)
            {
                letzterFehler = e;
            }
            catch (TseNichtErreichbarException e)
            {
                letzterFehler = e;
            }
        }
        // The specific cause from an unreachability error is preferred; otherwise the last
        // exception message is used, or "unbekannt" if none was recorded.
        string ursache = letzterFehler is TseNichtErreichbarException n
            ? n.Ursache
            : letzterFehler?.Message ?? "unbekannt";
        AusfallBeginnen(ursache);
        // Written onto the passed Vorgang, which in BestellungTse and ZwischenbonSignieren is a
        // throwaway helper rather than the receipt itself.
        v.TseFehler = ursache;
        return null;
    }

    private void AusfallBeginnen(string ursache)
    {
        // Only the first failure starts an outage. Later failures keep its start time and cause
        // and write no further journal entry.
        if (TseAusfallSeit is not null) return;
        TseAusfallSeit = _zeit.JetztUtc;
        TseAusfallUrsache = ursache;
        _journal.Schreiben(Ereignisse.TseAusfallBeginn, new { Seit = TseAusfallSeit, Ursache = ursache });
    }

    private void AusfallBeenden()
    {
        // Does nothing outside an outage, so a successful call only journals an end when an outage
        // was running.
        if (TseAusfallSeit is null) return;
        _journal.Schreiben(Ereignisse.TseAusfallEnde,
            new { Seit = TseAusfallSeit, Bis = _zeit.JetztUtc, Ursache = TseAusfallUrsache });
        TseAusfallSeit = null;
        TseAusfallUrsache = null;
    }

    private static void PruefeOffen(Vorgang v)
    {
        // Guards every mutating method; closed and aborted Vorgänge cannot be changed.
        if (v.Status != VorgangStatus.Offen)
            throw new InvalidOperationException("Vorgang ist nicht mehr offen.");
    }

    /// <summary>Offene Tische, nach Tischnummer und Eröffnung sortiert.</summary>
    public IReadOnlyList<Vorgang> OffeneTische() =>
        _speicher.Offene().Where(v => v.TischNr is not null)
            .OrderBy(v => v.TischNr).ThenBy(v => v.EroeffnetUtc).ToList();

    /// <summary>
    /// If a table has several open Vorgänge, the one opened earliest is returned because
    /// OffeneTische sorts by opening time.
    /// </summary>
    public Vorgang? OffenerTisch(int tischNr) => OffeneTische().FirstOrDefault(v => v.TischNr == tischNr);

    public void TischSetzen(Vorgang v, int tischNr, string? kellner)
    {
        PruefeOffen(v);
        // Numbers 0 to 9999 are accepted; the journal entry names the waiter if one is given,
        // otherwise the operator.
        if (tischNr is < 0 or > 9999) throw new ArgumentException("Tischnummer 0 bis 9999.");
        v.TischNr = tischNr;
        v.TischKellner = kellner;
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.TischGeaendert,
            new { v.Id, v.TischNr, v.TischKellner }, kellner ?? v.BedienerId);
    }

    /// <summary>Den Tisch an einen anderen Kellner übergeben.</summary>
    public void TischKellnerSetzen(Vorgang v, string kellner, string von)
    {
        // The new waiter is not validated; the journal records the handing-over waiter as the
        // actor.
        PruefeOffen(v);
        v.TischKellner = kellner;
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.TischGeaendert,
            new { v.Id, v.TischNr, v.TischKellner, Uebergabe = true }, von);
    }

    public void GaesteSetzen(Vorgang v, int? anzahl)
    {
        PruefeOffen(v);
        // Null passes the range check and clears the guest count, as does 0, which is stored as
        // null.
        if (anzahl is < 0 or > 999) throw new ArgumentException("Gästezahl 0 bis 999.");
        v.Gaeste = anzahl == 0 ? null : anzahl;
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.TischGeaendert,
            new { v.Id, v.TischNr, v.Gaeste }, v.BedienerId);
    }

    /// <summary>Gast-Nr, Küchenzeile, „An Küche gemeldet", „Außer Haus" und
    /// Bestellsignatur einer Zeile setzen.</summary>
    public void GastroAngaben(Vorgang v, int posNr, int? gast = null, string? kuecheninfo = null,
        bool? kuecheGemeldet = null, bool? ausserHaus = null, bool protokollieren = true,
        bool? bestellungSigniert = null)
    {
        PruefeOffen(v);
        var p = v.Positionen.SingleOrDefault(x => x.PosNr == posNr)
                ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        // Each argument is applied only when given, so callers can change one field without
        // touching the others. Gast 0 clears the guest number, and blank kitchen text clears the
        // kitchen note.
        if (gast is not null) p.Gast = gast == 0 ? null : gast;
        if (kuecheninfo is not null) p.Kuecheninfo = kuecheninfo.Trim().Length == 0 ? null : kuecheninfo.Trim();
        if (kuecheGemeldet is { } kg) p.KuecheGemeldet = kg;
        if (ausserHaus is { } ah) p.AusserHaus = ah;
        if (bestellungSigniert is { } sig) p.BestellungSigniert = sig;
        // Saved even when protokollieren is false; only the journal entry is skipped.
        _speicher.Speichern(v);
        if (protokollieren)
            _journal.Schreiben(Ereignisse.ZusatztextGesetzt,
                new { v.Id, PosNr = posNr, p.Gast, p.Kuecheninfo, p.AusserHaus }, v.BedienerId);
    }

    /// <summary>Zeilen an die Küche melden: noch nicht signierte Zeilen werden als
    /// Bestellung signiert, alle übergebenen Zeilen als gemeldet markiert.</summary>
    public async Task<TseTransaktion?> KuecheMelden(Vorgang v, IReadOnlyList<Position> zeilen, string kellner,
        CancellationToken ct = default)
    {
        PruefeOffen(v);
        // An empty list returns before anything is signed, saved or journaled.
        if (zeilen.Count == 0) return null;
        // Only lines not signed before go into the Bestellung-V1 transaction. Lines sent to the
        // kitchen again are reported without being signed twice.
        var offen = zeilen.Where(p => !p.BestellungSigniert).ToList();
        var (tx, fehler) = await BestellungTse(v, offen, ct);
        // All passed lines are marked as reported and signed whether or not a transaction came
        // back; a failure shows up only as the Hinweis text in the journal.
        foreach (var p in zeilen)
        {
            p.KuecheGemeldet = true;
            p.BestellungSigniert = true;
        }
        // Save and kitchen-receipt journal entry are written in one store transaction.
        _speicher.Atomar(() =>
        {
            _speicher.Speichern(v);
            _journal.Schreiben(Ereignisse.KuechenbonGedruckt,
                new { v.Id, v.TischNr, Zeilen = zeilen.Select(BestellZeile), TseProzessTyp = "Bestellung-V1", TransaktionsNummer = tx, Hinweis = fehler }, kellner);
        });
        return tx;
    }

    /// <summary>Die *Bestellung-V1*-Transaktion für noch nicht signierte Zeilen
    /// starten und beenden. Gibt die Transaktion zurück, wenn eine Zeile
    /// neu signiert wurde; sonst null.</summary>
    public async Task<TseTransaktion?> BestellungSignieren(Vorgang v, IReadOnlyList<Position> zeilen, string kellner,
        CancellationToken ct = default)
    {
        PruefeOffen(v);
        var offen = zeilen.Where(p => !p.BestellungSigniert).ToList();
        // When every line is already signed, this returns null without contacting the TSE, saving
        // or journaling.
        if (offen.Count == 0) return null;
        var (tx, fehler) = await BestellungTse(v, offen, ct);
        foreach (var p in offen) p.BestellungSigniert = true;
        _speicher.Atomar(() =>
        {
            _speicher.Speichern(v);
            _journal.Schreiben(Ereignisse.BestellungSigniert,
                new { v.Id, v.TischNr, Zeilen = offen.Select(BestellZeile), TseProzessTyp = "Bestellung-V1", TransaktionsNummer = tx, Hinweis = fehler }, kellner);
        });
        return tx;
    }

    /// <summary>
    /// The line shape written to the journal for kitchen and order signatures; storno lines are
    /// flagged instead of showing their back-reference.
    /// </summary>
    private static object BestellZeile(Position p) => new
    {
        p.PosNr, p.Menge, p.Text, p.Kuecheninfo, Storno = p.StorniertPosNr is not null, p.Gast, p.AusserHaus, p.EinzelpreisCent,
    };

    private async Task<(TseTransaktion? Tx, string? Fehler)> BestellungTse(
        Vorgang v, IReadOnlyList<Position> zeilen, CancellationToken ct)
    {
        // A fresh client id and a throwaway Vorgang keep the order transaction apart from the
        // receipt's own TSE transaction. Retries, status checks and TseFehler in TseAufruf then
        // apply only to the helper.
        if (zeilen.Count == 0) return (null, null);
        var clientTx = Guid.NewGuid();
        var dummy = new Vorgang { KasseSeriennummer = _kasseSeriennummer, EroeffnetUtc = _zeit.JetztUtc, TseClientTxId = clientTx };
        TseTransaktion? fertig = null;
        // If the start fails, the finish is skipped and no order data reaches the TSE.
        if (await TseAufruf(() => _tse.StartTransaction(clientTx, _kasseSeriennummer, ct), dummy, ct) is not null)
        {
            string pd = ProcessDataBuilder.Bestellung(zeilen.Select(p => (p.Menge, p.Text, p.EinzelpreisCent)));
            fertig = await TseAufruf(() => _tse.FinishTransaction(clientTx, _kasseSeriennummer, "Bestellung-V1", pd, ct), dummy, ct, finish: true);
        }
        // Only a finished transaction is attached to the receipt; the error text comes from the
        // helper, or else from the running outage.
        if (fertig is not null) v.TseNebentransaktionen.Add(fertig);
        return (fertig, fertig is null ? dummy.TseFehler ?? TseAusfallUrsache : null);
    }

    /// <summary>Positionen samt Anhängen auf einen anderen Tisch oder in einen
    /// anderen Vorgang umbuchen. Gibt die Zeilenzuordnung alt → neu zurück.</summary>
    public async Task<IReadOnlyDictionary<int, int>> Umbuchen(Vorgang quelle, IEnumerable<int> posNrs,
        Vorgang ziel, string kellner, Func<Position, Steuerkategorie>? neueSteuer = null,
        CancellationToken ct = default)
    {
        PruefeOffen(quelle);
        PruefeOffen(ziel);
        // Moving lines onto the same Vorgang is refused, as is moving from a Vorgang that already
        // holds payments.
        if (quelle.Id == ziel.Id) throw new InvalidOperationException("Quelle und Ziel sind derselbe Tisch.");
        if (quelle.Zahlungen.Count > 0)
            throw new InvalidOperationException("Am Tisch wurde schon ein Teilbetrag kassiert. Bitte zuerst zu Ende kassieren.");
        // Only lines still visible at the table can be chosen; duplicate numbers are removed and
        // an unknown number stops the whole move before anything changes.
        var sichtbar = Kasse.Core.Verkauf.Kassiervorgang.SichtbarePositionen(quelle);
        var gewaehlt = posNrs.Distinct().Select(n => sichtbar.FirstOrDefault(p => p.PosNr == n)
                 ?? throw new InvalidOperationException($"Zeile {n} ist nicht (mehr) am Tisch.")).ToList();
        // Anhänge wandern mit ihrem Artikel.
        var anhaenge = gewaehlt.SelectMany(g => Kasse.Core.Verkauf.Kassiervorgang.Anhaenge(quelle, g)).ToList();
        // The chosen lines together with their attachments are the set that later lines may point
        // to through BezugPosNr.
        var mitAnhang = gewaehlt.Concat(anhaenge).ToList();
        // Adds the attachments and every visible line pointing at a moved line, then removes the
        // chosen lines and duplicates, so each line is moved once.
        var rest = anhaenge.Concat(sichtbar.Where(p => p.BezugPosNr is int b
            && mitAnhang.Any(g => g.PosNr == b)))
            .Except(gewaehlt).Distinct().ToList();
        var umzubuchen = gewaehlt.Concat(rest).OrderBy(p => p.PosNr).ToList();
        // Reached when posNrs is empty.
        if (umzubuchen.Count == 0) throw new InvalidOperationException("Keine Zeilen gewählt.");

        var zuordnung = new Dictionary<int, int>();
        foreach (var p in umzubuchen)
        {
            // `neueSteuer` bestimmt auf Wunsch eine neue Steuerkategorie je Zeile.
            var kategorie = neueSteuer?.Invoke(p) ?? p.Steuerkategorie;
            // The rate is taken at today's date for the old or the new category, so moved lines
            // can change rate and rate id.
            var satz = SteuersatzFuer(kategorie);
            var kopie = new Position
            {
                PosNr = ziel.Positionen.Count + 1,
                ArtikelNr = p.ArtikelNr, Text = p.Text, Menge = p.Menge, Einheit = p.Einheit,
                EinzelpreisCent = p.EinzelpreisCent, BruttoCent = p.BruttoCent,
                Steuerkategorie = satz.Kategorie, SteuersatzId = satz.Id,
                SatzBasispunkte = satz.SatzBasispunkte, SteuerKennzeichen = satz.Kennzeichen,
                GvTyp = p.GvTyp, Rabattfaehig = p.Rabattfaehig,
                BezugPosNr = p.BezugPosNr is int b && zuordnung.TryGetValue(b, out var neu) ? neu : null,
                RabattProzent = p.RabattProzent, Herkunft = p.Herkunft,
                // Text zum Druck sowie Gast-Nr und Küchenzeile reisen mit dem
                // Artikel — sie sagen, wer was bestellt hat.
                Zusatztext = p.Zusatztext, Gast = p.Gast, KuecheGemeldet = p.KuecheGemeldet,
                Kuecheninfo = p.Kuecheninfo,
                // Bei geänderter Steuerkategorie wird die Zeile als Außer-Haus gebucht.
                AusserHaus = p.AusserHaus || kategorie != p.Steuerkategorie,
                // Ist die Bestellung am Quellvorgang schon unterzeichnet, sind die
                // Zeilen es auch — sonst ginge die Unterzeichnung verloren.
                BestellungSigniert = p.BestellungSigniert,
            };
            // Appended and mapped one at a time, so later lines in this loop can already find
            // their referenced line's new number.
            ziel.Positionen.Add(kopie);
            zuordnung[p.PosNr] = kopie.PosNr;
        }
        // Lines with a back-reference are cancelled first; true sorts before false in descending
        // order. Each storno is saved and journaled by Sofortstorno.
        foreach (var p in umzubuchen.OrderByDescending(p => p.BezugPosNr is not null).ToList()) // Anhänge zuerst
        {
            var storno = Sofortstorno(quelle, p.PosNr);
            // Storno lines are marked as reported and signed so the kitchen and order signing do
            // not pick them up.
            storno.KuecheGemeldet = true;
            storno.BestellungSigniert = true;
        }
        _speicher.Speichern(ziel);
        _speicher.Speichern(quelle);
        _journal.Schreiben(Ereignisse.TischUmbuchung, new
        {
            VonVorgang = quelle.Id, VonTisch = quelle.TischNr,
            AnVorgang = ziel.Id, AnTisch = ziel.TischNr,
            Zeilen = zuordnung.Select(z => new { AltPosNr = z.Key, NeuPosNr = z.Value }),
            Positionen = ziel.Positionen.Where(p => zuordnung.ContainsValue(p.PosNr)),
        }, kellner);

        // If the move leaves the source table empty, it is ended as an aborted transfer receipt.
        // It is signed and numbered through Beenden, with the target table or single billing as
        // the reason.
        if (Kasse.Core.Verkauf.Kassiervorgang.SichtbarePositionen(quelle).Count == 0)
        {
            quelle.Belegtyp = Belegtyp.AVTransfer;
            await Beenden(quelle, ProcessDataFuer(quelle, mitZahlungen: false), VorgangStatus.Abgebrochen,
                Ereignisse.VorgangAbgebrochen, ct, grund: $"Umgebucht auf {(ziel.TischNr is int n ? $"Tisch {n}" : "Einzelabrechnung")}");
        }
        // Maps each old line number to its new number in the target Vorgang.
        return zuordnung;
    }

    // ---- Steuersatz einer Position ändern ------------------------------------
    /// <summary>„Steuer ändern": die Zeile wird storniert und mit dem neuen
    /// Steuersatz als Außer-Haus-Zeile neu angelegt; Zusatztext, Gast-Nr und
    /// Küchenzeile reisen mit.</summary>
    public Position SteuerAendern(Vorgang v, int posNr, Steuerkategorie kategorie)
    {
        PruefeOffen(v);
        // Only a line still visible can be changed, so a cancelled or storno line is refused.
        var ziel = Kassiervorgang.SichtbarePositionen(v).SingleOrDefault(p => p.PosNr == posNr)
                   ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        // The rate is looked up before the storno, so an unknown category throws before the line
        // is cancelled.
        var satz = SteuersatzFuer(kategorie);
        var storno = Sofortstorno(v, posNr);
        storno.KuecheGemeldet = true;
        storno.BestellungSigniert = true;
        var neu = new Position
        {
            PosNr = v.Positionen.Count + 1,
            ArtikelNr = ziel.ArtikelNr,
            Text = ziel.Text,
            Menge = ziel.Menge,
            Einheit = ziel.Einheit,
            EinzelpreisCent = ziel.EinzelpreisCent,
            BruttoCent = ziel.BruttoCent,
            Steuerkategorie = satz.Kategorie,
            SteuersatzId = satz.Id,
            SatzBasispunkte = satz.SatzBasispunkte,
            SteuerKennzeichen = satz.Kennzeichen,
            GvTyp = ziel.GvTyp,
            Rabattfaehig = ziel.Rabattfaehig,
            Herkunft = ziel.Herkunft,
            Zusatztext = ziel.Zusatztext,
            Gast = ziel.Gast,
            KuecheGemeldet = ziel.KuecheGemeldet,
            Kuecheninfo = ziel.Kuecheninfo,
            AusserHaus = true,
            BestellungSigniert = ziel.BestellungSigniert,
        };
        // The replacement keeps the original kitchen and signing flags, so it is not sent to the
        // kitchen again.
        v.Positionen.Add(neu);
        _speicher.Speichern(v);
        _journal.Schreiben(Ereignisse.PositionGebucht,
            new { v.Id, Position = neu, SteuerAenderung = true, VPos = posNr }, v.BedienerId);
        return neu;
    }

    // ---- Als Tisch starten ---------------------------------------------------
    public async Task<Vorgang> TischStarten(int tischNr, string kellner, CancellationToken ct = default)
    {
        // Ohne sofortige TSE-Transaktion; sie wird beim Abschluss gestartet.
        var v = await Starten(kellner, tseSofort: false, ct: ct);
        // Saves and journals again, now with the table number, after Starten has already saved the
        // Vorgang.
        TischSetzen(v, tischNr, kellner);
        return v;
    }

    /// <summary>Letzter gedruckter Beleg des Tisches — für „Letzten Beleg drucken"
    /// beim Wiederöffnen.</summary>
    public Vorgang? LetzterBelegDesTisches(int tischNr) =>
        _speicher.AbgeschlosseneNachBonNr(Math.Max(0, _speicher.LetzteBonNr() - 500))
            .Where(v => v.TischNr == tischNr && v.Status == VorgangStatus.Abgeschlossen
                        && v.ReferenzVorgangId is null && !v.Training)
            .OrderByDescending(v => v.BonNr).FirstOrDefault();

    /// <summary>Einen offenen Tisch als Zwischenbon signieren, ohne ihn
    /// abzuschließen.</summary>
    public async Task<Kasse.Core.Fiskal.TseTransaktion?> ZwischenbonSignieren(
        Vorgang v, string kellner, CancellationToken ct = default)
    {
        // An interim receipt signs the table's visible lines as its own SonstigerVorgang
        // transaction with a fresh client id and helper Vorgang, leaving the receipt's main
        // transaction untouched.
        PruefeOffen(v);
        var clientTx = Guid.NewGuid();
        var dummy = new Vorgang { KasseSeriennummer = _kasseSeriennummer, EroeffnetUtc = _zeit.JetztUtc, TseClientTxId = clientTx };
        Kasse.Core.Fiskal.TseTransaktion? fertig = null;
        // If the start fails, no data is signed and fertig stays null.
        if (await TseAufruf(() => _tse.StartTransaction(clientTx, _kasseSeriennummer, ct), dummy, ct) is not null)
        {
            string pd = Kasse.Core.Fiskal.ProcessDataBuilder.Bestellung(
                Kassiervorgang.SichtbarePositionen(v).Select(p => (p.Menge, p.Text, p.EinzelpreisCent)));
            fertig = await TseAufruf(() => _tse.FinishTransaction(clientTx, _kasseSeriennummer,
                "SonstigerVorgang", pd, ct), dummy, ct, finish: true);
        }
        // Only a finished transaction is attached to the table's side transactions.
        if (fertig is not null) v.TseNebentransaktionen.Add(fertig);
        // Saved and journaled in one store transaction even without a signature; the journal then
        // records a null transaction.
        _speicher.Atomar(() =>
        {
            _speicher.Speichern(v);
            _journal.Schreiben(Ereignisse.ZwischenbonGedruckt,
                new { v.Id, v.TischNr, v.SummeCent,
                    TseProzessTyp = "SonstigerVorgang", Transaktion = fertig },
                kellner);
        });
        return fertig;
    }

}
