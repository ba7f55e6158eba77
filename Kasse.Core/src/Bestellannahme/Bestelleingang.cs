/*
 * Accepts online orders through a pairing step and books them as till transactions. A pairing code
 * issued here lets a device obtain a random key, and only the key's SHA-256 hash is kept in the
 * stored settings. Later requests are matched by hashing the presented key the same way. Each
 * incoming order is planned by BestellBuchung.Planen and stored under its Id. It is booked at once
 * when a payment method is fixed and no problems were found; otherwise it waits as Kassieren or
 * Pruefen until Kassieren or Verwerfen is called. The pairing code, its expiry and the
 * failed-attempt count live only in this instance's memory, and Geaendert fires after each change
 * to an order or device list.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kasse.Core.Journal;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Bestellannahme;

/// <summary>Online-Bestellungen im Laden annehmen.
/// Die LAN-Annahme nimmt fremde HTTP-Anfragen an, deshalb wird der Eingang gekoppelt
/// (Code in Kassova, App bekommt einen Schlüssel) und die Bestellung serverseitig neu geplant.
/// Steht die Zahlart fest und gibt es kein Problem, wird sofort gebucht; alle anderen
/// Bestellungen warten bis zum Kassieren.</summary>
public sealed class Bestelleingang
{
    public const string Bediener = "Online-Bestellung";
    private const string Typ = "onlinebestellung";
    private const string TypEinstellung = "einstellung";
    private const string SchluesselEinstellung = "bestellannahme";
    public const string EreignisEmpfangen = "OnlineBestellungEmpfangen";
    public const string EreignisGebucht = "OnlineBestellungGebucht";
    public const string EreignisVerworfen = "OnlineBestellungVerworfen";
    public const string EreignisGekoppelt = "BestellprogrammGekoppelt";
    public const string EreignisEntkoppelt = "BestellprogrammEntfernt";
    /// <summary>
    /// Enums are written as their names, so stored settings and orders contain statuses and payment
    /// methods as text; reading and writing must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    private readonly IStammdatenSpeicher _speicher;
    private readonly VorgangService _vorgaenge;
    private readonly Kasse.Core.Journal.Journal _journal;
    private readonly IZeitgeber _zeit;
    /// <summary>
    /// Only one pairing code exists at a time; it is held in memory only, so a restart discards it.
    /// </summary>
    private string? _code;
    private DateTimeOffset _codeBis;
    private int _fehlversuche;

    public Bestelleingang(IStammdatenSpeicher speicher, VorgangService vorgaenge, Kasse.Core.Journal.Journal journal, IZeitgeber zeit)
    { _speicher = speicher; _vorgaenge = vorgaenge; _journal = journal; _zeit = zeit; }

    /// <summary>Eine Bestellung ist dazugekommen, erledigt oder verworfen — Kassova aktualisiert die Liste.</summary>
    public event Action<EingegangeneBestellung?>? Geaendert;

    // — Einstellungen

    public BestellannahmeEinstellungen Einstellungen()
    {
        // When no settings record exists yet, defaults are returned; a stored record is assumed to
        // deserialize.
        var roh = _speicher.Laden(TypEinstellung, SchluesselEinstellung);
        return roh is null ? new BestellannahmeEinstellungen() : JsonSerializer.Deserialize<BestellannahmeEinstellungen>(roh, Json)!;
    }

    /// <summary>Aktiv-Schalter und Port. Gekoppelte Geräte bleiben unverändert.</summary>
    public void EinstellungenSpeichern(BestellannahmeEinstellungen e, Bediener von)
    {
        if (!von.Darf(Recht.Einstellungen)) throw new UnauthorizedAccessException("Keine Berechtigung: Einstellungen.");
        if (e.Port is < 1024 or > 65535) throw new ArgumentException("Der Port muss zwischen 1024 und 65535 liegen.");
        // The device list is always taken from storage, so a caller cannot add or remove paired
        // devices here; only Koppeln and Entkoppeln change it.
        Schreiben(e with { Geraete = Einstellungen().Geraete });
        // The journal gets only the switch, port and receipt flag, never the device list with its
        // hashes.
        _journal.Schreiben("StammdatenGeaendert", new { Bereich = SchluesselEinstellung, Neu = new { e.Aktiv, e.Port, e.BonDrucken } }, von.Anzeige);
    }

    private void Schreiben(BestellannahmeEinstellungen e)
        => _speicher.Speichern(TypEinstellung, SchluesselEinstellung, JsonSerializer.Serialize(e, Json));

    // — Kopplung

    /// <summary>Sechsstelliger Code, zehn Minuten gültig. Wer ihn einträgt, koppelt sein
    /// Bestellprogramm und erhält einen eigenen Schlüssel.</summary>
    public string KopplungscodeErzeugen()
    {
        // Uniform over 0 to 999999 and zero-padded, e.g. 4217 becomes "004217". A new code
        // replaces any earlier one and resets the failed-attempt count.
        _code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codeBis = _zeit.JetztUtc.AddMinutes(10);
        _fehlversuche = 0;
        return _code;
    }

    /// <summary>
    /// Yields null once the code has expired or been used up, so Koppeln rejects it.
    /// </summary>
    public string? AktuellerCode => _code is not null && _zeit.JetztUtc < _codeBis ? _code : null;

    /// <returns>Den Klartext-Schlüssel; danach wird nur sein Hash gespeichert.</returns>
    public string Koppeln(string code, string geraet)
    {
        var gueltigerCode = AktuellerCode ?? throw new UnauthorizedAccessException("Es gibt keinen gültigen Kopplungscode. Bitte in Kassova unter Programm → Online-Bestellungen einen neuen Code erzeugen.");
        // The input is trimmed and compared in constant time; null counts as no input, and a
        // length mismatch compares unequal.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes((code ?? "").Trim()), Encoding.ASCII.GetBytes(gueltigerCode)))
        {
            _fehlversuche++;
            // From the fifth wrong attempt on, the code is dropped and every later attempt fails
            // with "no valid code" until a new one is generated.
            if (_fehlversuche >= 5) _code = null;       // danach muss ein neuer Code her
            throw new UnauthorizedAccessException("Der Kopplungscode stimmt nicht.");
        }
        // Cleared before the key is made, so one code pairs exactly one device.
        _code = null;                                    // Einmalig

        // 32 random bytes give a 64-character lowercase hex key; it is returned once and only its
        // hash is stored.
        var schluessel = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // A blank device name becomes "Bestellprogramm"; otherwise it is trimmed and cut to at
        // most 40 characters.
        var name = string.IsNullOrWhiteSpace(geraet) ? "Bestellprogramm" : geraet.Trim()[..Math.Min(geraet.Trim().Length, 40)];
        var einst = Einstellungen();
        // Pairing also switches acceptance on. Duplicate names are allowed, since entries differ
        // by key hash.
        Schreiben(einst with
        {
            Aktiv = true,
            Geraete = einst.Geraete.Append(new GekoppeltesGeraet(name, Hash(schluessel), _zeit.JetztUtc)).ToList(),
        });
        _journal.Schreiben(EreignisGekoppelt, new { Name = name }, null); // ohne Bediener
        // A null argument signals that the device list changed, not a particular order.
        Geaendert?.Invoke(null);
        return schluessel;
    }

    public void Entkoppeln(string schluesselHash, Bediener von)
    {
        if (!von.Darf(Recht.Einstellungen)) throw new UnauthorizedAccessException("Keine Berechtigung: Einstellungen.");
        var einst = Einstellungen();
        // Matches the stored hash, not a plain key; an unknown hash returns quietly and writes no
        // journal entry.
        var g = einst.Geraete.FirstOrDefault(x => x.SchluesselHash == schluesselHash);
        if (g is null) return;
        Schreiben(einst with { Geraete = einst.Geraete.Where(x => x != g).ToList() });
        _journal.Schreiben(EreignisEntkoppelt, new { Name = g.Name }, von.Anzeige);
    }

    public GekoppeltesGeraet? Geraet(string? schluessel)
    {
        if (string.IsNullOrWhiteSpace(schluessel)) return null;
        // Surrounding whitespace in the presented key is ignored; the hash is then compared in
        // constant time against each stored hash.
        var h = Hash(schluessel.Trim());
        return Einstellungen().Geraete.FirstOrDefault(g => CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(g.SchluesselHash), Encoding.ASCII.GetBytes(h)));
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters, so Koppeln and Geraet
    /// produce comparable values.
    /// </summary>
    private static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    // — Bestellungen

    public EingegangeneBestellung? Laden(string id)
    {
        var roh = _speicher.Laden(Typ, id);
        // An unknown Id gives null, which Annehmen uses to detect new orders.
        return roh is null ? null : JsonSerializer.Deserialize<EingegangeneBestellung>(roh, Json);
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    public IReadOnlyList<EingegangeneBestellung> Alle()
        => _speicher.AlleLaden(Typ).Select(j => JsonSerializer.Deserialize<EingegangeneBestellung>(j, Json)!)
           .OrderByDescending(b => b.EmpfangenUtc).ToList();

    /// <summary>
    /// Only orders still needing action, oldest first, so the longest-waiting order leads the list.
    /// </summary>
    public IReadOnlyList<EingegangeneBestellung> Wartende()
        => Alle().Where(b => b.Status is EingangsStatus.Kassieren or EingangsStatus.Pruefen).OrderBy(b => b.EmpfangenUtc).ToList();

    private void Speichern(EingegangeneBestellung b) => _speicher.Speichern(Typ, b.Id, JsonSerializer.Serialize(b, Json));

    /// <summary>Eine eingehende Online-Bestellung in die Annahme geben.
    /// Steht die Zahlart fest und gibt es kein Problem, entsteht sofort ein ordentlicher Bon.
    /// Alle anderen warten bis zum Kassieren.</summary>
    public async Task<EingangsErgebnis> Annehmen(OnlineBestellung daten, string? geraet, CancellationToken ct = default)
    {
        // The Id must be non-blank and at most 100 characters, since it is the storage key.
        if (string.IsNullOrWhiteSpace(daten.Id) || daten.Id.Length > 100) throw new ArgumentException("Die Bestellung hat keine gültige Kennung.");
        // Schon einmal dagewesen? Dann nicht doppelt in die Liste.
        if (Laden(daten.Id) is { } alt) return new(EingangsErgebnis.Bereits, alt.BonNr, alt.Status.ToString());

        // The plan is computed here from the order data; the sender's status is not used.
        var plan = BestellBuchung.Planen(daten);
        var b = new EingegangeneBestellung
        {
            Id = daten.Id,
            Nummer = daten.Nummer,
            EmpfangenUtc = _zeit.JetztUtc,
            Geraet = geraet,
            Daten = daten,
            Status = plan.Probleme.Count > 0 ? EingangsStatus.Pruefen
                   : plan.Zahlung.Zahlart is null ? EingangsStatus.Kassieren
                   : EingangsStatus.Gebucht,
            Hinweis = plan.Probleme.Count > 0 ? string.Join(" ", plan.Probleme)
                   : plan.Zahlung.Zahlart is null ? "Gast zahlt im Laden" : null,
        };
        // An order meant to be booked is first saved as Pruefen with "Wird gebucht …", so if the
        // process dies during Buchen it stays visible for checking instead of looking booked
        // without a receipt.
        Speichern(b with { Status = b.Status == EingangsStatus.Gebucht ? EingangsStatus.Pruefen : b.Status,
            Hinweis = b.Hinweis ?? "Wird gebucht …" });   // erst einmal festhalten — bei einem Absturz bleibt die Bestellung

        // The journal records the intended status, which is Gebucht even before booking has
        // succeeded.
        _journal.Schreiben(EreignisEmpfangen, new { daten.Id, daten.Nummer, daten.GesamtCent, daten.Zahlweise, Geraet = geraet, Status = b.Status }, Bediener);

        // Bezahlt und kein Problem: den Bon sofort schreiben.
        if (b.Status == EingangsStatus.Gebucht)
        {
            try
            {
                // Booked under the fixed operator name Bediener.
                var vorgang = await Buchen(daten, plan, plan.Zahlung, Bediener, ct);
                b = b with { VorgangId = vorgang.Id, BonNr = vorgang.BonNr, Hinweis = null };
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Kein Bon geschrieben: die Bestellung bleibt zum Prüfen sichtbar.
                b = b with { Status = EingangsStatus.Pruefen, Hinweis = "Buchen fehlgeschlagen: " + ex.Message };
            }
        }
        // Overwrites the provisional record with the final status, receipt number and hint.
        Speichern(b);
        Geaendert?.Invoke(b);
        return b.Status == EingangsStatus.Gebucht
            ? new EingangsErgebnis(EingangsErgebnis.Gebucht, b.BonNr, null)
            : new EingangsErgebnis(EingangsErgebnis.Wartet, null, b.Hinweis);
    }

    /// <summary>Bestellung kassieren und damit buchen. Ohne angegebene Zahlart gilt die
    /// Zahlart aus der Bestellung.</summary>
    public async Task<Vorgang> Kassieren(string id, Zahlart? zahlart, string bediener, CancellationToken ct = default)
    {
        var b = Laden(id) ?? throw new InvalidOperationException("Bestellung nicht gefunden.");
        // Orders in Kassieren and Pruefen can both be cashed; only booked and discarded ones are
        // refused.
        if (b.Status == EingangsStatus.Gebucht) throw new InvalidOperationException($"Die Bestellung {b.Nummer} ist schon gebucht (Bon {b.BonNr}).");
        if (b.Status == EingangsStatus.Verworfen) throw new InvalidOperationException($"Die Bestellung {b.Nummer} wurde verworfen.");
        // The plan is recomputed from the stored order data.
        var plan = BestellBuchung.Planen(b.Daten);
        if (plan.Zeilen.Count == 0) throw new InvalidOperationException("Die Bestellung enthält keine Artikel.");
        // An explicitly chosen payment method replaces the order's one and drops its Bezeichnung.
        var zahlung = zahlart is { } z ? new BuchungsZahlung(z, null) : plan.Zahlung;
        if (zahlung.Zahlart is null) throw new InvalidOperationException("Bitte wählen, wie der Gast bezahlt hat.");

        // If booking throws, the stored order is left unchanged and can be cashed again.
        var vorgang = await Buchen(b.Daten, plan, zahlung, bediener, ct);
        b = b with { Status = EingangsStatus.Gebucht, VorgangId = vorgang.Id, BonNr = vorgang.BonNr, Hinweis = null };
        Speichern(b);
        // No journal entry here, because Buchen already writes EreignisGebucht.
        Geaendert?.Invoke(b);
        return vorgang;
    }

    public void Verwerfen(string id, string? grund, Bediener von)
    {
        var b = Laden(id) ?? throw new InvalidOperationException("Bestellung nicht gefunden.");
        if (b.Status == EingangsStatus.Gebucht) throw new InvalidOperationException("Gebuchte Bestellungen werden über die Bon-Historie storniert.");
        // An already discarded order can be discarded again, which replaces its hint with the new
        // reason.
        b = b with { Status = EingangsStatus.Verworfen, Hinweis = grund };
        Speichern(b);
        _journal.Schreiben(EreignisVerworfen, new { b.Id, b.Nummer, Grund = grund }, von.Anzeige);
        Geaendert?.Invoke(b);
    }

    /// <summary>Die geprüfte Bestellung als Vorgang buchen, bezahlen und mit einer Bon-Nummer
    /// abschließen.</summary>
    private async Task<Vorgang> Buchen(OnlineBestellung daten, BuchungsPlan plan, BuchungsZahlung zahlung, string bediener, CancellationToken ct)
    {
        var vorgang = await _vorgaenge.Starten(bediener, false, null, ct, true);
        try
        {
            foreach (var z in plan.Zeilen)
            {
                // The unit price is the line total divided by the quantity, rounded away from
                // zero, e.g. 1000 cents for 4 gives 250; a zero quantity uses the line total to
                // avoid dividing by zero. The total itself is passed separately as bruttoCent.
                var stueckCent = z.Menge == 0 ? z.BruttoCent : (long)Math.Round(z.BruttoCent / z.Menge, MidpointRounding.AwayFromZero);
                _vorgaenge.PositionBuchen(vorgang, new Artikel("", z.Text, stueckCent, z.Steuer, "Stk", z.GvTyp, true), z.Menge,
                    bruttoCent: z.BruttoCent);
            }
            // Extra text slot 1 holds the order number, followed by "(Lieferung)" or "(Abholung)"
            // for those two kinds and nothing for any other.
            _vorgaenge.ZusatztextSetzen(vorgang, 1, $"Online-Bestellung {daten.Nummer}" + (daten.Art == "LIEFERUNG" ? " (Lieferung)" : daten.Art == "ABHOLUNG" ? " (Abholung)" : ""));
            // The whole open amount is paid in one payment with the chosen method; a Bezeichnung
            // is passed only for non-cash methods.
            if (vorgang.OffenCent != 0)
            {
                if (zahlung.Bezeichnung is not null && zahlung.Zahlart != Zahlart.Bar)
                    _vorgaenge.ZahlungErfassen(vorgang, zahlung.Zahlart!.Value, vorgang.OffenCent, zahlung.Bezeichnung);
                else
                    _vorgaenge.ZahlungErfassen(vorgang, zahlung.Zahlart!.Value, vorgang.OffenCent);
            }
            await _vorgaenge.Abschliessen(vorgang, ct);
        }
        catch
        {
            // Ein begonnener Vorgang ohne Zahlung wird abgebrochen; stand schon Geld auf ihm,
            // bleibt er zum Prüfen stehen.
            if (vorgang.Status == VorgangStatus.Offen && vorgang.Zahlungen.Count == 0)
            {
                // An InvalidOperationException from cancelling is swallowed so that the original
                // error is the one rethrown.
                try { await _vorgaenge.Abbrechen(vorgang, "Online-Bestellung konnte nicht gebucht werden", ct); }
                catch (InvalidOperationException) { }
            }
            throw;
        }
        // Written only after the transaction has closed successfully.
        _journal.Schreiben(EreignisGebucht, new { daten.Id, daten.Nummer, BonNr = vorgang.BonNr, VorgangId = vorgang.Id }, bediener);
        return vorgang;
    }
}
