using Kasse.Core.Steuer;

namespace Kasse.Core.Vorgaenge;

/// <summary>Artikel mit Verkaufspreis brutto in Cent.</summary>
public sealed record Artikel(
    string Nummer,
    string Bontext,
    long VkBruttoCent,
    Steuerkategorie Steuerkategorie,
    string Einheit = "Stk",
    GvTyp GvTyp = GvTyp.Umsatz,
    bool Rabattfaehig = true);
