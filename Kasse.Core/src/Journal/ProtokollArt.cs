namespace Kasse.Core.Journal;

/// <summary>
/// Arten einer Protokollvorlage (Excel-Modul Bericht.bas, Konstanten BE_*).
/// </summary>
public enum ProtokollArt
{
    /// <summary>
    /// No explicit numbers here: inserting a member shifts all later values, so persisted numbers
    /// would change meaning.
    /// </summary>
    Preisaenderungen,
    Konfiguration,
    Benutzer,
    Stornos,
    Schublade,
    Tse,
    Kuechenbons,
    Kassenzaehlungen,
    Alles,
}
