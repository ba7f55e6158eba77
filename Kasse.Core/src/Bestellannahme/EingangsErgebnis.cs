/*
 * Reports an incoming order's outcome as a status string, an optional receipt number and a note.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Kasse.Core.Bestellannahme;

public sealed record EingangsErgebnis(string Ergebnis, long? BonNr, string Hinweis)
{
    /// <summary>
    /// Known values for Ergebnis.
    /// </summary>
    public const string Gebucht = "gebucht";
    public const string Wartet = "wartet";
    public const string Bereits = "bereits";
}
