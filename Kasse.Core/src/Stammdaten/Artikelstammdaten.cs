using Kasse.Core.Steuer;

namespace Kasse.Core.Stammdaten;

/// <summary>Ein Stückliste-Bestandteil: Artikel + Mengenfaktor.</summary>
public sealed record StuecklistenTeil(string ArtikelNr, decimal Menge);

/// <summary>Preisstaffel-Eintrag: ab dieser Menge (inkl.) der Preis.</summary>
public sealed record Preisstaffel(decimal AbMenge, long PreisCent);
