/*
 * Four intake states; explicit numbers keep each value fixed if members are reordered.
 */
namespace Kasse.Core.Bestellannahme;
public enum EingangsStatus { Gebucht = 0, Kassieren = 1, Pruefen = 2, Verworfen = 3 }
