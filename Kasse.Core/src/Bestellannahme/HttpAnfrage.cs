/*
 * Carry a raw HTTP request's parts and a response's status and JSON text.
 */
namespace Kasse.Core.Bestellannahme;

/// <summary>Eine roh mitgelesene HTTP-Anfrage.</summary>
public sealed record HttpAnfrage(string Methode, string Pfad, string? Schluessel, string? Inhalt);
public sealed record HttpAntwort(int Status, string Json);
