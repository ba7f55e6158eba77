/*
 * Keeps the till's master data as JSON records in an IStammdatenSpeicher, each addressed by a type
 * string and a key. This covers operators, settings, product groups, articles, customers,
 * vouchers, open items, suppliers, stock, orders and coupons. Reads go through Alle and Eins,
 * which deserialize with StammJson.Optionen. Most writes go through Speichern, which compares the
 * new JSON with the stored text, writes only on a change, journals old and new values and raises
 * Gespeichert. Counters, bonus accounts, stock levels and stock movements are written to the store
 * directly instead. Login failures and the lockout time live in instance fields, so they last only
 * as long as this service object.
 */
using System.Globalization;
using System.Text.Json;
using Kasse.Core.Journal;
using Kasse.Core.Verkauf;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// CRUD für alle Stammdaten. Jede Änderung geht ans Journal — was wer wann im Stamm geändert
/// hat, ist geschlossen nachvollziehbar. PINs werden im Journal ausgeblendet.
/// </summary>
public sealed class StammdatenService
{
    /// <summary>
    /// Type strings that partition the store; a record is found by type plus key, so one saved
    /// under one of these values is not found under another.
    /// </summary>
    private const string TypAuftrag = "auftrag";
    private const string TypBonus = "bonuskonto";
    private const string TypKunde = "kunde";
    private const string TypGutschein = "gutschein";
    private const string TypOp = "offenerposten";
    private const string TypZaehler = "zaehler";
    private const string TypLieferant = "lieferant";
    private const string TypBestand = "lagerbestand";
    private const string TypBewegung = "lagerbewegung";
    private const string TypBestellung = "bestellung";
    private const string TypCoupon = "rabattcoupon";

    /// <summary>Wenn sich in irgendeinem Stammdatum etwas ändert — die Oberfläche lädt neu.</summary>
    public event Action<string, bool>? Gespeichert;

    /// <summary>
    /// Journal event name used for every change that Speichern actually writes.
    /// </summary>
    public const string Ereignis = "StammdatenGeaendert";
    private const string TypEinstellung = "einstellung";
    private const string TypBediener = "bediener";
    private const string TypHaupt = "hauptwarengruppe";
    private const string TypGruppe = "warengruppe";
    private const string TypArtikel = "artikel";
    private const string TypTastenfeld = "tastenfeld";
    /// <summary>
    /// _speicher holds the JSON records, _journal receives the change log, and _zeit supplies the
    /// UTC time for lockouts, bonus accounts, stock levels, movements and new orders.
    /// </summary>
    private readonly IStammdatenSpeicher _speicher;
    private readonly Journal.Journal _journal;
    private readonly IZeitgeber _zeit;

    /// <summary>
    /// Without a clock, Systemzeit is used; passing one lets tests control lockout and timestamps.
    /// </summary>
    public StammdatenService(IStammdatenSpeicher speicher, Journal.Journal journal, IZeitgeber? zeit = null)
    { _zeit = zeit ?? new Systemzeit(); _speicher = speicher; _journal = journal; }

    /// <summary>
    /// Sorting happens here after loading, because Alle returns records in whatever order the store
    /// yields them.
    /// </summary>
    public IReadOnlyList<Bediener> Bediener() =>
        [.. Alle<Bediener>(TypBediener).OrderBy(b => b.Nr)];

    /// <summary>
    /// Operator keys are nine-digit zero-padded numbers from Schl, e.g. 7 is stored under
    /// 000000007.
    /// </summary>
    public Bediener? Bediener(int nr) => Eins<Bediener>(TypBediener, Schl(nr));

    public void BedienerSpeichern(Bediener b, string? neuePin, Bediener ausfuehrend)
    {
        // The rights check runs before any validation, so an operator without Stammdaten rights
        // gets no hint about invalid input.
        Pruefe(ausfuehrend, Recht.Stammdaten);
        if (string.IsNullOrWhiteSpace(b.Name)) throw new ArgumentException("Name fehlt.");
        // A new PIN is hashed. If no new PIN is given and b carries no hash, the stored hash of
        // the same number is taken over, so an operator can be edited without resending the PIN.
        if (neuePin is not null) b = b with { PinHash = Pin.Hashen(neuePin) };
        else if (string.IsNullOrEmpty(b.PinHash)) b = b with { PinHash = Bediener(b.Nr)?.PinHash };
        // Throws only when there is neither a new PIN nor a stored hash, e.g. a new operator
        // created without a PIN.
        if (string.IsNullOrEmpty(b.PinHash)) throw new ArgumentException("Bitte eine PIN vergeben.");
        // Der Schlüsselcode bleibt unberührt — er ändert sich nur über KellnerschluesselSetzen.
        b = b with { SchluesselHash = Bediener(b.Nr)?.SchluesselHash };
        // The duplicate check runs only for a new PIN and tests it with Pin.Pruefen against each
        // other active operator; inactive operators are not checked.
        if (neuePin is not null && Bediener().Any(x => x.Nr != b.Nr && x.Aktiv && Pin.Pruefen(neuePin, x.PinHash)))
            throw new ArgumentException("Diese PIN ist bereits vergeben.");
        // The journal gets a copy with the PIN and the key hash masked.
        Speichern(TypBediener, Schl(b.Nr), b, ausfuehrend,
            b with { PinHash = "***", SchluesselHash = string.IsNullOrEmpty(b.SchluesselHash) ? b.SchluesselHash : "***" });
    }

    /// <summary>Legt einem Bediener seinen Schlüsselcode fest — oder löscht ihn mit leerem Code.</summary>
    public void KellnerschluesselSetzen(int nr, string? code, Bediener ausfuehrend)
    {
        // Same right as for editing operators; the operator must already exist.
        Pruefe(ausfuehrend, Recht.Stammdaten);
        var b = Bediener(nr) ?? throw new InvalidOperationException("Bediener nicht gefunden.");
        // hash stays null for an empty or whitespace code, and storing that null removes the key.
        string? hash = null;
        if (!string.IsNullOrWhiteSpace(code))
        {
            // The length is counted after trimming, e.g. " 12 " counts as two characters and is
            // rejected.
            if (code.Trim().Length < 4)
                throw new ArgumentException("Der Schlüsselcode ist zu kurz. Bitte den Schlüssel auf das Schloss legen.");
            hash = Stammdaten.Bediener.SchluesselHashen(code);
            // Key hashes are compared by plain equality against every other operator, active or
            // not.
            if (Bediener().Any(x => x.Nr != nr && x.SchluesselHash == hash))
                throw new ArgumentException("Dieser Schlüssel gehört schon einem anderen Bediener.");
        }
        b = b with { SchluesselHash = hash };
        // The journal copy masks the PIN hash and shows the key as masked, or as null when it was
        // removed.
        Speichern(TypBediener, Schl(nr), b, ausfuehrend,
            b with { PinHash = "***", SchluesselHash = hash is null ? null : "***" });
    }

    /// <summary>Für die allererste Inbetriebnahme: einen Chef anlegen, solange es noch keinen gibt.</summary>
    public Bediener ErstenChefAnlegen(string name, string pin)
    {
        // Allowed only while the store holds no operators at all, inactive ones included.
        if (Bediener().Count > 0) throw new InvalidOperationException("Es gibt bereits Bediener.");
        // The first chief always gets number 1 and the right Recht.Chef.
        var chef = new Bediener { Nr = 1, Name = name, Rechte = Recht.Chef, PinHash = Pin.Hashen(pin) };
        // There is no acting operator yet, so no rights check runs and the journal entry has no
        // operator number.
        Speichern(TypBediener, Schl(1), chef, null, chef with { PinHash = "***" });
        return chef;
    }

    /// <summary>
    /// Failure count and lockout end are not persisted; a new service instance starts unlocked with
    /// zero failures.
    /// </summary>
    private int _fehlversuche;
    private DateTimeOffset? _gesperrtBis;

    // Nicht magische Zeichenfolgen — die Anzeige der Protokoll-Zeile hängt an denselben Namen,
    // und eine Umbenennung an nur einer Stelle darf nicht ungesehen bleiben.
    public const string AnmeldungFehlgeschlagen = "AnmeldungFehlgeschlagen";
    public const string AnmeldungGesperrt = "AnmeldungGesperrt";

    /// <summary>Findet den Bediener zur PIN. Jeder Fehlversuch wird im Journal protokolliert, nach
    /// einer Serie wird gesperrt — pro Sitzung, im einstellbaren Umfang.</summary>
    public Bediener? Anmelden(string pin)
    {
        // Settings are read on every attempt, so changes to the lockout threshold apply at once.
        var einstellungen = KassenEinstellungen();
        var jetzt = _zeit.JetztUtc;
        // While locked, every attempt is refused before the PIN is checked. The remaining minutes
        // round up, e.g. 2.1 minutes left is shown as 3.
        if (_gesperrtBis is { } gesperrt && jetzt < gesperrt)
            throw new UnauthorizedAccessException($"Zu viele falsche PINs. Anmeldung wieder möglich in {Math.Ceiling((gesperrt - jetzt).TotalMinutes)} Min.");
        // The first active operator whose PIN hash accepts the input wins.
        var bediener = Bediener().FirstOrDefault(b => b.Aktiv && Pin.Pruefen(pin, b.PinHash));
        // Oder den Schlüsselcode eines Kellners auf seinem Schloss — beides in einem Feld.
        if (bediener is null && pin.Trim().Length >= 4)
        {
            // Tried only when the PIN found nobody and the trimmed input has at least four
            // characters, matching the minimum used when a key is set.
            var hash = Stammdaten.Bediener.SchluesselHashen(pin);
            bediener = Bediener().FirstOrDefault(b => b.Aktiv && b.SchluesselHash == hash);
        }
        // Any success clears both the failure count and the lock.
        if (bediener is not null) { _fehlversuche = 0; _gesperrtBis = null; return bediener; }

        _fehlversuche++;
        // Only the running count is journaled, not the entered text.
        _journal.Schreiben(AnmeldungFehlgeschlagen, new { _fehlversuche });
        // A threshold of 0 turns the lockout off. With threshold 3 and 5 minutes, the third
        // failure sets the lock to now plus 5 minutes, resets the count to 0 and throws instead of
        // returning null.
        if (einstellungen.PinSperreNachFehlversuchen > 0 && _fehlversuche >= einstellungen.PinSperreNachFehlversuchen)
        {
            _gesperrtBis = jetzt.AddMinutes(einstellungen.PinSperreMinuten);
            _fehlversuche = 0;
            _journal.Schreiben(AnmeldungGesperrt, new { Bis = _gesperrtBis });
            throw new UnauthorizedAccessException($"Zu viele falsche PINs. Die Anmeldung ist für {einstellungen.PinSperreMinuten} Min. gesperrt.");
        }
        return null;
    }

    /// <summary>
    /// Settings records share the type einstellung and differ by a fixed key. A missing record
    /// yields a default object, never null.
    /// </summary>
    public KassenEinstellungen KassenEinstellungen() =>
        Eins<KassenEinstellungen>(TypEinstellung, "kasse") ?? new KassenEinstellungen();

    public Gastro.GastroEinstellungen GastroEinstellungen() =>
        Eins<Gastro.GastroEinstellungen>(TypEinstellung, "gastro") ?? new Gastro.GastroEinstellungen();
    /// <summary>
    /// Rights check, the object's own validation, then store under key gastro.
    /// </summary>
    public void GastroEinstellungenSpeichern(Gastro.GastroEinstellungen e, Bediener von)
    { Pruefe(von, Recht.Einstellungen); e.Pruefen(); Speichern(TypEinstellung, "gastro", e, von); }

    public EBon.EBonEinstellungen EBonEinstellungen() =>
        Eins<EBon.EBonEinstellungen>(TypEinstellung, "ebon") ?? new EBon.EBonEinstellungen();

    public void EBonEinstellungenSpeichern(EBon.EBonEinstellungen e, Bediener von)
    {
        Pruefe(von, Recht.Einstellungen);
        // Server has all trailing slashes removed and null becomes an empty string. A blank access
        // key becomes null, so an empty key is never stored.
        e = e with { Server = (e.Server ?? "").Trim().TrimEnd('/'),
                     Zugangsschluessel = string.IsNullOrWhiteSpace(e.Zugangsschluessel) ? null : e.Zugangsschluessel.Trim() };
        // Validation runs on the normalized values.
        e.Pruefen();
        // Im Journal steht nur der Anfang des Schlüssels, damit er dort nicht im Klartext liegt.
        var fuerJournal = e with
        {
            Zugangsschluessel = e.Zugangsschluessel is { Length: > 8 } s
                ? string.Concat(s.AsSpan(0, 6), "…") : e.Zugangsschluessel,
        };
        // The store gets the full key; only the journal gets the shortened copy, where a key
        // longer than eight characters shows its first six characters plus an ellipsis.
        Speichern(TypEinstellung, "ebon", e, von, fuerJournal);
    }

    public Sicherung.SicherungEinstellungen SicherungEinstellungen() =>
        Eins<Sicherung.SicherungEinstellungen>(TypEinstellung, "sicherung") ?? new Sicherung.SicherungEinstellungen();

    public void SicherungEinstellungenSpeichern(Sicherung.SicherungEinstellungen e, Bediener von)
    {
        Pruefe(von, Recht.Einstellungen);
        // Validation runs on the object as passed; the USB folder is trimmed, or set to null when
        // blank, only afterwards.
        e.Pruefen();
        Speichern(TypEinstellung, "sicherung", e with { UsbOrdner = string.IsNullOrWhiteSpace(e.UsbOrdner) ? null : e.UsbOrdner.Trim() }, von);
    }

    public Export.DatevKonten DatevKonten() =>
        Eins<Export.DatevKonten>(TypEinstellung, "datev") ?? new Export.DatevKonten();

    /// <summary>
    /// Account settings get a rights check only; no validation runs here.
    /// </summary>
    public void DatevKontenSpeichern(Export.DatevKonten k, Bediener von)
    { Pruefe(von, Recht.Einstellungen); Speichern(TypEinstellung, "datev", k, von); }

    public void KassenEinstellungenSpeichern(KassenEinstellungen e, Bediener von)
    {
        Pruefe(von, Recht.Einstellungen);
        e.Pruefen();
        // Stored under key kasse, which KassenEinstellungen and Anmelden read back.
        Speichern(TypEinstellung, "kasse", e, von);
    }

    // --- Warengruppen ---

    public IReadOnlyList<Hauptwarengruppe> Hauptwarengruppen() =>
        [.. Alle<Hauptwarengruppe>(TypHaupt).OrderBy(h => h.Nr)];

    public void HauptwarengruppeSpeichern(Hauptwarengruppe h, Bediener von)
    {
        // Main groups are stored with the Schl key of their number, so saving an existing number
        // overwrites that group.
        Pruefe(von, Recht.Stammdaten);
        if (string.IsNullOrWhiteSpace(h.Bezeichnung)) throw new ArgumentException("Bezeichnung fehlt.");
        Speichern(TypHaupt, Schl(h.Nr), h, von);
    }

    public IReadOnlyList<Warengruppe> Warengruppen() =>
        [.. Alle<Warengruppe>(TypGruppe).OrderBy(g => g.Nr)];

    /// <summary>
    /// Uses the same nine-digit key as WarengruppeSpeichern writes.
    /// </summary>
    public Warengruppe? Warengruppe(int nr) => Eins<Warengruppe>(TypGruppe, Schl(nr));

    public void WarengruppeSpeichern(Warengruppe g, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        if (string.IsNullOrWhiteSpace(g.Bezeichnung)) throw new ArgumentException("Bezeichnung fehlt.");
        // All on an empty list is true, so while no main group exists, every product group is
        // rejected.
        if (Hauptwarengruppen().All(h => h.Nr != g.HauptwarengruppeNr))
            throw new ArgumentException("Hauptwarengruppe existiert nicht.");
        Speichern(TypGruppe, Schl(g.Nr), g, von);
    }

    /// <summary>Wie viele Artikel an eine Warengruppe hängen — vor dem Löschen zu prüfen.</summary>
    public int AnzahlArtikelInGruppe(int nr) => Artikel().Count(a => a.Aktiv && a.WarengruppeNr == nr);

    // --- Artikel ---

    public IReadOnlyList<ArtikelStamm> Artikel() => [.. Alle<ArtikelStamm>(TypArtikel)];

    /// <summary>
    /// Articles are keyed by their number exactly as given, without padding or trimming.
    /// </summary>
    public ArtikelStamm? Artikel(string nummer) => Eins<ArtikelStamm>(TypArtikel, nummer);

    /// <summary>Barcode-Scan an der Kasse: Nummer oder Barcode, mehrere EANs je Artikel.</summary>
    public ArtikelStamm? NachCode(string code)
    {
        // An exact article number wins over barcodes. An inactive match falls through to the
        // barcode search, which also returns only active articles.
        var a = Artikel(code);
        if (a is not null && a.Aktiv) return a;
        return Artikel().FirstOrDefault(x => x.Aktiv && x.Barcodes.Contains(code));
    }

    /// <summary>
    /// The filters combine with AND. The text matches an exact number ignoring case, part of the
    /// name, or an exact barcode; blank text matches every active article passing the other
    /// filters.
    /// </summary>
    public IReadOnlyList<ArtikelStamm> Suchen(string text, int? warengruppe = null, string? lieferant = null) =>
        [.. Artikel().Where(a => a.Aktiv
            && (warengruppe is null || a.WarengruppeNr == warengruppe)
            && (lieferant is null || a.LieferantNr == lieferant)
            && (string.IsNullOrWhiteSpace(text) || a.Nummer.Equals(text, StringComparison.OrdinalIgnoreCase)
                || a.Bezeichnung.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || a.Barcodes.Contains(text)))
            .OrderBy(a => a.Bezeichnung, StringComparer.CurrentCultureIgnoreCase)];

    public void ArtikelSpeichern(ArtikelStamm a, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        // The article validates itself first, then the group must exist.
        a.Pruefen();
        if (Warengruppe(a.WarengruppeNr) is null) throw new ArgumentException("Warengruppe existiert nicht.");
        foreach (var code in a.Barcodes)
        {
            // Each code goes through NachCode, so it also clashes with another active article's
            // number. Inactive articles are not found there, so their codes can be taken over.
            var anderer = NachCode(code);
            if (anderer is not null && anderer.Nummer != a.Nummer)
                throw new ArgumentException($"Barcode {code} gehört bereits zu Artikel {anderer.Nummer}.");
        }
        Speichern(TypArtikel, a.Nummer, a, von);
    }

    /// <summary>Artikel werden nie gelöscht (alte Belege sollen den Namen zeigen können) — nur ausgeblendet.</summary>
    public void ArtikelDeaktivieren(string nummer, Bediener von)
    {
        // The lookup comes before the rights check, so an unknown number reports "not found" even
        // to an operator without rights.
        var a = Artikel(nummer) ?? throw new ArgumentException("Artikel nicht gefunden.");
        Pruefe(von, Recht.Stammdaten);
        // Only the Aktiv flag changes; the record stays, and Artikel(nummer) still finds it.
        Speichern(TypArtikel, nummer, a with { Aktiv = false }, von);
    }

    /// <summary>
    /// One key layout, stored under key standard; a new empty Tastenfeld is returned when none is
    /// stored.
    /// </summary>
    public Tastenfeld Tastenfeld() =>
        Eins<Tastenfeld>(TypTastenfeld, "standard") ?? new Tastenfeld();

    public void TastenfeldSpeichern(Tastenfeld t, Bediener von)
    {
        // Needs its own right, Recht.Tastenfeld, not Stammdaten.
        Pruefe(von, Recht.Tastenfeld);
        Speichern(TypTastenfeld, "standard", t, von);
    }

    public Beleg.BelegEinstellungen BelegEinstellungen() =>
        Eins<Beleg.BelegEinstellungen>(TypEinstellung, "beleg") ?? new Beleg.BelegEinstellungen();

    public void BelegEinstellungenSpeichern(Beleg.BelegEinstellungen e, Bediener von)
    {
        Pruefe(von, Recht.Einstellungen);
        // Validation before storing under key beleg.
        e.Pruefen();
        Speichern(TypEinstellung, "beleg", e, von);
    }

    /// <summary>
    /// Invariant culture keeps keys the same on every machine, e.g. 42 becomes 000000042.
    /// </summary>
    private static string Schl(int nr) => nr.ToString("D9", CultureInfo.InvariantCulture);

    /// <summary>
    /// Loads every record of a type. Callers sort, because the store decides the order.
    /// </summary>
    private IEnumerable<T> Alle<T>(string typ) => _speicher.AlleLaden(typ).Select(j => JsonSerializer.Deserialize<T>(j, StammJson.Optionen)!);
    private T? Eins<T>(string typ, string schl) where T : class
    {
        // Returns null when the store has no record under this key.
        var j = _speicher.Laden(typ, schl);
        return j is null ? null : JsonSerializer.Deserialize<T>(j, StammJson.Optionen);
    }

    /// <summary>
    /// protokollierbar, when given, replaces the new value in the journal; it is used to mask PINs
    /// and access keys.
    /// </summary>
    private void Speichern<T>(string typ, string schluessel, T neu, Bediener? von, object? protokollierbar = null)
    {
        // The comparison is on serialized JSON text. It detects "unchanged" only when the stored
        // text matches what Serialize produces now.
        var alt = _speicher.Laden(typ, schluessel);
        var neuJson = JsonSerializer.Serialize(neu, StammJson.Optionen);
        // Unchanged data raises Gespeichert with false and writes neither the store nor the
        // journal.
        if (alt == neuJson) { Gespeichert?.Invoke(typ, false); return; }
        _speicher.Speichern(typ, schluessel, neuJson);
        // Clone lets the old value outlive the parsed JsonDocument.
        object? altObj = alt is null ? null : JsonDocument.Parse(alt).RootElement.Clone();
        // For operators, the old record is replaced by a fixed text because it contains hashes;
        // the new side is the masked copy the caller passes.
        if (typ == TypBediener && altObj is not null) altObj = "(Bediener, PIN ausgeblendet)";
        // The journal operator is the acting operator's number as text, or null without one.
        _journal.Schreiben(Ereignis, new { Typ = typ, Schluessel = schluessel, Alt = altObj, Neu = protokollierbar ?? (object)neu }, von?.Nr.ToString());
        Gespeichert?.Invoke(typ, true);
    }

    // --- Warenwirtschaft ---

    /// <summary>Zählt den Zähler des Kreises hoch und gibt die nächste Nummer aus — fortlaufend,
    /// lückenlos, über Neustarts hinweg.</summary>
    internal long NaechsteNummer(string kreis)
    {
        // A missing counter counts as 0, so the first number of each series is 1.
        var akt = Eins<ZaehlerStand>(TypZaehler, kreis)?.Wert ?? 0;
        var neu = akt + 1;
        // Written directly, bypassing Speichern: no journal entry and no Gespeichert event for the
        // counter itself.
        _speicher.Speichern(TypZaehler, kreis, JsonSerializer.Serialize(new ZaehlerStand(neu), StammJson.Optionen));
        return neu;
    }
    private sealed record ZaehlerStand(long Wert);

    /// <summary>
    /// By default only open orders are listed, newest number first.
    /// </summary>
    public IReadOnlyList<Auftrag> Auftraege(bool auchErledigte = false) =>
        [.. Alle<Auftrag>(TypAuftrag).Where(a => auchErledigte || a.Status == AuftragStatus.Offen).OrderByDescending(a => a.Nr)];
    /// <summary>
    /// Orders use eight-digit keys, not Schl's nine digits.
    /// </summary>
    public Auftrag? Auftrag(long nr) => Eins<Auftrag>(TypAuftrag, nr.ToString("D8"));

    public Auftrag AuftragSpeichern(Auftrag a, Bediener? von)
    {
        // A null operator skips the rights check, and the journal entry then has no operator
        // number.
        if (von is not null) Pruefe(von, Recht.Verkaufen);
        if (a.Positionen.Count == 0) throw new ArgumentException("Der Auftrag hat keine Positionen.");
        if (string.IsNullOrWhiteSpace(a.KundeNr) && string.IsNullOrWhiteSpace(a.Name))
            throw new ArgumentException("Bitte Kunde oder Namen angeben.");
        // Nr 0 marks a new order: it takes the next number of the auftrag counter and the creation
        // time. Existing orders keep both.
        if (a.Nr == 0) a = a with { Nr = NaechsteNummer(TypAuftrag), AngelegtUtc = _zeit.JetztUtc };
        Speichern(TypAuftrag, a.Nr.ToString("D8"), a, von);
        return a;
    }

    /// <summary>
    /// Customers without an account have 0 points.
    /// </summary>
    public long Bonuspunkte(string kundeNr) => Eins<Bonuskonto>(TypBonus, kundeNr)?.Punkte ?? 0;

    /// <summary>Bucht Punkte auf ein Kundenkonto. Pro Kunde ist genau ein Datensatz — nichts, was an
    /// diesem Punkt passiert, betrifft einen anderen Kunden.</summary>
    internal void BonusBuchen(string kundeNr, long punkte, long? bonNr, string? bediener)
    {
        // Zero points change nothing and write no journal entry.
        if (punkte == 0) return;
        // The balance never drops below 0. E.g. 30 points minus 50 gives 0, while the journal
        // still records the requested -50.
        var neu = Math.Max(0, Bonuspunkte(kundeNr) + punkte);
        // Written directly, without Speichern, so no change comparison and no Gespeichert event.
        _speicher.Speichern(TypBonus, kundeNr, JsonSerializer.Serialize(new Bonuskonto(kundeNr, neu, _zeit.JetztUtc), StammJson.Optionen));
        _journal.Schreiben("BonusGebucht", new { kundeNr, punkte, stand = neu, bonNr },
            bediener);
    }

    /// <summary>
    /// Numbers are padded to 12 characters with zeros, so numeric ones sort by value, e.g. 999
    /// before 10001.
    /// </summary>
    public IReadOnlyList<Kunde> Kunden() =>
        [.. Alle<Kunde>(TypKunde).OrderBy(k => k.Nummer.PadLeft(12, '0'), StringComparer.Ordinal)];
    public Kunde? Kunde(string nummer) => Eins<Kunde>(TypKunde, nummer);

    /// <summary>
    /// The search text is trimmed. It matches an exact number, or part of the name, company or
    /// place; inactive customers never match.
    /// </summary>
    public IReadOnlyList<Kunde> KundenSuchen(string text) =>
        [.. Kunden().Where(k => k.Aktiv && (string.IsNullOrWhiteSpace(text)
            || k.Nummer.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase)
            || k.Name.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase)
            || (k.Firma?.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false)
            || (k.Ort?.Contains(text.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false)))];

    /// <summary>Findet den Kunden zu einer eingescannten Treuekarte — <c>null</c>, wenn die Karte
    /// unbekannt oder der Kunde gesperrt ist.</summary>
    public Kunde? KundeZurKarte(string karte) =>
        string.IsNullOrWhiteSpace(karte) ? null
        : Kunden().FirstOrDefault(k => k.Aktiv
            && string.Equals(k.Kartennummer, karte.Trim(), StringComparison.OrdinalIgnoreCase));

    public void KundeSpeichern(Kunde k, Bediener von)
    {
        // Eine Karte gehört genau einem Kunden — sonst liegt beim Scan nicht fest, wessen sie ist.
        if (!string.IsNullOrWhiteSpace(k.Kartennummer))
        {
            // KundeZurKarte only finds active customers, so a card held by an inactive customer
            // does not block.
            var anderer = KundeZurKarte(k.Kartennummer);
            // The comparison uses the trimmed number, matching the key the customer is stored
            // under.
            if (anderer is not null && anderer.Nummer != k.Nummer.Trim())
                throw new ArgumentException($"Die Kartennummer gehört schon zu {anderer.Anzeige}.");
        }
        // The card check runs before the rights check.
        Pruefe(von, Recht.Kundendaten);
        k.Pruefen();
        // Both the key and the stored number are trimmed.
        Speichern(TypKunde, k.Nummer.Trim(), k with { Nummer = k.Nummer.Trim() }, von);
    }

    /// <summary>Nächste freie Kundennummer — mindestens 10.001, darunter bleibt Luft für alte Nummern.</summary>
    public string NaechsteKundennummer()
    {
        // Non-numeric customer numbers are ignored. A highest number of 10000 or less gives 10001;
        // e.g. a highest of 12345 gives 12346.
        const long KundennummerAb = 10000;
        long hoechste = 0;
        foreach (var k in Kunden())
            if (long.TryParse(k.Nummer, out var n) && n > hoechste) hoechste = n;
        return (Math.Max(hoechste, KundennummerAb) + 1).ToString();
    }
    /// <summary>
    /// Newest issued voucher first.
    /// </summary>
    public IReadOnlyList<Gutschein> Gutscheine() =>
        [.. Alle<Gutschein>(TypGutschein).OrderByDescending(g => g.AusgegebenUtc)];
    public Gutschein? Gutschein(string nummer) => Eins<Gutschein>(TypGutschein, nummer.Trim());

    internal void GutscheinSchreiben(Gutschein g, string? bediener)
    {
        // Speichern gets no operator here. A second journal entry with the amounts and the given
        // operator follows even when Speichern found nothing changed.
        Speichern(TypGutschein, g.Nummer, g, null);
        _journal.Schreiben("GutscheinGeaendert", new { g.Nummer, g.WertCent, g.RestCent }, bediener);
    }

    /// <summary>Sperrt oder entsperrt einen Gutschein.</summary>
    public void GutscheinSperren(string nummer, bool gesperrt, Bediener von)
    {
        Pruefe(von, Recht.Gutscheine);
        // The number is trimmed on lookup, and the record is rewritten under its stored number.
        var g = Gutschein(nummer) ?? throw new ArgumentException("Gutschein nicht gefunden.");
        Speichern(TypGutschein, g.Nummer, g with { Gesperrt = gesperrt }, von);
    }
    /// <summary>
    /// Unsettled items only by default, oldest date first.
    /// </summary>
    public IReadOnlyList<OffenerPosten> OffenePosten(bool auchErledigte = false) =>
        [.. Alle<OffenerPosten>(TypOp).Where(o => auchErledigte || !o.Erledigt).OrderBy(o => o.DatumUtc)];

    public OffenerPosten? OffenerPosten(string rechnungsNr) => Eins<OffenerPosten>(TypOp, rechnungsNr.Trim());

    /// <summary>Mahnstufe um eins erhöhen, höchstens bis Stufe 3.</summary>
    public OffenerPosten Mahnen(string rechnungsNr, DateOnly heute, Bediener von)
    {
        Pruefe(von, Recht.Kundendaten);
        // The invoice number is trimmed on lookup.
        var p = OffenerPosten(rechnungsNr) ?? throw new ArgumentException($"Rechnung {rechnungsNr} ist unbekannt.");
        if (p.Erledigt) throw new InvalidOperationException("Die Rechnung ist bezahlt.");
        // Stages go 0, 1, 2, 3; from stage 3 on, further reminders throw.
        if (p.Mahnstufe >= 3) throw new InvalidOperationException("Die letzte Mahnstufe ist erreicht.");
        p = p with { Mahnstufe = p.Mahnstufe + 1, LetzteMahnung = heute };
        // Journaled through OffenenPostenSchreiben with the operator number as text.
        OffenenPostenSchreiben(p, von.Nr.ToString());
        return p;
    }

    /// <summary>Schreibt einen (veränderten) offenen Posten — Mahnstufe, Bezahlung, Abbuchung.</summary>
    internal void OffenenPostenSchreiben(OffenerPosten op, string? bediener)
    {
        // Like GutscheinSchreiben: Speichern without an operator, then a separate entry with the
        // amounts.
        Speichern(TypOp, op.RechnungsNr, op, null);
        _journal.Schreiben("OffenerPostenGeaendert", new { op.RechnungsNr, op.KundeNr, op.BetragCent, op.BezahltCent }, bediener);
    }
    /// <summary>
    /// Ordinal sort, so "10" comes before "9".
    /// </summary>
    public IReadOnlyList<Lieferant> Lieferanten() =>
        [.. Alle<Lieferant>(TypLieferant).OrderBy(l => l.Nummer, StringComparer.Ordinal)];
    public Lieferant? Lieferant(string nr) => Eins<Lieferant>(TypLieferant, nr.Trim());

    public void LieferantSpeichern(Lieferant l, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        l.Pruefen();
        // Key and stored number are trimmed.
        Speichern(TypLieferant, l.Nummer.Trim(), l with { Nummer = l.Nummer.Trim() }, von);
    }

    /// <summary>Aktueller Lagerbestand in Stück (der gebuchte Ist-Stand).</summary>
    public decimal Bestand(string artikelNr) => Eins<Lagerbestand>(TypBestand, artikelNr)?.Bestand ?? 0m;

    /// <summary>
    /// Overwrites the level with a new timestamp and writes no journal entry.
    /// </summary>
    private void BestandSetzen(string artikelNr, decimal bestand) =>
        _speicher.Speichern(TypBestand, artikelNr, JsonSerializer.Serialize(
            new Lagerbestand(artikelNr, bestand, _zeit.JetztUtc), StammJson.Optionen));

    /// <summary>
    /// Adds menge to the current stock; negative amounts reduce it and can take it below zero.
    /// </summary>
    private decimal Buchen(string artikelNr, decimal menge, LagerbewegungArt art, string? beleg, long? ek, string? bediener,
        bool protokollieren = true)
    {
        var neu = Bestand(artikelNr) + menge;
        BestandSetzen(artikelNr, neu);
        if (protokollieren)
        {
            // Each logged movement takes the next number of the movement counter, stored under a
            // ten-digit key.
            var b = new Lagerbewegung(NaechsteNummer(TypBewegung), _zeit.JetztUtc, artikelNr, art, menge, neu, beleg, ek, bediener);
            _speicher.Speichern(TypBewegung, b.Nr.ToString("D10"), JsonSerializer.Serialize(b, StammJson.Optionen));
            _journal.Schreiben("Lagerbewegung", b, bediener);
        }
        return neu;
    }

    /// <summary>Verkauf schreibt vom Bestand ab. Stückliste → die Teile, nicht der Satz.</summary>
    internal void Verkauft(string artikelNr, decimal menge)
    {
        var a = Artikel(artikelNr);
        // Unknown article numbers are ignored silently.
        if (a is null) return;
        if (a.Stueckliste.Count > 0)
        {
            // A bill of materials books its parts with multiplied quantities, e.g. selling 2 sets
            // whose part quantity is 3 books -6 on that part; nested lists recurse further.
            foreach (var t in a.Stueckliste) Verkauft(t.ArtikelNr, t.Menge * menge);
            return;
        }
        // Sales reduce stock without a movement record or journal entry.
        if (a.Lagerfuehrung)
            Buchen(artikelNr, -menge, LagerbewegungArt.Verkauf, null, null, null, protokollieren: false);
    }

    /// <summary>
    /// Wareneingang: Bestand erhöhen und den EK — sofern ein neuer angegeben ist — als
    /// Zugangs-EK fortschreiben.
    /// </summary>
    public decimal Wareneingang(string artikelNr, decimal menge, long? neuerEkCent, string? beleg, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        var a = Artikel(artikelNr) ?? throw new ArgumentException($"Artikel {artikelNr} ist unbekannt.");
        // Only zero is refused; negative quantities reduce stock.
        if (menge == 0) throw new ArgumentException("Menge 0 ist kein Wareneingang.");
        // A different purchase price first updates the article through ArtikelSpeichern, with its
        // own rights check, validation and journal entry.
        if (neuerEkCent is { } ek && ek != a.EkNettoCent) ArtikelSpeichern(a with { EkNettoCent = ek }, von);
        return Buchen(artikelNr, menge, LagerbewegungArt.Wareneingang, beleg, neuerEkCent ?? a.EkNettoCent, von.Nr.ToString());
    }

    /// <summary>Inventur: der gezählte Ist-Stand wird Bestand, die Differenz als Bewegung protokolliert.</summary>
    public decimal Inventur(string artikelNr, decimal gezaehlt, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        if (Artikel(artikelNr) is null) throw new ArgumentException($"Artikel {artikelNr} ist unbekannt.");
        // E.g. stock 12, counted 9: movement -3, new stock 9.
        var differenz = gezaehlt - Bestand(artikelNr);
        return Buchen(artikelNr, differenz, LagerbewegungArt.Inventur, "Inventur", null, von.Nr.ToString());
    }

    /// <summary>
    /// Loads all movements and filters in memory; ordered by movement number.
    /// </summary>
    public IReadOnlyList<Lagerbewegung> Lagerbewegungen(string? artikelNr = null) =>
        [.. Alle<Lagerbewegung>(TypBewegung).Where(b => artikelNr is null || b.ArtikelNr == artikelNr).OrderBy(b => b.Nr)];

    /// <summary>Lagerbewertung: EK × Bestand. Negative Bestände werden im Wert nicht negativ gerechnet.</summary>
    public IReadOnlyList<Lagerwert> Lagerbewertung() =>
        [.. Artikel().Where(a => a.Lagerfuehrung && a.Stueckliste.Count == 0)
            .Select(a => { var b = Bestand(a.Nummer); return new Lagerwert(a.Nummer, a.Bezeichnung, a.WarengruppeNr, b, a.EkNettoCent, (long)Math.Round(Math.Max(0, b) * a.EkNettoCent), a.Mindestbestand); })
            .OrderBy(w => w.ArtikelNr, StringComparer.Ordinal)];

    /// <summary>
    /// By default lists orders that are open or already ordered, newest first.
    /// </summary>
    public IReadOnlyList<Bestellung> Bestellungen(bool auchErledigte = false) =>
        [.. Alle<Bestellung>(TypBestellung).Where(b => auchErledigte || b.Status is BestellStatus.Offen or BestellStatus.Bestellt).OrderByDescending(b => b.Nr)];
    public Bestellung? Bestellung(long nr) => Eins<Bestellung>(TypBestellung, nr.ToString("D8"));

    /// <summary>Artikel unter Mindestbestand, je Lieferant gesammelt, auf Sollbestand bestellt.
    /// Nur was noch offen bestellt ist, wird angerechnet — gelieferte Mengen nicht doppelt.</summary>
    public IReadOnlyList<Bestellung> Bestellvorschlag()
    {
        // Outstanding quantity per article over those orders: ordered minus delivered.
        var offen = Bestellungen()
            .SelectMany(b => b.Positionen)
            .GroupBy(p => p.ArtikelNr)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Menge - p.Geliefert));

        // Supply is stock plus outstanding, and anything below its minimum is ordered. Articles
        // without a supplier group under an empty key. Quantity is the larger of target and
        // minimum, minus supply, at least 1; e.g. min 5, target 20, stock 2, outstanding 3 gives
        // 15. Proposals are returned, not stored.
        return [.. Artikel()
            .Where(a => a.Aktiv && a.Lagerfuehrung && a.Stueckliste.Count == 0)
            .Select(a => (a, vorrat: Bestand(a.Nummer) + offen.GetValueOrDefault(a.Nummer)))
            .Where(x => x.vorrat < x.a.Mindestbestand)
            .GroupBy(x => x.a.LieferantNr ?? "")
            .Select(g => new Bestellung
            {
                LieferantNr = g.Key, Status = BestellStatus.Offen, AngelegtUtc = _zeit.JetztUtc,
                Positionen = [.. g.Select(x => new BestellPosition(x.a.Nummer, x.a.Bezeichnung, x.a.LieferantenArtikelNr,
                    Math.Max(1, Math.Max(x.a.Sollbestand, x.a.Mindestbestand) - x.vorrat), x.a.EkNettoCent, 0))],
            })];
    }

    public Bestellung BestellungSpeichern(Bestellung b, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        if (string.IsNullOrWhiteSpace(b.LieferantNr)) throw new ArgumentException("Bitte einen Lieferanten wählen.");
        if (b.Positionen.Count == 0) throw new ArgumentException("Die Bestellung hat keine Positionen.");
        // As with orders, Nr 0 marks a new one and takes the next number of its own counter.
        if (b.Nr == 0) b = b with { Nr = NaechsteNummer(TypBestellung), AngelegtUtc = _zeit.JetztUtc };
        Speichern(TypBestellung, b.Nr.ToString("D8"), b, von);
        return b;
    }

    /// <summary>Wareneingang aus einer Bestellung: was kommt, wird Bestand — und der EK.</summary>
    public Bestellung BestellungEingang(long nr, IReadOnlyDictionary<string, decimal> mengen, Bediener von)
    {
        var b = Bestellung(nr) ?? throw new ArgumentException($"Bestellung {nr} ist unbekannt.");
        // Delivered or cancelled orders take no more goods.
        if (b.Status is BestellStatus.Geliefert or BestellStatus.Storniert)
            throw new InvalidOperationException("Diese Bestellung ist abgeschlossen.");
        var positionen = b.Positionen.Select(p =>
        {
            // Positions missing from mengen or given 0 stay unchanged; deliveries may exceed the
            // ordered amount.
            if (!mengen.TryGetValue(p.ArtikelNr, out var m) || m == 0) return p;
            // Each delivered position runs Wareneingang with the position's price, which can
            // update the article's price.
            Wareneingang(p.ArtikelNr, m, p.EkCent, $"Bestellung {nr}", von);
            return p with { Geliefert = p.Geliefert + m };
        }).ToList();
        // Complete once every position has delivered at least its ordered amount. Otherwise the
        // status becomes Bestellt, even if it was Offen.
        var fertig = positionen.All(p => p.Geliefert >= p.Menge);
        return BestellungSpeichern(b with { Positionen = positionen, Status = fertig ? BestellStatus.Geliefert : BestellStatus.Bestellt }, von);
    }

    /// <summary>Meldedaten der Firma.</summary>
    public Meldedaten Meldedaten() => Eins<Meldedaten>(TypEinstellung, "meldung") ?? new Meldedaten();

    public void MeldedatenSpeichern(Meldedaten m, Bediener von)
    {
        Pruefe(von, Recht.Einstellungen);
        // Stored under key meldung without further validation.
        Speichern(TypEinstellung, "meldung", m, von);
    }

    public IReadOnlyList<Rabattcoupon> Rabattcoupons() =>
        [.. Alle<Rabattcoupon>(TypCoupon).OrderBy(c => c.Code)];
    /// <summary>
    /// The code is trimmed on lookup, matching the trimmed key used when saving.
    /// </summary>
    public Rabattcoupon? Rabattcoupon(string code) => Eins<Rabattcoupon>(TypCoupon, code.Trim());

    public void RabattcouponSpeichern(Rabattcoupon c, Bediener von)
    {
        Pruefe(von, Recht.Stammdaten);
        c.Pruefen();
        // Key and stored code are trimmed.
        Speichern(TypCoupon, c.Code.Trim(), c with { Code = c.Code.Trim() }, von);
    }

    /// <summary>
    /// A null operator counts as lacking every right.
    /// </summary>
    private static void Pruefe(Bediener? b, Recht recht)
    {
        if (b is null || !b.Darf(recht))
            throw new UnauthorizedAccessException($"Keine Berechtigung: {recht}.");
    }
}
