using System.Text;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Ein Bediener: Person, die am Kassensystem angemeldet werden kann. Die Rechte sind ein
/// Bitfeld (s. <see cref="Recht"/>).
/// </summary>
public sealed record Bediener
{
    /// <summary>
    /// Nr is the number shown first in Anzeige.
    /// </summary>
    public int Nr { get; init; }
    public Anrede Anrede { get; init; }
    public string Name { get; init; } = "";
    public string Vorname { get; init; } = "";
    public string Strasse { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Email { get; init; } = "";

    /// <summary>Kassenschublade, Vorgabe 1.</summary>
    public int Kassenschublade { get; init; } = 1;

    /// <summary>Bitfeld der Rechte.</summary>
    public Recht Rechte { get; init; } = Recht.Kassierer;

    /// <summary>PIN aus <see cref="Pin"/>.</summary>
    public string PinHash { get; init; } = "";

    /// <summary>
    /// Deaktivierte Bediener haben keine Rechte, bleiben aber erhalten.
    /// </summary>
    public bool Aktiv { get; init; } = true;

    /// <summary>
    /// Hash des elektronischen Kellnerschlüssels (<see cref="SchluesselHashen"/>). Der Code
    /// selbst wird nie hier gespeichert.
    /// </summary>
    public string SchluesselHash { get; init; } = "";

    /// <summary>
    /// Kann an jedem beliebigen Tisch buchen, nicht nur am eigenen.
    /// </summary>
    public bool AlleTische { get; init; }

    /// <summary>
    /// Without a first name only the number and surname show, for example "7 - Meyer"; with one it
    /// reads "7 - Anna Meyer".
    /// </summary>
    public string Anzeige => $"{Nr} - {(string.IsNullOrWhiteSpace(Vorname) ? Name : Vorname + " " + Name)}";

    /// <summary>
    /// All bits of the requested value must be set, so a combined flag needs every part; an
    /// inactive Bediener gets false even when the bits are present.
    /// </summary>
    public bool Darf(Recht recht) => Aktiv && (Rechte & recht) == recht;

    /// <summary>
    /// An jedem beliebigen Tisch buchen? Mit dem Recht Einstellungen immer,
    /// sonst nur bei gesetztem Vermerk.
    /// </summary>
    public bool DarfAlleTische => Aktiv && (AlleTische || Darf(Recht.Einstellungen));

    /// <summary>
    /// Der gespeicherte Fingerabdruck eines Schlüssel-Codes, ohne Code nutzbar.
    /// </summary>
    public static string SchluesselHashen(string code) =>
        "sha256$" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("Dalvorio-Kellnerschluessel|" + code.Trim())));
}
