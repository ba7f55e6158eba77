/*
 * Holds a customer's master data as a record with init-only properties, builds display and address
 * text from them and validates the entries with Pruefen. By default a new customer is active, may
 * pay by invoice and gets a 14-day payment term.
 */
namespace Kasse.Core.Stammdaten;

/// <summary>
/// Kunde: private Kunden, Großkunden und Thekenkunden. Der
/// Barverkauf verlangt keinen Kunden – im Zweifel gilt Barverkauf.
/// </summary>
public sealed record Kunde
{
    public Kunde()
    {
    }

    public string Nummer { get; init; } = "";

    public Anrede Anrede { get; init; }

    /// <summary>Name – bei Firmenkunden der Ansprechpartner.</summary>
    public string Name { get; init; } = "";

    public string? Firma { get; init; }

    public string? Strasse { get; init; }

    public string? Plz { get; init; }

    public string? Ort { get; init; }

    public string? Email { get; init; }

    public string? Telefon { get; init; }

    public string? UstId { get; init; }

    public string? Kaeuferreferenz { get; init; }

    /// <summary>Kundenrabatt in Prozent.</summary>
    public decimal RabattProzent { get; init; }

    public int ZahlungszielTage { get; init; } = 14;

    /// <summary>Rechnung für diesen Kunden zulässig.</summary>
    public bool RechnungErlaubt { get; init; } = true;

    public string? Bemerkung { get; init; }

    public bool Aktiv { get; init; } = true;

    /// <summary>Nummer der Kundenkarte.</summary>
    public string? Kartennummer { get; init; }

    /// <summary>SEPA-Lastschriftmandat: IBAN des Kunden.</summary>
    public string? Iban { get; init; }

    /// <summary>SEPA-Lastschriftmandat: vom Kunden vergebene Mandatsreferenz.</summary>
    public string? Mandatsreferenz { get; init; }

    /// <summary>SEPA-Lastschriftmandat: Datum der Erteilung.</summary>
    public DateOnly? MandatDatum { get; init; }

    /// <summary>Anzeigetext: Nummer, Firma, Name.</summary>
    public string Anzeige => string.IsNullOrWhiteSpace(Firma)
        ? Nummer + "  " + Name : $"{Nummer}  {Firma} ({Name})";

    /// <summary>Anschrift für Rechnung und Warteschlange.</summary>
    public System.Collections.Generic.IEnumerable<string> Anschrift()
    {
        // Yields only non-blank parts, in the order Firma, Name, Strasse, then "Plz Ort" trimmed,
        // so a customer with only Ort gets a last line holding just the town.
        if (!string.IsNullOrWhiteSpace(Firma))
        {
            yield return Firma!;
        }

        if (!string.IsNullOrWhiteSpace(Name))
        {
            yield return Name;
        }

        if (!string.IsNullOrWhiteSpace(Strasse))
        {
            yield return Strasse!;
        }

        if (!string.IsNullOrWhiteSpace(Plz) || !string.IsNullOrWhiteSpace(Ort))
        {
            yield return $"{Plz} {Ort}".Trim();
        }
    }

    /// <summary>
    /// Checks run in order, and the first failing one throws an ArgumentException with a German
    /// message. Either Name or Firma is enough, the rebate must be 0 to 100 and the payment term 0
    /// to 365 days.
    /// </summary>
    public void Pruefen()
    {
        if (string.IsNullOrWhiteSpace(Nummer))
        {
            throw new System.ArgumentException("Bitte eine Kundennummer angeben.");
        }

        if (string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Firma))
        {
            throw new System.ArgumentException("Bitte Name oder Firma angeben.");
        }

        if (RabattProzent is < 0 or > 100)
        {
            throw new System.ArgumentException("Kundenrabatt: 0 bis 100 %.");
        }

        if (ZahlungszielTage is < 0 or > 365)
        {
            throw new System.ArgumentException("Zahlungsziel: 0 bis 365 Tage.");
        }

        // A null or empty address passes; otherwise the only check is that it contains '@'.
        if (!string.IsNullOrEmpty(Email) && !Email!.Contains('@'))
        {
            throw new System.ArgumentException("Die E-Mail-Adresse ist ungültig.");
        }
    }
}
