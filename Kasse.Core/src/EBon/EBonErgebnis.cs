/*
 * Three outcomes of an e-receipt transfer: transferred, queued or rejected.
 */
namespace Kasse.Core.EBon;

public enum EBonErgebnis { Uebertragen, Warteschlange, Abgelehnt }
