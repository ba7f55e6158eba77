using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.Sicherung;

/// <summary>
/// Was die Datensicherung außer Haus einrichten soll.
/// </summary>
public sealed record SicherungEinstellungen
{
    public bool OnlineAktiv { get; init; }
    public bool UsbAktiv { get; init; }

    /// <summary>Ordner auf dem Sicherungs-Stick (z. B. "E:\Dalvorio-Sicherung").</summary>
    public string UsbOrdner { get; init; } = "";

    /// <summary>Wie viele Sicherungen auf dem Stick bleiben (1–1000).</summary>
    public int UsbBehalten { get; init; } = 30;

    /// <summary>Nach wie vielen Tagen ohne erfolgreiche Sicherung gewarnt wird (1–60).</summary>
    public int WarnenNachTagen { get; init; } = 2;

    /// <summary>
    /// True as soon as either target is switched on; Warnungen uses it to decide whether any other
    /// check runs.
    /// </summary>
    public bool AusserHaus => OnlineAktiv || UsbAktiv;

    /// <summary>
    /// Throws ArgumentException with a user-facing message; only the two numeric ranges are
    /// checked.
    /// </summary>
    public void Pruefen()
    {
        if (UsbBehalten is < 1 or > 1000)
            throw new ArgumentException("Bitte bei „Sicherungen auf dem Stick behalten“ eine Zahl zwischen 1 und 1000 eintragen.");
        if (WarnenNachTagen is < 1 or > 60)
            throw new ArgumentException("Bitte bei „Warnen nach“ eine Zahl zwischen 1 und 60 Tagen eintragen.");
    }
}

/// <summary>
/// Stand der letzten Sicherungen. Wird als Datei gespeichert und geladen.
/// </summary>
public sealed record SicherungsStatus
{
    public DateTimeOffset? LetzteOnline { get; init; }
    public DateTimeOffset? LetzteUsb { get; init; }

    /// <summary>Seit wann eine Online-Sicherung aussteht.</summary>
    public DateTimeOffset? OnlineAusstehendSeit { get; init; }
    public DateTimeOffset? UsbAusstehendSeit { get; init; }

    public string? OnlineFehler { get; init; }
    public string? UsbFehler { get; init; }

    /// <summary>Name der Datei, die gerade aussteht.</summary>
    public string? AusstehendeDatei { get; init; }

    /// <summary>
    /// Indented output keeps the status file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Optionen = new() { WriteIndented = true };

    /// <summary>
    /// Datei fehlt oder ist nicht lesbar: leerer Status — kein Grund, die Kasse zum Absturz zu bringen.
    /// </summary>
    public static SicherungsStatus Laden(string datei)
    {
        try
        {
            if (!File.Exists(datei)) return new();
            // A file containing only the JSON literal null deserializes to null, which is also
            // mapped to an empty status.
            return JsonSerializer.Deserialize<SicherungsStatus>(File.ReadAllText(datei)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Speichern(string datei)
    {
        var tmp = datei + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Optionen));
        // Writing to a side file first and then replacing means an interrupted write leaves the
        // previous status file intact, so Laden never reads a half-written file.
        File.Move(tmp, datei, overwrite: true);
    }
}

/// <summary>Eine Zeile im Sicherungs-Abzeichen.</summary>
public sealed record SicherungsWarnung(string Titel, string Text, bool Online, bool Usb);

/// <summary>
/// Pure rules: no file or device access, so the result depends only on the arguments.
/// </summary>
public static class SicherungsRegeln
{
    /// <summary>
    /// Was das Abzeichen anzeigen soll. Ohne Wahl oder ohne Kennwort zeigt Kassova eine hilfreiche Zeile
    /// statt blinder Warnungen. Als zu alt gilt eine Sicherung erst nach der eingestellten Zahl von Tagen.
    /// </summary>
    /// <param name="jetzt">Aktueller Zeitpunkt.</param>
    public static IReadOnlyList<SicherungsWarnung> Warnungen(
        SicherungEinstellungen e, SicherungsStatus s, bool kennwortDa, bool stickGefunden, DateTimeOffset jetzt)
    {
        var liste = new List<SicherungsWarnung>();

        // With no off-site target, only this setup hint is returned; later checks would be
        // meaningless without a target.
        if (!e.AusserHaus)
        {
            liste.Add(new SicherungsWarnung("Bitte eine Datensicherung außer Haus einrichten",
                "Ihre Kassendaten sind bisher nur auf diesem Rechner gesichert. Geht er kaputt oder wird er gestohlen, "
                + "wären alle Daten weg – und Kassendaten müssen zehn Jahre aufbewahrt werden. Richten Sie bitte die "
                + "automatische Sicherung auf einen USB-Stick und/oder die Online-Sicherung ein. Das dauert zwei Minuten.",
                false, false));
            return liste;
        }

        // The flags mark which backup kinds are blocked by the missing password; no overdue lines
        // follow because nothing can be encrypted.
        if (!kennwortDa)
        {
            liste.Add(new SicherungsWarnung("Bitte das Sicherungskennwort eingeben",
                "Die Datensicherung außer Haus ist eingeschaltet, aber auf dieser Kasse ist noch kein Sicherungskennwort "
                + "hinterlegt (zum Beispiel nach dem Zurückspielen auf einem neuen Rechner). Ohne Kennwort kann Kassova nicht verschlüsselt sichern.",
                e.OnlineAktiv, e.UsbAktiv));
            return liste;
        }

        // Online lines appear only while a backup is pending; a stored error without a pending
        // time shows nothing.
        if (e.OnlineAktiv && s.OnlineAusstehendSeit is { } seitO)
        {
            // Whole days are counted by rounding down, so 47 hours pending gives 1 day and, with
            // WarnenNachTagen at 2, shows only the error line, not the overdue line.
            var tage = (int)Math.Floor((jetzt - seitO).TotalDays);
            if (tage >= e.WarnenNachTagen)
                liste.Add(new SicherungsWarnung($"Die letzte Online-Sicherung ist zu alt ({Alter(s.LetzteOnline, jetzt)})",
                    $"Seit {tage} Tagen konnte Kassova Ihre Daten nicht online sichern. {s.OnlineFehler} "
                    + "Bitte die Internetverbindung prüfen und „Jetzt online sichern“ drücken. Klappt es weiterhin nicht, hilft Ihr Kassova-Anbieter gern.",
                    true, false));
            else if (s.OnlineFehler is { } f)
                liste.Add(new SicherungsWarnung("Die Online-Sicherung hat gerade nicht geklappt",
                    f + " Kein Grund zur Sorge: Kassova versucht es von selbst wieder. Sie können es auch gleich noch einmal versuchen.",
                    true, false));
        }

        // Unlike online, a pending USB backup always yields exactly one line, either the overdue
        // one or the stick or error one.
        if (e.UsbAktiv && s.UsbAusstehendSeit is { } seitU)
        {
            var tage = (int)Math.Floor((jetzt - seitU).TotalDays);
            // Empty when the stick is present, so the texts below can always prepend it.
            var stickSatz = stickGefunden ? "" : "Der Sicherungs-Stick steckt gerade nicht. Bitte einstecken, Kassova sichert dann sofort von selbst. ";
            if (tage >= e.WarnenNachTagen)
                liste.Add(new SicherungsWarnung($"Die letzte Sicherung auf USB-Stick ist zu alt ({Alter(s.LetzteUsb, jetzt)})",
                    $"Seit {tage} Tagen wurde nicht mehr auf den Stick gesichert. {stickSatz}{(stickGefunden ? s.UsbFehler ?? "" : "")}",
                    false, true));
            else
                liste.Add(new SicherungsWarnung(stickGefunden ? "Die Sicherung auf USB-Stick hat nicht geklappt" : "Bitte den Sicherungs-Stick einstecken",
                    stickSatz + (stickGefunden ? s.UsbFehler + " Bitte „Jetzt auf Stick sichern“ drücken." : ""),
                    false, true));
        }

        return liste;
    }

    public static string Alter(DateTimeOffset? letzte, DateTimeOffset jetzt)
    {
        if (letzte is null) return "noch nie";
        var tage = (int)Math.Floor((jetzt - letzte.Value).TotalDays);
        // Uses the same rounding down as the overdue check, so 23 hours ago reads as "heute".
        return tage switch
        {
            0 => "heute",
            1 => "gestern",
            _ => $"vor {tage} Tagen",
        };
    }

    /// <summary>Womit jeder Name einer fertigen Sicherung beginnt.</summary>
    public const string DateiPraefix = "kassova-";

    /// <summary>
    /// Name der fertigen Datei. Nur Buchstaben, Zahlen, Bindestrich — die Seriennummer ist frei eingebbar und muss
    /// als Windows-Dateiname taugen. Zeitstempel in Ortszeit.
    /// </summary>
    public static string Dateiname(string seriennummer, DateTimeOffset zeit)
    {
        // Keeps only ASCII letters, digits and hyphens, so "AB 12/x" becomes "AB12x"; an empty or
        // fully filtered serial leaves an empty segment between the hyphens.
        var sicher = new string(seriennummer.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        // The cap applies after filtering, so the name stays bounded whatever the user typed.
        if (sicher.Length > 40) sicher = sicher[..40];
        // The timestamp is formatted from local time, matching the comment above, with seconds so
        // names only collide within the same second.
        return $"{DateiPraefix}{sicher}-{zeit.LocalDateTime:yyyyMMdd-HHmmss}{SicherungsDatei.Endung}";
    }
}
