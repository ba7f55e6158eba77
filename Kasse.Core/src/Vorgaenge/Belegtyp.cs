namespace Kasse.Core.Vorgaenge;

/// <summary>
/// DSFinV-K-Belegart, gespiegelt aus restaurant.xlsm Modul Typen.bas (Konstanten bc* —
/// zugleich DSFinV-K-Belegart-Codes: tbl_Bon.Belegtyp).
/// </summary>
public enum Belegtyp
{
    /// <summary>
    /// Beleg is the default 0 and later members follow in order, so inserting a member renumbers
    /// all following receipt types.
    /// </summary>
    Beleg,              // bcBeleg
    AVTransfer,         // bcAVTransfer
    AVBestellung,       // bcAVBestellung
    AVTraining,         // bcAVTraining
    AVBelegstorno,      // bcAVBelegstorno
    AVBelegabbruch,     // bcAVBelegabbruch
    AVSachbezug,        // bcAVSachbezug
    AVSonstige,         // bcAVSonstige
    AVRechnung,         // bcAVRechnung
}
