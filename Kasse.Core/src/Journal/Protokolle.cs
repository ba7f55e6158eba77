/*
 * Turns journal entries into readable protocol lines for one category at a time. Erstellen filters
 * the entries by time and hands each one to Deuten. Deuten parses the JSON payload and picks a
 * text by event name and requested category. The remaining helpers read single JSON values and
 * format amounts, differences, kitchen tickets and till counts. No mutable state is shared; the
 * only static data is the constant KonfigTypen list.
 */
using System.Text.Json;

namespace Kasse.Core.Journal;

/// <summary>
/// Auswertung des Nebenbuches: das Journal wird zu lesbaren Protokollen gezählt
/// (GoBD-Bericht: Nachvollziehbarkeit von Änderungen, Löschungen, Stornos).
/// </summary>
public sealed record JournalEintrag(
    long Nr, string KasseSeriennummer, DateTimeOffset ZeitUtc, string BedienerId,
    string Ereignis, string NutzdatenJson, string HashVorgaenger, string Hash);

public sealed record ProtokollZeile(
    long JournalNr, DateTimeOffset ZeitUtc, string Bediener, string Ereignis, string Text);

public static class Protokolle
{
    /// <summary>
    /// Display title per category; any value without its own arm, including the full journal, falls
    /// to "Gesamtes Journal".
    /// </summary>
    public static string Name(ProtokollArt a) => a switch
    {
        ProtokollArt.Preisaenderungen => "Preisänderungen",
        ProtokollArt.Konfiguration    => "Konfiguration, Kunden, Lieferanten",
        ProtokollArt.Benutzer         => "Benutzeränderungen und Anmeldungen",
        ProtokollArt.Stornos          => "Stornos und Bonabbrüche",
        ProtokollArt.Schublade        => "Schubladenöffnungen",
        ProtokollArt.Tse              => "TSE-Ereignisse",
        ProtokollArt.Kuechenbons      => "Küchenbons und Küchen-Stornos",
        ProtokollArt.Kassenzaehlungen => "Kassenzählungen beim Abschluss",
        _                             => "Gesamtes Journal"
    };

    /// <summary>
    /// Keeps the journal's enumeration order and applies a half-open window: an entry exactly at
    /// vonUtc is kept, one exactly at bisUtc is dropped. Either bound may be omitted. Entries for
    /// which Deuten returns null are skipped, so an empty journal or a category with no matches
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<ProtokollZeile> Erstellen(
        IEnumerable<JournalEintrag> journal, ProtokollArt art, DateTimeOffset? vonUtc = null, DateTimeOffset? bisUtc = null)
    {
        var zeilen = new List<ProtokollZeile>();
        foreach (var e in journal)
        {
            if (vonUtc is { } v && e.ZeitUtc < v) continue;
            if (bisUtc is { } b && e.ZeitUtc >= b) continue;
            var text = Deuten(e, art);
            if (text != null) zeilen.Add(new ProtokollZeile(e.Nr, e.ZeitUtc, e.BedienerId, e.Ereignis, text));
        }
        return zeilen;
    }

    /// <summary>Deutet ein Ereignis als Protokollzeile, sofern es zur Art passt; sonst null.</summary>
    private static string? Deuten(JournalEintrag e, ProtokollArt art)
    {
        JsonElement d;
        // Unparsable payloads appear only in the full journal, as their complete raw text without
        // the 300-character cut applied below.
        try { d = JsonDocument.Parse(e.NutzdatenJson).RootElement; }
        catch (JsonException) { return art == ProtokollArt.Alles ? e.NutzdatenJson : null; }

        if (art == ProtokollArt.Alles) return Kurz(e.NutzdatenJson, 300);

        switch (e.Ereignis)
        {
            case "StammdatenGeaendert":
            {
                // An all-digit key loses its leading zeros, e.g. "000123" becomes "123". An
                // all-zero key becomes empty. Non-numeric keys stay as they are.
                var typ = Str(d, "Typ"); var schl = Str(d, "Schluessel"); var krz = schl;
                if (schl != null && schl.All(char.IsDigit)) krz = schl.TrimStart('0');
                // A missing Alt or Neu leaves an Undefined element, which Str and Zahl treat as
                // absent.
                d.TryGetProperty("Alt", out var alt); d.TryGetProperty("Neu", out var neu);
                if (art == ProtokollArt.Preisaenderungen && typ == "artikel")
                {
                    var teile = new List<string>();
                    // Both-absent fields compare equal, so only real changes are listed; a "VK:
                    // old → new" part appears per differing field. If no price field differs, for
                    // example after a pure rename, the entry produces no line.
                    foreach (var f in new[] { "VkBruttoCent", "Vk2BruttoCent", "EkNettoCent", "PfandCent" })
                    {
                        var a = Zahl(alt, f); var n = Zahl(neu, f);
                        if (a != n) teile.Add($"{FeldName(f)}: {Euro(a)} → {Euro(n)}");
                    }
                    return teile.Count == 0 ? null : $"Artikel {krz} {Str(neu, "Bezeichnung")}: " + string.Join(", ", teile);
                }
                if (art == ProtokollArt.Konfiguration && typ != null && KonfigTypen.Contains(typ))
                {
                    // Absent or null Alt means the record was created; otherwise the changed
                    // properties are listed.
                    var w = alt.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "angelegt" : Unterschiede(alt, neu);
                    return $"{TypName(typ)} {krz}: {w}";
                }
                if (art == ProtokollArt.Benutzer && typ == "bediener")
                {
                    var w = alt.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "angelegt" : "geändert";
                    // A boolean false renders as "False" through ToString, which marks the
                    // operator as deactivated.
                    return $"Bediener {krz} {Str(neu, "Name")}: {w}"
                         + (Str(neu, "Aktiv") == "False" ? " (deaktiviert)" : "")
                         + (Str(neu, "Rechte") is { } r ? $", Rechte {r}" : "");
                }
                return null;
            }
            case "AnmeldungFehlgeschlagen":
                return art == ProtokollArt.Benutzer ? "Anmeldung fehlgeschlagen" : null;
            case "AnmeldungGesperrt":
                return art == ProtokollArt.Benutzer ? "Anmeldung gesperrt bis " + Str(d, "Bis") : null;
            case "Sofortstorno":
                return art == ProtokollArt.Stornos
                    ? $"Sofortstorno Bon-Vorgang {Str(d, "VorgangId")?[..8]}: {Str(d, "Text")} {Euro(Zahl(d, "BruttoCent"))}".Trim() : null;
            case "VorgangAbgebrochen":
                return art == ProtokollArt.Stornos ? "Bonabbruch " + Kurz(e.NutzdatenJson, 160) : null;
            case "VorgangAbgeschlossen":
                // Nachstorno: erkannt am Nutzdatenfeld ReferenzVorgangId, nicht an einem Storno-Text.
                return art == ProtokollArt.Stornos && e.NutzdatenJson.Contains("ReferenzVorgangId\":\"", StringComparison.Ordinal)
                    ? "Nachstorno " + Kurz(e.NutzdatenJson, 160) : null;
            case "SchubladeGeoeffnet":
                return art == ProtokollArt.Schublade ? "Schublade geöffnet: " + Str(d, "Grund") : null;
            case "KuechenbonGedruckt":
                return art == ProtokollArt.Kuechenbons ? KuechenbonText(d) : null;
            case "Kassenabschluss":
                return art == ProtokollArt.Kassenzaehlungen ? ZaehlungText(d) : null;
            case "TseWiederholung":
            case "TseAusfallBeginn":
            case "TseAusfallEnde":
            case "WiederanlaufTransaktionBeendet":
                return art == ProtokollArt.Tse ? $"{e.Ereignis}: " + Kurz(e.NutzdatenJson, 200) : null;
            default:
                return null;
        }
    }

    private static string KuechenbonText(JsonElement d)
    {
        // TischNr 0 means takeaway; a missing or non-numeric value gives "ohne Tisch".
        var tisch = Zahl(d, "TischNr") is { } t ? (t == 0 ? "Außer Haus" : $"Tisch {t}") : "ohne Tisch";
        var zeilen = new List<string>();
        if (d.TryGetProperty("Zeilen", out var z) && z.ValueKind == JsonValueKind.Array)
            foreach (var zl in z.EnumerateArray())
            {
                // Quantity defaults to 1 and is printed as an absolute value with at most three
                // decimals. For example, Menge -2 with Storno true and Text "Pils" gives "STORNO 2
                // x Pils".
                var menge = zl.TryGetProperty("Menge", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetDecimal() : 1m;
                var storno = zl.TryGetProperty("Storno", out var st) && st.ValueKind == JsonValueKind.True;
                var info = Str(zl, "Kuecheninfo") is { Length: > 0 } i ? $" ({i})" : "";
                zeilen.Add($"{(storno ? "STORNO " : "")}{Math.Abs(menge):0.###} x {Str(zl, "Text")}{info}");
            }
        return $"{tisch}: " + (zeilen.Count == 0 ? "(keine Zeilen)" : string.Join(", ", zeilen));
    }

    private static string ZaehlungText(JsonElement d)
    {
        var barSoll = Zahl(d, "BarSollCent") ?? 0;
        long differenz = 0;
        // Sums every top-level DifferenzSollIst member of JeGvTyp, ignoring non-numeric ones.
        if (d.TryGetProperty("JeGvTyp", out var jg) && jg.ValueKind == JsonValueKind.Object)
            foreach (var p in jg.EnumerateObject())
                if (p.Name == "DifferenzSollIst" && p.Value.ValueKind == JsonValueKind.Number) differenz += p.Value.GetInt64();
        // Trace: BarSollCent 10000 and DifferenzSollIst -250 print gezählt 10000 cents, Soll 10250
        // cents and Differenz -250 cents, each formatted by Euro.
        return $"Z-Abschluss Nr. {Str(d, "ZNr")}: gezählt {Euro(barSoll)}, Soll {Euro(barSoll - differenz)}, Differenz {Euro(differenz)}";
    }

    /// <summary>
    /// Unknown types are shown under their raw key.
    /// </summary>
    private static string TypName(string typ) => typ switch
    {
        "einstellung" => "Einstellung", "tastenfeld" => "Tastenfeld", "kunde" => "Kunde",
        "lieferant" => "Lieferant", "rabattcoupon" => "Rabattcoupon", "hauptwarengruppe" => "Hauptwarengruppe",
        "warengruppe" => "Warengruppe", _ => typ
    };

    private static string FeldName(string f) => f switch
    {
        "VkBruttoCent" => "VK", "Vk2BruttoCent" => "VK 2", "EkNettoCent" => "EK", "PfandCent" => "Pfand", _ => f
    };

    /// <summary>Unterschiede zweier JSON-Objekte auf einer Zeile, flache Werte nebeneinander.</summary>
    private static string Unterschiede(JsonElement alt, JsonElement neu)
    {
        // Lists properties of neu that are new or whose raw JSON differs from alt. Properties
        // removed in neu are not listed, and a change like 1.0 versus 1 counts as a difference.
        // Nested objects and arrays are named only; flat values show old → new, each cut to 30
        // characters, with "–" for no old value.
        if (alt.ValueKind != JsonValueKind.Object || neu.ValueKind != JsonValueKind.Object) return "geändert";
        var teile = neu.EnumerateObject()
            .Where(p => !alt.TryGetProperty(p.Name, out var a) || a.GetRawText() != p.Value.GetRawText())
            .Select(p => p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? p.Name
                : $"{p.Name} {(alt.TryGetProperty(p.Name, out var a) ? Kurz(a.ToString(), 30) : "–")} → {Kurz(p.Value.ToString(), 30)}")
            .ToList();
        // At most eight changes are named; eleven changes give eight plus " (+3)".
        return teile.Count == 0 ? "geändert" : string.Join(", ", teile.Take(8)) + (teile.Count > 8 ? $" (+{teile.Count - 8})" : "");
    }

    /// <summary>
    /// Returns null for a non-object, a missing property or JSON null. Strings come back unquoted,
    /// other values as their JSON text.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;

    /// <summary>
    /// Only numeric values count; strings such as "5" give null.
    /// </summary>
    private static long? Zahl(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    /// <summary>
    /// A missing amount is rendered as "–" rather than zero.
    /// </summary>
    private static string Euro(long? cent) => cent == null ? "–" : $"{Geld.Betrag.AlsAnzeige(cent.Value)} €";

    /// <summary>
    /// Longer strings keep n characters plus an ellipsis, e.g. Kurz("abcdef", 3) is "abc…".
    /// </summary>
    private static string Kurz(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    /// <summary>Die Typen, deren Änderungen zum Konfigurationsprotokoll zählen (wie im Archiv).</summary>
    private static readonly string[] KonfigTypen =
        ["einstellung", "tastenfeld", "hauptwarengruppe", "warengruppe", "kunde", "lieferant", "rabattcoupon"];
}
