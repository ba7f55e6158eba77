using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Abschluss;
/// <summary>
/// The kinds of evaluation reports; the group marked Gastro-Auswertungen applies to gastronomy use.
/// </summary>
public enum AuswertungArt
{
    Artikel, Warengruppen, Kassierer, Stunden, Wochentage, Tage, Zahlarten, Kunden, Barbewegungen,
    // Gastro-Auswertungen
    Tische, Kellner, Gaeste, Wochen, Monate,
    // Steuersätze, Rabatte, Stornos, Renner und Penner
    Steuersaetze, Rabatte, Stornos, Renner
}
