namespace Kasse.Core.Lizenz;

/// <summary>Antwort des Lizenzservers auf eine Freischalt-/Prüfanfrage.</summary>
/// <param name="Datei">Neue Lizenzdatei — nur wenn erreichbar und bezahlt.</param>
/// <param name="Fehler">Verständlicher Grund bei abgelehntem Vorgang.</param>
/// <param name="Gesperrt">
/// <c>true</c>, wenn der Server **positiv** antwortet und die Lizenz gesperrt ist
/// (z. B. nach § 146a-Stilllegung). Davon zu unterscheiden von „nicht erreichbar":
/// ein Netzfehler lässt eine bereits vorhandene gültige Lizenz laufen.
/// </param>
public sealed record LizenzAntwort(LizenzDatei? Datei, string? Fehler, bool Gesperrt = false);
