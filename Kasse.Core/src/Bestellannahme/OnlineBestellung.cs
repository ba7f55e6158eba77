using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kasse.Core.Bestellannahme;

/// <summary>Eine online aufgegebene Bestellung, 1:1 wie im Incoming-JSON.</summary>
public sealed record OnlineBestellung
{
    public string Id { get; init; } = "";
    public int Nummer { get; init; }
    /// <summary>"LIEFERUNG" oder "ABHOLUNG".</summary>
    public string Art { get; init; } = "";
    /// <summary>"ONLINE" / "BAR" / "KARTE_VOR_ORT" / "VOR_ORT".</summary>
    public string Zahlweise { get; init; } = "";
    public bool Bezahlt { get; init; }
    /// <summary>
    /// Independent of Bezahlt; nothing here keeps the two consistent.
    /// </summary>
    public string ZahlartText { get; init; } = "";
    /// <summary>Geschrieben als "Name, Strasse, PLZ Ort, Tel".</summary>
    public string Kunde { get; init; } = "";
    /// <summary>Zeitpunkt der Erledigung. null = noch nicht erledigt.</summary>
    public DateTimeOffset? ErledigtUm { get; init; }
    public List<OnlinePosition> Positionen { get; init; } = new();
    /// <summary>
    /// Amounts are whole cents as long, e.g. 3.50 is stored as 350, so sums stay exact without
    /// floating point.
    /// </summary>
    public long LiefergebuehrCent { get; init; }
    public List<OnlineNachlass> Nachlaesse { get; init; } = new();
    /// <summary>
    /// Not recomputed from Positionen, Nachlaesse or LiefergebuehrCent here; it is carried as read
    /// from the JSON, so a change to those lists does not update it.
    /// </summary>
    public long GesamtCent { get; init; }

    /// <summary>Gleiche Schreibweise wie im JSON, nur ohne null-Felder.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>Ein Artikel der Sammelbestellung. Text ist ggf. mit " [Extra: A; B]" ergänzt.</summary>
public sealed record OnlinePosition
{
    public string Text { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when the JSON omits it, so a missing quantity counts as one item rather than
    /// zero.
    /// </summary>
    public int Menge { get; init; } = 1;
    public long GesamtCent { get; init; }
    /// <summary>
    /// A whole-number rate, e.g. 19 rather than 0.19.
    /// </summary>
    public int Steuersatz { get; init; }
    public long PfandCent { get; init; }
    /// <summary>
    /// Lokales Kennzeichen, ob die Position noch nicht übergeben wurde –
    /// nicht Teil des Webshop-JSON.
    /// </summary>
    public bool NichtUebergeben { get; init; }
}

/// <summary>Frühbucherrabatt o. Ä. Positiver Cent-Wert; wird beim Übernehmen als negative Rabatt-Position gebucht, nach Warenwert auf die Steuerkategorien verteilt.</summary>
public sealed record OnlineNachlass
{
    public string Text { get; init; } = "";
    public long Cent { get; init; }
}
