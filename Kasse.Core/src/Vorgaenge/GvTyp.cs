namespace Kasse.Core.Vorgaenge;

/// <summary>
/// Art einer Kassenbewegung (restaurant.xlsm, Modul Typen.bas, Konstanten gt*) — was eine
/// Zeile in der Liste der Kassenbewegungen ist: Umsatz, Stornierung, Pfand, Gutschein,
/// Forderung, Einlage, Transit, Differenz, Trinkgeld, Ausgaben, Einnahmen. <see cref="GvTyp.TrinkgeldAN"/> gibt es in der Excel-Datei nur als Konstanten.
/// </summary>
public enum GvTyp
{
    /// <summary>
    /// Numbering is implicit and Umsatz is 0, the default; inserting a member shifts every later
    /// value, which changes the meaning of stored movements.
    /// </summary>
    Umsatz,
    Pfand,
    PfandRueckzahlung,
    MehrzweckgutscheinKauf,
    MehrzweckgutscheinEinloesung,
    EinzweckgutscheinKauf,
    EinzweckgutscheinEinloesung,
    Forderungsentstehung,
    Forderungsaufloesung,
    Anzahlungseinstellung,
    Anzahlungsaufloesung,
    Privateinlage,
    Privatentnahme,
    Geldtransit,
    DifferenzSollIst,
    TrinkgeldAG,
    TrinkgeldAN,
    Auszahlung,
    Einzahlung,
    Rabatt,
    Aufschlag,
    Lohnzahlung,
    ZuschussEcht,
    ZuschussUnecht,
    /// <summary>
    /// Anfangsbestand is last; new kinds belong after it to keep existing numbers.
    /// </summary>
    Anfangsbestand,
}
