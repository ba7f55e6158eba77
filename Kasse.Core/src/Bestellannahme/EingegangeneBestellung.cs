using System.Text.Json.Serialization;

namespace Kasse.Core.Bestellannahme;

/// <summary>
/// Eine von einem <c>Bestellsystem</c> bezahlte Online-Bestellung, vor dem Anlegen als Vorgang.
/// Die Kasse rechnet sie in eine Buchung um (<see cref="BestellBuchung"/>).
/// </summary>
public sealed record EingegangeneBestellung
{
    /// <summary>Die Bestell-ID des Bestellsystems — das Sieb gegen Doppelungen.</summary>
    public required string Id { get; init; }
    /// <summary>Die laufende Bestellnummer des Händlers (0, wenn der Auftrag sie nicht kennt).</summary>
    public int Nummer { get; init; }
    /// <summary>Wann die Kasse sie empfangen hat (UTC).</summary>
    public DateTimeOffset EmpfangenUtc { get; init; }
    /// <summary>Name des Geräts, das die Bestellung eingefügt hat.</summary>
    public string Geraet { get; init; } = "";
    /// <summary>Wo die Bestellung in der Kasse steht.</summary>
    public EingangsStatus Status { get; init; }
    /// <summary>Warum sie nicht (allein von der Kasse) verarbeitet wurde, sonst leer.</summary>
    public string? Hinweis { get; init; }
    /// <summary>Der angelegte Vorgang, sobald <see cref="EingangsStatus.Gebucht"/>.</summary>
    public Guid? VorgangId { get; init; }
    /// <summary>Die Bonnummer, unter der sie gedruckt/aufs Display gelegt wurde.</summary>
    public long? BonNr { get; init; }
    /// <summary>Der Auftrag als ihn das <c>Bestellsystem</c> geschickt hat.</summary>
    public required OnlineBestellung Daten { get; init; }
}
