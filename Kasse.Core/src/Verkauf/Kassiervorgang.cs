using System.Globalization;
using Kasse.Core.Geld;
using Kasse.Core.Steuer;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Verkauf;

/// <summary>
/// Der Kassiervorgang: was zwischen zwei Bons passiert — Artikel finden, buchen,
/// stornieren, bezahlen, Bon schließen.
/// </summary>
public sealed partial class Kassiervorgang
{
    public const string PfandPrefix = "PFAND:";
    public const string KombiPrefix = "KOMBI:";
    private readonly VorgangService _vorgaenge;
    private readonly StammdatenService _stamm;
    private Vorgang? _aktuell;

    public const string SonderNummer = "SONDER";
    public const string RabattNummer = "RABATT";
    private Vorgang? _restTisch;
    public const string GutscheinPrefix = "GUTSCHEIN:";
    public const string RechnungNummer = "RECHNUNG";
    public const string LeergutNummer = "LEERGUT";
    public const string WarengutscheinPrefix = "WARENGUTSCHEIN:";
    public const string AnzahlungNummer = "ANZAHLUNG";

    /// <summary>Anhänge einer Hauptzeile: die direkt folgenden Pfand- und Kombizeilen,
    /// ohne die schon stornierten.</summary>
    public static IReadOnlyList<Position> Anhaenge(Vorgang v, Position haupt)
    {
        var r = new List<Position>();
        // A line without an article number, or a line that is itself an attachment, has no
        // attachments.
        if (haupt.ArtikelNr is null || IstAnhang(haupt)) return r;
        // Attachments sit on the PosNrs directly after the main line. The scan stops at the first
        // missing number or at a line that belongs to another article.
        for (int nr = haupt.PosNr + 1; ; nr++)
        {
            var p = v.Positionen.FirstOrDefault(x => x.PosNr == nr);
            // A storno line ends the run, because its StorniertPosNr is set.
            if (p is null || p.StorniertPosNr is not null
                || (p.ArtikelNr != PfandPrefix + haupt.ArtikelNr && p.ArtikelNr != KombiPrefix + haupt.ArtikelNr)) break;
            // A line that has already been voided is skipped, but the scan goes on past it.
            if (!v.Positionen.Any(x => x.StorniertPosNr == p.PosNr)) r.Add(p);
        }
        return r;
    }

    /// <summary>Ist die Zeile ein Anhang? Pfand ist es in einem Umsatz, im Leergutbon selbst
    /// ist er die Hauptware.</summary>
    public static bool IstAnhang(Position p)
        => p.ArtikelNr is not null
           && (p.ArtikelNr.StartsWith(PfandPrefix, StringComparison.Ordinal)
               || p.ArtikelNr.StartsWith(KombiPrefix, StringComparison.Ordinal))
           && p.GvTyp is GvTyp.Umsatz or GvTyp.Pfand;

    public Kassiervorgang(VorgangService vorgaenge, StammdatenService stamm)
    {
        _vorgaenge = vorgaenge;
        _stamm = stamm;
    }

    /// <summary>Der aktuelle Vorgang; <c>null</c> heißt „bereit".</summary>
    public Vorgang? Aktuell
    {
        get => _aktuell;
        // Assigning null does not necessarily leave the till empty: whatever ZurueckZumTisch
        // returns takes its place.
        private set { _aktuell = value ?? ZurueckZumTisch(); }
    }

    public long SummeCent => Aktuell?.SummeCent ?? 0;

    /// <summary>
    /// Sucht einen Artikel nach der Eingabe des Kassierers — erst als Strichcode, dann als
    /// Artikelnummer. <c>null</c>, wenn nichts gefunden ist; wie das gemeldet wird,
    /// entscheidet die Oberfläche.
    /// Deaktivierte Artikel gelten als nicht gefunden.
    /// </summary>
    public ArtikelStamm? Finden(string eingabe)
    {
        var code = eingabe.Trim();
        if (code.Length == 0) return null;
        // The barcode is tried first and the article number second. A code that matches both
        // resolves as a barcode.
        var a = _stamm.NachCode(code) ?? _stamm.Artikel(code);
        return a is { Aktiv: true } ? a : null;
    }

    /// <summary>
    /// Bucht einen Artikel. Ein eingegebener Preis ist nur erlaubt, wenn der Artikel
    /// Preiseingabe an der Kasse zulässt oder der Preis dem Verkaufspreis entspricht.
    /// </summary>
    /// <exception cref="InvalidOperationException">Artikel ist deaktiviert.</exception>
    public async Task<Position> Buchen(ArtikelStamm artikel, decimal menge, long? preisCent,
        string bediener, CancellationToken ct = default)
    {
        if (!artikel.Aktiv)
            throw new InvalidOperationException($"Artikel {artikel.Nummer} ist deaktiviert.");
        if (menge == 0)
            throw new ArgumentException("Menge darf nicht 0 sein.");
        // Weder Taste noch Eingabe weiß einen Preis: erst den Preis eintippen, dann die Taste.
        if (preisCent is null && artikel.VkBruttoCent == 0)
            throw new ArgumentException($"Für „{artikel.Bezeichnung}“ bitte zuerst den Preis eintippen und dann die Taste drücken.");
        // A null price passes this check. Only an entered price of zero or less is refused.
        if (preisCent is <= 0)
            throw new ArgumentException("Preis muss größer als 0 sein.");
        // Even without price entry at the till, entering exactly the sales price is allowed.
        if (preisCent is not null && !artikel.PreiseingabeAnKasse && preisCent != artikel.VkBruttoCent)
            throw new UnauthorizedAccessException(
                $"Für „{artikel.Bezeichnung}“ ist keine Preiseingabe an der Kasse erlaubt.");
        return await ArtikelBuchenAsync(artikel, menge, bediener, preisCent, ct);
    }

    /// <summary>
    /// Sondereingabe: ein Artikel mit frei eingegebenem Text und Preis; die Steuerkategorie
    /// wird frei gewählt.
    /// </summary>
    public Task<Position> SonderartikelBuchen(
        string text,
        long preisCent,
        Steuerkategorie kategorie,
        decimal menge,
        string bediener,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Bitte einen Text für den Sonderartikel eingeben.");
        if (preisCent <= 0) throw new ArgumentException("Preis muss größer als 0 sein.");
        // This is a one-off article record that exists only for this booking, under the fixed
        // number SonderNummer.
        var artikel = new ArtikelStamm {
            Nummer = SonderNummer, Bezeichnung = text.Trim(),
            VkBruttoCent = preisCent, Steuerkategorie = kategorie, PreiseingabeAnKasse = true };
        return ArtikelBuchenAsync(artikel, menge, bediener, preisCent, ct);
    }

    /// <summary>Die letzte Artikelzeile am Bon (Zurück-Taste). <c>null</c>, wenn keine da ist.</summary>
    public Position? LetzteArtikelzeile()
        => Aktuell is { } v ? SichtbarePositionen(v).LastOrDefault(Stornierbar) : null;

    /// <summary>Ändert die Menge einer Zeile: die alte Zeile wird samt Anhängen storniert und
    /// mit der neuen Menge neu gebucht, ihre Rabatte werden übertragen. Menge 0 verlangt
    /// die Stornierung.</summary>
    public async Task<Position> MengeAendern(int posNr, decimal neueMenge, CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        if (neueMenge == 0) throw new ArgumentException("Menge 0: bitte Storno verwenden.");
        var alt = v.Positionen.SingleOrDefault(p => p.PosNr == posNr) ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        // Only visible sales lines with no Herkunft can have their quantity changed. Attachments
        // follow their main line.
        if (!Stornierbar(alt) || alt.GvTyp != GvTyp.Umsatz || alt.Herkunft is not null)
            throw new InvalidOperationException("Die Menge dieser Zeile kann nicht geändert werden.");
        // The same quantity changes nothing and returns the old line.
        if (alt.Menge == neueMenge) return alt;
        // Going from a sale to a return (or back) would turn the line around, so a storno is
        // required instead.
        if (Math.Sign(neueMenge) != Math.Sign(alt.Menge))
            throw new InvalidOperationException("Das Vorzeichen der Menge kann nicht geändert werden. Bitte stornieren und neu buchen.");
        bool gemeldet = alt.KuecheGemeldet || alt.BestellungSigniert;
        var anhaenge = Anhaenge(v, alt);
        // Discounts on attachments are voided along with the line. Only the main line's own
        // discounts are carried over.
        var bezugsRabatte = AktiveRabatte(v, posNr).Concat(
            anhaenge.SelectMany(a => AktiveRabatte(v, a.PosNr))).ToList();
        List<Position> hauptRabatte = AktiveRabatte(v, posNr);

        // Bei einer gemeldeten Zeile wird eine Mehrmenge als eigene Zeile nachgebucht.
        if (gemeldet && Math.Abs(neueMenge) > Math.Abs(alt.Menge))
        {
            var nachbuchung = await ZeileKopieren(v, alt, anhaenge, neueMenge - alt.Menge, gemeldet: false, ct);
            foreach (var r in hauptRabatte.Where(r => r.RabattProzent is not null))
                RabattNachkopieren(r, nachbuchung.PosNr);
            return nachbuchung;
        }
        // Order matters here. First the discounts are voided, then the main line, then its
        // attachments. This way no active discount is left pointing at a voided line.
        foreach (var a in bezugsRabatte) _vorgaenge.Sofortstorno(v, a.PosNr);
        // The kitchen flag is set on the storno line returned for the main line.
        _vorgaenge.Sofortstorno(v, posNr).KuecheGemeldet = gemeldet;
        foreach (var a in anhaenge) _vorgaenge.Sofortstorno(v, a.PosNr);
        var neu = await ZeileKopieren(v, alt, anhaenge, neueMenge, gemeldet, ct);
        // Für die Küche wird die Differenz als gemeldete Zeile gebucht und sofort storniert.
        if (gemeldet)
        {
            // Example: the old quantity was 3 and the new one is 2. A line with quantity 1 is
            // booked as reported and voided at once, so the kitchen sees the reduction.
            var diff = await ZeileKopieren(v, alt, [], alt.Menge - neueMenge, gemeldet: true, ct);
            _vorgaenge.Sofortstorno(v, diff.PosNr);
        }
        // This copies all discounts of the main line, percentage ones included. Discounts on
        // attachments were voided above and are not copied.
        foreach (var r in hauptRabatte) RabattNachkopieren(r, neu.PosNr);
        return neu;
    }

    /// <summary>
    /// Überträgt einen Rabatt auf die neu gebuchte Zeile: ein Prozentrabatt bleibt ein
    /// Prozentrabatt, ein Betragsrabatt wird höchstens so hoch wie der Umsatz der neuen Zeile
    /// samt ihrer Anhänge.</summary>
    private void RabattNachkopieren(Position r, int zielPosNr)
    {
        // The Single lookup expects the target PosNr to exist exactly once.
        var neu = Aktuell!.Positionen.Single(p => p.PosNr == zielPosNr);
        if (r.RabattProzent is { } prozent)
        {
            // A percentage that gives less than a cent on the new line is not carried over.
            try { RabattPosition(zielPosNr, prozent, null); }
            catch (ArgumentException) { }
        }
        else
            RabattPosition(zielPosNr, null, Math.Min(-r.BruttoCent,
                Math.Abs(neu.BruttoCent + Anhaenge(Aktuell, neu).Where(a => a.GvTyp == GvTyp.Umsatz)
                    .Sum(a => a.BruttoCent))));
    }

    private Task<Position> ZeileKopieren(Vorgang v, Position alt,
        IReadOnlyList<Position> anhaenge, decimal menge, bool gemeldet, CancellationToken ct)
    {
        // Hat der Artikel eine Staffel, gilt der Preis für die neue Menge (nicht bei
        // Preisliste 2 oder aufgehobener Umsatzsteuer), sonst der alte Einzelpreis.
        var artikel = alt.ArtikelNr is not null ? _stamm.Artikel(alt.ArtikelNr) : null;
        // Any Staffel price is worked out from the new quantity. Example: 3 becomes 2, so the
        // price for 2 applies.
        long preis = artikel?.Staffel is { Count: > 0 } && !Preisliste2 && !UstFrei
            ? artikel.PreisFuerMenge(menge) : alt.EinzelpreisCent;
        var neu = _vorgaenge.PositionBuchen(v, new Artikel(alt.ArtikelNr ?? "", alt.Text, preis,
                alt.Steuerkategorie, alt.Einheit, alt.GvTyp, alt.Rabattfaehig),
            menge, preis, null, null, alt.Herkunft, null, alt.SteuersatzId);
        if (alt.Zusatztext is not null) _vorgaenge.ZusatztextSetzen(v, neu.PosNr, alt.Zusatztext);
        GastroKopieren(v, alt, neu, gemeldet);
        foreach (var a in anhaenge)
        {
            var anhangKopie = _vorgaenge.PositionBuchen(
                v, new Artikel(a.ArtikelNr, a.Text, a.EinzelpreisCent, a.Steuerkategorie,
                    a.Einheit, a.GvTyp, a.Rabattfaehig),
                menge, a.EinzelpreisCent, null, null, null, null, a.SteuersatzId);
            GastroKopieren(v, a, anhangKopie, gemeldet);
        }
        return Task.FromResult(neu);
    }

    private void GastroKopieren(Vorgang v, Position alt, Position neu, bool gemeldet)
    {
        // Gastro data is copied only when there is a table, the item is for takeaway, or a guest
        // is set.
        if (!v.TischNr.HasValue && !alt.AusserHaus && alt.Gast is null) return;
        _vorgaenge.GastroAngaben(v, neu.PosNr, alt.Gast ?? 0, alt.Kuecheninfo ?? "",
            gemeldet, alt.AusserHaus, false, gemeldet);
    }

    /// <summary>Storniert eine Zeile samt ihren Anhängen und den Rabatten darauf. Bleibt danach
    /// keine sichtbare Zeile und keine Zahlung, wird der Bon abgebrochen und <c>true</c>
    /// zurückgegeben.</summary>
    public async Task<bool> Stornieren(int posNr, CancellationToken ct = default)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Kein offener Bon.");
        var zeile = v.Positionen.SingleOrDefault(p => p.PosNr == posNr) ?? throw new InvalidOperationException("Zeile nicht gefunden.");
        if (!Stornierbar(zeile)) throw new InvalidOperationException("Diese Zeile kann nicht storniert werden.");
        var anhang = Anhaenge(v, zeile);
        var rabatte = AktiveRabatte(v, posNr).Concat(anhang.SelectMany(a => AktiveRabatte(v, a.PosNr))).ToList();
        // The main line is voided first, then its attachments, then the discounts on them.
        _vorgaenge.Sofortstorno(v, posNr);
        foreach (var a in anhang)
            _vorgaenge.Sofortstorno(v, a.PosNr);
        foreach (var r in rabatte)
            _vorgaenge.Sofortstorno(v, r.PosNr);

        // With no visible line and no payment left, the receipt is cancelled instead of staying
        // open and empty.
        if (SichtbarePositionen(v).Count <= 0 && v.Zahlungen.Count <= 0)
        {
            await _vorgaenge.Abbrechen(v, "Alle Positionen sofort storniert", ct);
            Aktuell = null;
            return true;
        }
        return false;
    }

    /// <summary>Die Zeilen, die am Bon zählen: ohne Stornozeilen und ohne die stornierten
    /// Zeilen selbst.</summary>
    public static IReadOnlyList<Position> SichtbarePositionen(Vorgang v)
        => [.. v.Positionen.Where(p => p.StorniertPosNr is null
            && !v.Positionen.Any(x => x.StorniertPosNr == p.PosNr))];

    /// <summary>
    /// Lines already voided, storno lines themselves, and attachments cannot be voided on their
    /// own.
    /// </summary>
    public bool Stornierbar(Position p)
        => Aktuell is { } v && p.StorniertPosNr is null
           && !v.Positionen.Any(x => x.StorniertPosNr == p.PosNr)
           && !IstAnhang(p);

    public long OffenCent => Aktuell?.OffenCent ?? 0;

    /// <summary>
    /// Schließt den Bon durch Barzahlung. <paramref name="gegebenCent"/> ist, was der Kunde auf
    /// den Tisch legt — <c>null</c> heißt „genau der offene Betrag". Das Wechselgeld ist dann null.
    /// Bei einer Auszahlung, also bei negativem offenem Betrag, wird der ganze Betrag ausgezahlt.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Nichts gebucht, zu wenig gegeben, oder Auszahlung mit einem anderen als dem offenen Betrag.
    /// </exception>
    public async Task<Vorgang> Bar(long? gegebenCent, CancellationToken ct = default)
        => await Bezahlen(Zahlart.Bar, gegebenCent, false, ct) ?? throw new InvalidOperationException("Bon ist noch nicht vollständig bezahlt.");

    /// <summary>
    /// Nimmt einen Teilbetrag in bar an, ohne den Bon abzuschließen. Der Rest bleibt offen
    /// und wird mit einer weiteren Zahlart kassiert, danach schließt sich der Bon selbst.
    /// </summary>
    public Task<Vorgang?> TeilBar(long betragCent, CancellationToken ct = default)
        => Bezahlen(Zahlart.Bar, betragCent, true, ct);

    /// <summary>
    /// Schließt den Bon per Karte über den offenen Betrag. Nur Kartenzahlarten sind erlaubt;
    /// Auszahlungen gehen bar.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nichts gebucht, Auszahlung, oder Bon nicht vollständig bezahlt.</exception>
    public async Task<Vorgang> Karte(Zahlart art = Zahlart.ECKarte, CancellationToken ct = default)
    {
        if (art is not (Zahlart.ECKarte or Zahlart.Kreditkarte or Zahlart.ElZahlungsdienstleister or Zahlart.GuthabenKarte))
            throw new ArgumentException("Keine Kartenzahlart.");
        // A negative open amount means a payout, and a payout is only possible in cash.
        if (OffenCent < 0) throw new InvalidOperationException("Auszahlungen bitte bar vornehmen.");
        return await Bezahlen(art, null, false, ct) ?? throw new InvalidOperationException("Bon ist noch nicht vollständig bezahlt.");
    }

    private async Task<Vorgang?> Bezahlen(Zahlart art, long? betrag,
        bool teilzahlung, CancellationToken ct)
    {
        var v = Aktuell ?? throw new InvalidOperationException("Es ist noch nichts gebucht.");
        if (v.OffenCent != 0)
        {
            // A null amount means exactly the open amount.
            long rest = betrag ?? v.OffenCent;
            // For a cash payout (open amount below zero), only the exact open amount may be given.
            if (art is Zahlart.Bar && v.OffenCent < 0 && betrag is not null
                && betrag != v.OffenCent)
                throw new InvalidOperationException("Bei einer Auszahlung wird genau der offene Betrag ausgezahlt.");
            // Too little cash is refused unless it is a partial payment. Overpayment passes
            // through. An amount of zero or less is always refused while an amount is open.
            if (art is Zahlart.Bar && rest < v.OffenCent && (rest <= 0 || !teilzahlung))
                    throw new InvalidOperationException(
                    $"Gegeben {Betrag.AlsAnzeige(rest)} € ist weniger als {Betrag.AlsAnzeige(v.OffenCent)} €.");
            _vorgaenge.ZahlungErfassen(v, art, rest);
            // While anything is still open, the receipt is not closed. Callers receive null.
            if (v.OffenCent != 0) return null;
        }
        // This is also reached directly when the open amount is already zero, for example after
        // earlier partial payments.
        await _vorgaenge.Abschliessen(v, ct);
        Aktuell = null;
        NachAbschluss(v);
        return v;
    }

    /// <summary>Bricht den offenen Bon ab. In der Einzelabrechnung wird stattdessen diese
    /// abgebrochen. Ist schon ein Teilbetrag kassiert, muss der Bon zu Ende kassiert werden.</summary>
    public async Task<Vorgang?> Abbrechen(string grund, CancellationToken ct = default)
    {
        // In Einzelabrechnung, only that process is cancelled. The receipt itself stays open.
        if (InEinzelabrechnung)
        {
            await EinzelabrechnungAbbrechen(ct);
            return null;
        }
        var v = Aktuell;
        if (v is null) return null;
        // Cancelling after a payment has been recorded is refused, because the money has already
        // been taken.
        if (v.Zahlungen.Count > 0)
            throw new InvalidOperationException("Es wurde bereits ein Teilbetrag kassiert. Bitte den Bon zu Ende kassieren.");
        await _vorgaenge.Abbrechen(v, grund, ct);
        Aktuell = null;
        return v;
    }

    public static decimal MengeLesen(string text)
    {
        // A comma is accepted as the decimal separator. The allowed range is 0 < quantity ≤ 99999.
        if (!decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var m) || m <= 0 || m > 99999)
            throw new ArgumentException($"„{text}“ ist keine gültige Menge.");
        return m;
    }

    private static List<Position> AktiveRabatte(Vorgang v, int posNr)
        => v.Positionen.Where(p => p.GvTyp == GvTyp.Rabatt && p.BezugPosNr == posNr && SichtbarePositionen(v).Contains(p))
            .ToList();

    private static List<Position> AktiveBonRabatte(Vorgang v)
        => v.Positionen.Where(p => p.GvTyp == GvTyp.Rabatt && p.BezugPosNr is null && SichtbarePositionen(v).Contains(p))
            .ToList();
}
