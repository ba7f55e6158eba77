using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Ein Artikel im Stammdatenkatalog — anders als das schlanke
/// <see cref="Artikel"/> des Verkaufsvorgangs, das an der Kasse genügt.
/// </summary>
public sealed record ArtikelStamm
{
    // --- Identität und Anzeige ---

    public string Nummer { get; init; } = "";
    public string Nummer2 { get; init; } = "";
    public string Bezeichnung { get; init; } = "";
    public string Bezeichnung2 { get; init; } = "";

    /// <summary>Nummer der Warengruppe.</summary>
    public int WarengruppeNr { get; init; }

    // --- Preise und Steuer ---

    /// <summary>VK 1 brutto, in Cent.</summary>
    public long VkBruttoCent { get; init; }

    /// <summary>VK 2 brutto, in Cent — optional.</summary>
    public long? Vk2BruttoCent { get; init; }

    /// <summary>Einheit auf dem Bon: "Stk", "kg", "l".</summary>
    public string Einheit { get; init; } = "Stk";

    /// <summary>
    /// Tax category of the sale itself; the combination share below must use a different one.
    /// </summary>
    public Steuerkategorie Steuerkategorie { get; init; } = Steuerkategorie.Allgemein;

    /// <summary>Steuersatz beim Außer-Haus-Verkauf; null = wie im Haus.</summary>
    public Steuerkategorie? SteuerkategorieAusserHaus { get; init; }

    /// <summary>
    /// Kombi-Artikel: dieser Anteil (größer 0, kleiner 100 %) fällt unter den Steuersatz
    /// <see cref="KombiSteuerkategorie"/>.
    /// </summary>
    public decimal? KombiAnteilProzent { get; init; }

    /// <summary>
    /// Only looked at when KombiAnteilProzent is set; Pruefen rejects it if it equals
    /// Steuerkategorie.
    /// </summary>
    public Steuerkategorie KombiSteuerkategorie { get; init; } = Steuerkategorie.Steuerfrei;

    /// <summary>Text für die Kombi-Zeile.</summary>
    public string KombiText { get; init; } = "";

    /// <summary>Einkaufspreis netto, in Cent.</summary>
    public long EkNettoCent { get; init; }

    /// <summary>Pfand brutto, in Cent.</summary>
    public long PfandCent { get; init; }

    /// <summary>Pfand auf dem Kassenbon drucken?</summary>
    public bool PfandBonDrucken { get; init; }

    // --- Kassenverhalten ---

    public bool Rabattfaehig { get; init; } = true;

    /// <summary>Preis erst an der Kasse eingeben.</summary>
    public bool PreiseingabeAnKasse { get; init; }

    /// <summary>Löst die Zusatztext-Abfrage aus.</summary>
    public bool ZusatztextErforderlich { get; init; }

    /// <summary>0 = frei, sonst 16 oder 18.</summary>
    public int Mindestalter { get; init; }

    // --- Barcodes, Bild, Lieferant ---

    /// <summary>Weitere Barcodes neben der Artikelnummer.</summary>
    public IReadOnlyList<string> Barcodes { get; init; } = Array.Empty<string>();

    /// <summary>Artikelbild.</summary>
    public string Bild { get; init; } = "";

    public string LieferantNr { get; init; } = "";
    public string LieferantenArtikelNr { get; init; } = "";

    /// <summary>
    /// No unit or range check for this value or for EinheitBasismenge is made in Pruefen.
    /// </summary>
    public decimal? Basismenge { get; init; }

    public string EinheitBasismenge { get; init; } = "";

    // --- Lager ---

    public bool Aktiv { get; init; } = true;
    /// <summary>
    /// Mindestbestand, Sollbestand and Lagerort are not checked in Pruefen, whatever the value of
    /// this flag.
    /// </summary>
    public bool Lagerfuehrung { get; init; } = true;
    public decimal Mindestbestand { get; init; }
    public decimal Sollbestand { get; init; }
    public string Lagerort { get; init; } = "";

    // --- Stückliste ---

    public IReadOnlyList<StuecklistenTeil> Stueckliste { get; init; } = Array.Empty<StuecklistenTeil>();

    // --- Preisstaffeln ---

    public IReadOnlyList<Preisstaffel> Staffel { get; init; } = Array.Empty<Preisstaffel>();

    /// <summary>
    /// VK brutto für eine gegebene Kaufmenge: gilt die <b>höchste</b> Staffelmarke,
    /// die der Betrag der Menge erreicht.
    /// </summary>
    public long PreisFuerMenge(decimal menge)
    {
        // Math.Abs lets returns with negative quantities use the same tier as the matching sale:
        // -10 finds the tier from 10. Tiers whose AbMenge the amount does not reach are ignored.
        var massgeblich = Staffel
            .Where(s => Math.Abs(menge) >= s.AbMenge)
            .OrderByDescending(s => s.AbMenge)
            .FirstOrDefault();

        // With no tier reached, or an empty Staffel, the plain VK 1 price applies.
        return massgeblich?.PreisCent ?? VkBruttoCent;
    }

    /// <summary>Erzeugt den leichtgewichtigen Vorgangs-Artikel für die Kasse.</summary>
    public Artikel FuerKasse() => new(
        Nummer: Nummer,
        Bontext: Bezeichnung,
        VkBruttoCent: VkBruttoCent,
        Steuerkategorie: Steuerkategorie,
        Einheit: Einheit,
        GvTyp: GvTyp.Umsatz,
        Rabattfaehig: Rabattfaehig);

    /// <summary>Alle Codes, unter denen der Artikel per Scan gefunden wird.</summary>
    public IEnumerable<string> AlleCodes() =>
        new[] { Nummer }.Concat(Barcodes).Where(c => !string.IsNullOrWhiteSpace(c));

    /// <summary>Konsistenzprüfung vor dem Speichern.</summary>
    public void Pruefen()
    {
        // Checks run in this order and stop at the first failure, so only one message is reported
        // per save.
        if (string.IsNullOrWhiteSpace(Nummer))
            throw new ArgumentException("Artikelnummer fehlt.");
        if (string.IsNullOrWhiteSpace(Bezeichnung))
            throw new ArgumentException("Bezeichnung fehlt.");
        if (VkBruttoCent < 0)
            throw new ArgumentException("VK-Preis darf nicht negativ sein.");
        if (Mindestalter is not (0 or 16 or 18))
            throw new ArgumentException("Mindestalter muss 0, 16 oder 18 sein.");
        // Bounds are exclusive: 0 and 100 are rejected, 50 passes. Null means the item is not a
        // combination item.
        if (KombiAnteilProzent is { } k && (k <= 0 || k >= 100))
            throw new ArgumentException("Kombi-Anteil: größer 0 und kleiner 100 Prozent.");
        if (KombiAnteilProzent is not null && KombiSteuerkategorie == Steuerkategorie)
            throw new ArgumentException(
                "Kombi-Anteil: bitte einen anderen Steuersatz als den des Artikels wählen.");
        // A price of 0 is only valid together with price entry at the register. Tier prices and VK
        // 2 are not checked here.
        if (VkBruttoCent == 0 && !PreiseingabeAnKasse)
            throw new ArgumentException(
                "Artikel ohne Preis braucht die Option „Preiseingabe an der Kasse“.");
    }
}
