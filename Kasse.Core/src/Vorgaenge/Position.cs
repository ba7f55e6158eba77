using System.Text.Json.Serialization;
using Kasse.Core.Steuer;

namespace Kasse.Core.Vorgaenge;

/// <summary>Eine Rechnungsposition. Beträge in ganzen Cent, brutto.</summary>
public sealed class Position
{
    /// <summary>Positionsnummer.</summary>
    public int PosNr { get; init; }

    /// <summary>Artikelnummer bei Artikelverkauf.</summary>
    public string? ArtikelNr { get; init; }

    /// <summary>Freitexte oder Artikeltext.</summary>
    public required string Text { get; init; }

    /// <summary>Optionale Zusatzzeile unter Text.</summary>
    [JsonInclude]
    public string? Zusatztext { get; internal set; }

    /// <summary>Einheit.</summary>
    public string Einheit { get; init; } = "Stk";

    /// <summary>Menge.</summary>
    public decimal Menge { get; init; }

    /// <summary>Einzelpreis brutto in Cent.</summary>
    public long EinzelpreisCent { get; init; }

    /// <summary>Positionssumme brutto in Cent.</summary>
    public long BruttoCent { get; init; }

    /// <summary>Steuerkategorie.</summary>
    public Steuerkategorie Steuerkategorie { get; init; }

    /// <summary>Id des Steuersatzes.</summary>
    public int SteuersatzId { get; init; }

    /// <summary>Steuersatz in Basispunkten.</summary>
    public int SatzBasispunkte { get; init; }

    /// <summary>Geschäftsvorfall-Typ.</summary>
    public GvTyp GvTyp { get; init; }

    /// <summary>Kennzeichen aus dem Profil.</summary>
    public string SteuerKennzeichen { get; init; } = "";

    /// <summary>Zugeordneter Gast (null = keiner).</summary>
    [JsonInclude]
    public int? Gast { get; internal set; }

    /// <summary>Position wurde an die Küche gemeldet.</summary>
    [JsonInclude]
    public bool KuecheGemeldet { get; internal set; }

    /// <summary>Bestellung ist signiert.</summary>
    [JsonInclude]
    public bool BestellungSigniert { get; internal set; }

    /// <summary>Abweichender Text für die Küche; null ⇒ Positionstext.</summary>
    [JsonInclude]
    public string? Kuecheninfo { get; internal set; }

    /// <summary>Durchstrich‑Storno: Ziel-Position dieser Storno-Zeile (PosNr) oder null.</summary>
    public int? StorniertPosNr { get; init; }

    /// <summary>Bezogene Position (PosNr) oder null.</summary>
    public int? BezugPosNr { get; init; }

    /// <summary>Position ist für den Außer-Haus-Verkauf markiert.</summary>
    [JsonInclude]
    public bool AusserHaus { get; internal set; }

    /// <summary>Positions-Rabatt in Prozent (null = keiner).</summary>
    public decimal? RabattProzent { get; init; }

    /// <summary>Herkunft der Position, bei Rückgaben in der Form "&lt;bonNr&gt;/…".</summary>
    public string? Herkunft { get; init; }

    /// <summary>Position darf rabattiert werden.</summary>
    public bool Rabattfaehig { get; init; } = true;
}
