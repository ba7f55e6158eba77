using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.Journal;

/// <summary>
/// Manipulationssichere Protokollierung (Journal) dieses Geräts. Jedes wichtige Ereignis
/// wird als Eintrag angehängt und durch einen SHA-256-Hash mit dem vorherigen Eintrag
/// verkettet (§ 146 Abs. 4 AO). Nachträgliche Änderungen machen die Kettenprüfung
/// fehlerhaft und sind so erkennbar.
/// </summary>
public sealed class Journal
{
    /// <summary>Startwert der Kette (Vorgänger des ersten Eintrags).</summary>
    public const string StartHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>Einheitliche JSON-Optionen für Nutzdaten — dieselben wie beim Schreiben.</summary>
    public static readonly JsonSerializerOptions JsonOptionen = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IJournalSpeicher _speicher;
    private readonly IZeitgeber _zeit;
    private readonly string _kasseSeriennummer;
    private readonly object _sperre = new();

    /// <param name="speicher">Speicher dieses Journals.</param>
    /// <param name="kasseSeriennummer">Seriennummer dieses Geräts.</param>
    public Journal(IJournalSpeicher speicher, IZeitgeber zeit, string kasseSeriennummer)
    {
        _speicher = speicher;
        _zeit = zeit;
        _kasseSeriennummer = kasseSeriennummer;
    }

    /// <summary>Hängt einen Eintrag an (§ 146 Abs. 1 AO: zeitnah, vollständig, richtig, geordnet, unveränderbar).</summary>
    /// <param name="ereignis">Ereignisart, z. B. <c>"VorgangAbgeschlossen"</c>, <c>"KuechenbonGedruckt"</c>, <c>"SchubladeGeoeffnet"</c>.</param>
    /// <param name="nutzdaten">Kaufmännische Nutzdaten — werden als JSON gehasht.</param>
    /// <param name="bedienerId">Optionale Bedienerkennung.</param>
    public JournalEintrag Schreiben(string ereignis, object nutzdaten, string? bedienerId = null)
    {
        // Reading the last entry and appending it happen under one lock, so two writers cannot get
        // the same Nr or the same predecessor. This covers only this instance; a second Journal on
        // the same store does not share the lock.
        lock (_sperre)
        {
            JournalEintrag? letzter = _speicher.Letzter();
            // An empty journal starts at Nr 1 with StartHash as predecessor.
            long nr = (letzter?.Nr ?? 0) + 1;
            string vorgaenger = letzter?.Hash ?? StartHash;
            DateTimeOffset zeit = _zeit.JetztUtc;
            // The payload is serialized once and the same string is hashed and stored, so a check
            // rehashes exactly the stored text.
            string json = JsonSerializer.Serialize(nutzdaten, JsonOptionen);

            string hash = BerechneHash(nr, _kasseSeriennummer, zeit, bedienerId, ereignis, json, vorgaenger);
            JournalEintrag eintrag = new(nr, _kasseSeriennummer, zeit, bedienerId, ereignis, json, vorgaenger, hash);

            _speicher.Anhaengen(eintrag);
            return eintrag;
        }
    }

    /// <summary>Liest alle Einträge in Nummernfolge.</summary>
    public IEnumerable<JournalEintrag> Lesen() => _speicher.AlleLesen();

    /// <summary>Letzter Eintrag der Kette, oder <c>null</c>, wenn das Journal leer ist.</summary>
    public JournalEintrag? Letzter()
    {
        lock (_sperre) return _speicher.Letzter();
    }

    /// <summary>
    /// Berechnet den Kettenhash eines Eintrags. Felder in fixer Reihenfolge, mit einem
    /// unsichtbaren Trennzeichen (U+001F) getrennt, UTF-8-kodiert und SHA-256-gehasht.
    /// Beim Anlegen (<see cref="Schreiben"/>) und beim Kontrollieren
    /// (<see cref="Pruefen"/>) gilt derselbe Rechenweg.
    /// </summary>
    public static string BerechneHash(long nr, string kasse, DateTimeOffset zeitUtc, string? bediener, string ereignis, string nutzdatenJson, string hashVorgaenger)
    {
        // Zeit immer auf UTC normiert → derselbe Zeitpunkt erzeugt denselben Hash,
        // unabhängig von der Offsetform.
        string[] teile =
        {
            nr.ToString(CultureInfo.InvariantCulture),
            kasse,
            zeitUtc.UtcDateTime.ToString("O"),
            bediener ?? "",
            ereignis,
            nutzdatenJson,
            hashVorgaenger,
        };
        // The separator keeps fields from running into each other: without it, the fields "ab","c"
        // and "a","bc" would give the same input.
        string kette = string.Join('\u001F', teile);
        byte[] bytes = Encoding.UTF8.GetBytes(kette);
        byte[] hash = SHA256.HashData(bytes);
        // Lowercase hex with 64 characters; Pruefen compares strings exactly, so the casing has to
        // stay the same.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Prüft ein Journal auf lückenlose Nummern, unterbrochene Hash-Ketten und
    /// Veränderungen (§ 146 Abs. 4 AO). Liefert beim ersten Fehler die betroffene Nr.
    /// </summary>
    public static JournalPruefergebnis Pruefen(IEnumerable<JournalEintrag> eintraege)
    {
        string erwarteterVorgaenger = StartHash;
        long erwarteteNr = 1;

        foreach (JournalEintrag e in eintraege)
        {
            // The order of checks sets the reported error: a gap in Nr comes before a broken
            // chain, and that comes before a changed content.
            if (e.Nr != erwarteteNr)
                return new JournalPruefergebnis(false, e.Nr, $"Lücke im Journal: erwartet Nr. {erwarteteNr}, gefunden Nr. {e.Nr}.");
            if (e.HashVorgaenger != erwarteterVorgaenger)
                return new JournalPruefergebnis(false, e.Nr, $"Hash-Kette unterbrochen bei Nr. {e.Nr}.");

            string neu = BerechneHash(e.Nr, e.KasseSeriennummer, e.ZeitUtc, e.BedienerId, e.Ereignis, e.NutzdatenJson, e.HashVorgaenger);
            // Any change to a field, including the timestamp or the operator, changes the hash and
            // is reported here.
            if (neu != e.Hash)
                return new JournalPruefergebnis(false, e.Nr, $"Eintrag Nr. {e.Nr} wurde verändert.");

            erwarteterVorgaenger = e.Hash;
            erwarteteNr++;
        }

        // An empty sequence counts as in order.
        return new JournalPruefergebnis(true, null, null);
    }
}
