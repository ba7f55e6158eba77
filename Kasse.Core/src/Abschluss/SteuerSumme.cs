namespace Kasse.Core.Abschluss;

/// <summary>Je Mehrwertsteuer-Satz je Block: brutto/Steuer/netto aus allen Bons.</summary>
public sealed record SteuerSumme(string Kennzeichen, int SatzBasispunkte, long BruttoCent, long SteuerCent, long NettoCent);
