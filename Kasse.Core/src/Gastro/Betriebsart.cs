namespace Kasse.Core.Gastro;

/// <summary>Betriebsart der Kasse.</summary>
public enum Betriebsart { Einzelhandel, Gastronomie }
