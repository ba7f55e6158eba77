namespace Kasse.Core.Beleg;

/// <summary>Wie eine Eigenschaft beim Belegdruck zu drucken ist.</summary>
public enum DruckArt { Normal, Mittig, Gross, QrCode, Barcode, Logo, Leerzeile, SchnittOhneText }
/// <summary>
/// Whether something is printed always, after asking, or never.
/// </summary>
public enum DruckModus { Immer, Fragen, Nie }
