namespace Kasse.Core.Verkauf;

/// <summary>Was die Kasse beim Start tut.</summary>
public enum Startmodus
{
    /// <summary>restaurant.xlsm: if_Abschluss_2/if_Abschluss_3 — fragen, was gewünscht ist.</summary>
    Fragen,

    /// <summary>restaurant.xlsm: if_Abschluss_6 — im Blatt Abschluss4 bleiben („Büro").</summary>
    Buero,

    /// <summary>restaurant.xlsm: if_Abschluss_5 — alles auf den normalen Verkauf einstellen,
    /// keine Frage.</summary>
    Kasse,
}
