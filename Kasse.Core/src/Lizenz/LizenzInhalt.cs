using System;

namespace Kasse.Core.Lizenz;

/// <summary>Inhalt einer Lizenz-/Testdatei. Wird vom Anbieter JSON-serialisiert
/// und mit dem PRIVATEN Schlüssel signiert. Die Kasse prüft nur mit dem öffentlichen Schlüssel, der im
/// Produkt steckt.
/// <paramref name="Variante"/>: "Einzelhandel" (ohne Gastro/Tisch/Küche/Bon/Bondrucker);
/// "Gastronomie" (volle Funktionalität). Alte Lizenzen ohne Variante = Gastronomie.</summary>
public sealed record LizenzInhalt(
    string Schluessel,
    string GeraeteId,
    string Inhaber,
    int Kassen,
    DateTimeOffset Ausgestellt,
    DateTimeOffset GeprueftAm,
    DateTimeOffset? GueltigBis,
    string? Variante = null);   // "Einzelhandel" | "Gastronomie"

/// <summary>Konstanten der zwei Preis-Varianten – gemeinsame Quelle für Kasse und Admin-Licensing.</summary>
public static class LizenzVariante
{
    public const string Einzelhandel = "Einzelhandel";
    public const string Gastronomie = "Gastronomie";
    /// <summary>Preis der Gastro-Freischaltung auf einem bestehenden Einzelhandel-Bestand.</summary>
    public const string UpgradePreis = "100 €";
    public const string Kontakt = "Musterfirma Nord · E-Mail kontakt@musterfirma.example · WhatsApp 0000 0000000";

    /// <summary>Normalisiert den Varianten-Wert (Groß-/Kleinschreibung und Leerraum egal; unbekannt = null).</summary>
    public static string? Normalisieren(string? v) => v?.Trim().ToLowerInvariant() switch
    {
        "einzelhandel" or "handel" => Einzelhandel,
        "gastronomie" or "gastro" => Gastronomie,
        _ => null
    };
    /// <summary>Darf die Gastro-Oberfläche offen sein (Tisch/Küche/Bon/Bondrucker)?
    /// Nur die Einzelhandel-Variante sperrt sie. Keine Lizenz → ja.</summary>
    public static bool GastroErlaubt(LizenzInhalt? l) => l is null || Normalisieren(l.Variante) != Einzelhandel;
    /// <summary>Wortlaut der Varianten-Beschriftung.</summary>
    public static string Anzeige(LizenzInhalt? l) => GastroErlaubt(l) ? Gastronomie : Einzelhandel;
}

/// <summary>Lizenzdatei: Inhalt + ECDSA-Signatur.</summary>
public sealed record LizenzDatei(string Inhalt, string Signatur);

/// <summary>Ergebnis der Lizenzprüfung — welcher Hinweis gilt, was darf weiter funktionieren.</summary>
public sealed record LizenzZustand(
    LizenzStatus Status,
    // Verkauf an Kund:innen erlaubt. Abschluss/Export bleiben IMMER.
    bool VerkaufErlaubt,
    string Meldung,
    LizenzInhalt? Lizenz);   // null = Testzeitraum

/// <summary>Die reine Aktivierungs-Regel (30 Tage Test, wöchentliche Prüfung, Hinweis ab 45 Tagen ohne Prüfung,
/// 60 Tage Karenz). Wichtig: NIEMALS wird Abschluss, Export oder das Büro gesperrt.</summary>
public static class LizenzRegeln
{
    /// <summary>
    /// These four spans fix the order Testzeit &lt; HinweisAb &lt; Karenz that the branches in
    /// Bewerten rely on.
    /// </summary>
    public static readonly TimeSpan Testzeit = TimeSpan.FromDays(30);
    public static readonly TimeSpan PruefAbstand = TimeSpan.FromDays(7);
    public static readonly TimeSpan HinweisAb = TimeSpan.FromDays(45);
    public static readonly TimeSpan Karenz = TimeSpan.FromDays(60);

    /// <param name="l">gespeicherte, signaturgeprüfte Lizenz (null = keine)</param>
    /// <param name="gesperrt">ist die Geräte-ID/der Schlüssel serverseitig gesperrt</param>
    /// <param name="ersterStart">erster Start der App (Beginn der Testzeit)</param>
    /// <param name="jetzt">aktuelle Zeit</param>
    public static LizenzZustand Bewerten(LizenzInhalt? l, bool gesperrt, DateTimeOffset ersterStart, DateTimeOffset jetzt)
    {
        if (l is null)
        {
            // For example, a first start 28.5 days ago leaves a rest of 1.5 days, which shows as 2
            // days. At exactly 0 the trial counts as expired.
            var rest = ersterStart + Testzeit - jetzt;
            return rest > TimeSpan.Zero
                ? new(LizenzStatus.Test, true, $"Testversion: noch {Math.Ceiling(rest.TotalDays):0} Tage. Bitte Lizenz aktivieren.", null)
                : new(LizenzStatus.TestAbgelaufen, false, "Die Testzeit ist abgelaufen. Bitte Lizenz aktivieren. Abschluss, Export und Büro bleiben nutzbar.", null);
        }
        // A server block overrides every date rule, but only once a licence exists. Without a
        // licence the trial rules apply regardless of gesperrt.
        if (gesperrt)
            return new(LizenzStatus.Gesperrt, false, "Diese Lizenz wurde vom Anbieter gesperrt. Bitte Musterfirma Nord kontaktieren. Abschluss, Export und Büro bleiben nutzbar.", l);
        // Clamping jetzt up to the last check keeps a clock set back from shrinking the offline
        // gap. Without it a negative lueck would count as freshly checked, so the clamp is what
        // keeps lueck at zero or more.
        if (jetzt < l.GeprueftAm) jetzt = l.GeprueftAm;     // rückgedrehte Clock kann die letzte Prüfung nicht künstlich aufwerten
        // GueltigBis still gets the full 60-day grace on top. For example, with an expiry date of
        // 1 March, selling stays allowed until 30 April and is blocked after that. A null
        // GueltigBis never expires here.
        if (l.GueltigBis is { } ab && jetzt > ab + Karenz)
            return new(LizenzStatus.Abgelaufen, false, $"Die Lizenz ist am {ab:dd.MM.yyyy} abgelaufen. Abschluss, Export und Büro bleiben nutzbar.", l);
        var lueck = jetzt - l.GeprueftAm;
        // This rule is checked after expiry on purpose, so an expired licence reports Abgelaufen
        // even if it was also offline too long. For example, a lueck of 61 days blocks selling,
        // and going online clears it.
        if (lueck > Karenz)
            return new(LizenzStatus.OfflineZuLange, false, $"Die Kasse war seit {l.GeprueftAm:dd.MM.yyyy} nicht mit dem Lizenzserver verbunden. Bitte kurz mit dem Internet verbinden – danach geht es sofort weiter.", l);
        // The warning band runs from more than 45 days up to 60 days, and selling stays allowed in
        // it. For example, a lueck of 50 days gives ceil(60 − 50) = 10 days shown.
        if (lueck > HinweisAb)
            return new(LizenzStatus.PruefungBaldNoetig, true,
                $"Bitte die Kasse in den nächsten {Math.Ceiling((Karenz - lueck).TotalDays):0} Tagen einmal mit dem Internet verbinden (Lizenzprüfung).", l);
        return new(LizenzStatus.Gueltig, true, "Lizenziert für " + l.Inhaber + ".", l);
    }

    /// <summary>Ist eine Prüfung beim Start fällig (Zeit ab letzter Prüfung > PruefAbstand)?</summary>
    public static bool PruefungFaellig(LizenzInhalt l, DateTimeOffset jetzt) => jetzt - l.GeprueftAm > PruefAbstand;
}

/// <summary>Signier- und Prüflogik (ECDSA). Privater Schlüssel nur auf dem Server,
/// öffentlicher Schlüssel steckt im Produkt.</summary>
public static class LizenzSignatur
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static LizenzDatei Signieren(LizenzInhalt inhalt, string privaterSchluesselPem)
    {
        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportFromPem(privaterSchluesselPem);
        // The signed bytes use web JSON settings (camelCase). Pruefen must use the same options to
        // read them back.
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(inhalt, Json);
        var sig = ecdsa.SignData(bytes, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return new LizenzDatei(Convert.ToBase64String(bytes), Convert.ToBase64String(sig));
    }

    /// <summary>Prüft Signatur + Geräte-ID. Bei jedem Fehler → null (die Kasse fällt in den Test-/
    /// Abgelaufen-Zustand, stürzt aber nie).</summary>
    public static LizenzInhalt? Pruefen(LizenzDatei datei, string oeffentlicherSchluesselPem, string geraeteId)
    {
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportFromPem(oeffentlicherSchluesselPem);
            var bytes = Convert.FromBase64String(datei.Inhalt);
            // The signature is verified over the exact decoded bytes before any JSON is parsed.
            // Re-serializing the content would give different bytes and break verification.
            if (!ecdsa.VerifyData(bytes, Convert.FromBase64String(datei.Signatur), System.Security.Cryptography.HashAlgorithmName.SHA256))
                return null;
            var inhalt = System.Text.Json.JsonSerializer.Deserialize<LizenzInhalt>(bytes, Json);
            // A file copied from another device has a valid signature but the wrong GeraeteId, so
            // it is rejected here.
            return inhalt is not null && inhalt.GeraeteId == geraeteId ? inhalt : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException
                                       or System.Text.Json.JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Neues Schlüsselpaar (P-256) erzeugen.</summary>
    public static (string PrivatPem, string OeffentlichPem) SchluesselpaarErzeugen()
    {
        using var ecdsa = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportECPrivateKeyPem(), ecdsa.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>Neuer Lizenzschlüssel im Format KSV-XXXXX-XXXXX-XXXXX-XXXXX.
    /// Zeichensatz ohne leicht verwechselbare I/O/0/1.</summary>
    public static string NeuerSchluessel()
    {
        // There are 32 symbols, so each of the 20 random characters carries 5 bits, which gives
        // 100 bits per key.
        const string Z = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new System.Text.StringBuilder("KSV");
        for (int gruppe = 0; gruppe < 4; gruppe++)
        {
            sb.Append('-');
            // GetInt32 draws from a cryptographic RNG with no modulo bias.
            for (int i = 0; i < 5; i++) sb.Append(Z[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Z.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>Eingegebenen Schlüssel vereinheitlichen (Großbuchstaben, Leerzeichen → Bindestrich).</summary>
    public static string SchluesselNormalisieren(string s) => s.Trim().ToUpperInvariant().Replace(' ', '-');
}
