namespace Kasse.Core.Beleg;

/// <summary>
/// Einstellungen für den Druck eines Kassenbelegs und die Pflichtangaben des Unternehmers.
/// </summary>
public sealed record BelegEinstellungen
{
    /// <summary>
    /// Unternehmer mit Name, Anschrift und Steuernummer oder USt-IdNr. für die Pflichtangaben auf dem Beleg.
    /// </summary>
    public Unternehmer Firma { get; init; } = new("Mein Geschäft", "Straße 1", "12345 Ort", null, null);

    /// <summary>Freier Text oben auf dem Bon (z. B. „Willkommen im …"). Leer = nichts.</summary>
    public string Kopftext { get; init; } = "";

    /// <summary>Fußtext unten auf dem Bon (z. B. „Vielen Dank für Ihren Einkauf!").</summary>
    public string Fusstext { get; init; } = "Vielen Dank für Ihren Einkauf!";

    // --- Drucker ---
    /// <summary>Name des Druckers; leer = Standarddrucker.</summary>
    public string DruckerName { get; init; } = "";

    /// <summary>
    /// Defaults to printing every receipt.
    /// </summary>
    public DruckModus Modus { get; init; } = DruckModus.Immer;

    /// <summary>Kassenschublade bei Barzahlung öffnen.</summary>
    public bool SchubladeBeiBar { get; init; } = true;

    /// <summary>Druckbreite in Zeichen je Zeile: 32, 42 oder 48.</summary>
    public int Zeichen { get; init; } = 42;

    /// <summary>Beleg-QR-Code unten anhängen/anzeigen.</summary>
    public bool QrCodeDrucken { get; init; } = true;

    /// <summary>Barcode am Bon-Ende mit der Belegnummer.</summary>
    public bool BonNrBarcode { get; init; } = true;

    /// <summary>Optionales Logo oben auf dem Bon. null = kein Logo.</summary>
    public Rasterbild? Logo { get; init; }

    // --- Rechnung ---
    public RechnungsAngaben Rechnung { get; init; } = new();

    /// <summary>
    /// Datum, seit dem die Steuernummer beantragt ist (z. B. bei einer Neugründung).
    /// null = nicht beantragt.
    /// </summary>
    public DateOnly? SteuernummerBeantragtSeit { get; init; }

    /// <summary>Weder Steuernummer noch USt-IdNr. gepflegt.</summary>
    public bool SteuernummerFehlt => string.IsNullOrWhiteSpace(Firma.Steuernummer)
                                     && string.IsNullOrWhiteSpace(Firma.UstId);

    /// <summary>Validiert Pflichtangaben für den steuerlichen Beleg.</summary>
    public void Pruefen()
    {
        // The order of the checks decides which message is shown first; the first missing detail
        // ends the check with an ArgumentException.
        if (string.IsNullOrWhiteSpace(Firma.Name)) throw new ArgumentException("Firmenname fehlt (Pflichtangabe auf dem Beleg).");
        // Both address lines must be filled; an empty or whitespace-only street or postcode/town
        // line alone is enough to fail.
        if (string.IsNullOrWhiteSpace(Firma.Strasse) || string.IsNullOrWhiteSpace(Firma.PlzOrt))
            throw new ArgumentException("Anschrift fehlt (Pflichtangabe auf dem Beleg).");
        // A requested tax number counts as present, so the check passes while neither tax number
        // nor VAT ID is maintained yet.
        if (SteuernummerFehlt && SteuernummerBeantragtSeit is null)
            throw new ArgumentException("Steuernummer oder USt-IdNr. fehlt. Sie ist auf Belegen über 250 € und auf Rechnungen Pflicht.\n\nBei einer Neugründung, solange die Steuernummer noch nicht zugeteilt ist: Haken „Steuernummer ist beantragt“ setzen.");
        // Only these three widths pass, matching the documented print widths; any other value,
        // including 0, fails.
        if (Zeichen is not (32 or 42 or 48)) throw new ArgumentException("Zeichen je Zeile: 32, 42 oder 48.");
    }
}

/// <summary>Angaben für den Druck einer Rechnung.</summary>
public sealed record RechnungsAngaben
{
    /// <summary>
    /// Empty strings are the defaults for all invoice contact and bank details; nothing here checks
    /// them.
    /// </summary>
    public string Iban { get; init; } = "";
    public string Bic { get; init; } = "";
    public string Bank { get; init; } = "";
    public string Ansprechpartner { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Email { get; init; } = "";
    /// <summary>SEPA-Gläubiger-ID für die Lastschrift.</summary>
    public string GlaeubigerId { get; init; } = "";
    /// <summary>Oberer Rand in mm (Briefpapier).</summary>
    public int BriefpapierRandOben { get; init; } = 0;
    /// <summary>A5 statt A4.</summary>
    public bool A5 { get; init; } = false;
    /// <summary>Hinweis zur Zahlung auf der Rechnung.</summary>
    public string Hinweis { get; init; } = "Bitte überweisen Sie den Betrag bis zum Fälligkeitsdatum unter Angabe der Rechnungsnummer.";
}
