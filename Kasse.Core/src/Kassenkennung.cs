/*
 * Returns a per-installation identifier stored as a JSON string under a fixed type and key. If no
 * usable value is stored, it generates a random one and saves it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kasse.Core.Stammdaten;

namespace Kasse.Core;

/// <summary>Pro-Installations-Kennung der Kasse.</summary>
public static class Kassenkennung
{
    private const string Typ = "system";
    private const string Schluessel = "kassenseriennummer";
    /// <summary>
    /// 32 characters; I, O, 0 and 1 are absent.
    /// </summary>
    private const string Zeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Liefert die Kennung; beim ersten Aufruf wird sie erzeugt und gespeichert.</summary>
    public static string LadenOderErzeugen(IStammdatenSpeicher speicher)
    {
        string? vorhanden = speicher.Laden(Typ, Schluessel);
        // A missing entry, or one that deserializes to null or an empty string, falls through to a
        // new identifier that overwrites the entry.
        if (vorhanden is not null && JsonSerializer.Deserialize<string>(vorhanden) is { Length: > 0 } id)
            return id;
        string neu = Erzeugen();
        speicher.Speichern(Typ, Schluessel, JsonSerializer.Serialize(neu));
        return neu;
    }

    /// <summary>Erzeugt eine Kennung der Form KSV-XXXX-XXXX-XXXX.</summary>
    public static string Erzeugen()
    {
        // "KSV" plus three groups of a hyphen and four characters gives 3 + 3×5 = 18 characters.
        StringBuilder sb = new("KSV");
        for (int gruppe = 0; gruppe < 3; gruppe++)
        {
            sb.Append('-');
            for (int zeichen = 0; zeichen < 4; zeichen++)
                sb.Append(Zeichen[RandomNumberGenerator.GetInt32(Zeichen.Length)]);
        }
        return sb.ToString();
    }
}
