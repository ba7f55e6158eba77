namespace Kasse.Core.Gastro;

/// <summary>
/// Aufteilung der Küchenbons (restaurant.xlsm, LEInstellungen.Kuechenbon.Aufteilung).
/// </summary>
public enum KuechenbonAufteilung
{
    /// <summary>
    /// Values are explicit integers, so reordering members must keep each number; stored settings
    /// map back by value.
    /// </summary>
    AlleAufEinenBon = 0,
    BonJeWarengruppe = 1,
    BonJeArtikel = 2,
    BonJeGang = 3,
}

/// <summary>
/// Wann der Küchenbon gedruckt wird (restaurant.xlsm, LEInstellungen.Kuechenbon.Drucken).
/// </summary>
public enum KuechenbonDruck
{
    /// <summary>
    /// Numbers are fixed so saved settings keep their meaning after members are added or moved.
    /// </summary>
    BeimVerlassenFragen = 0,
    BeimVerlassenImmer = 1,
    NurManuell = 2,
    NachBezahlung = 3,
}
