namespace Kasse.Core.Stammdaten;

/// <summary>
/// Berechtigungen als Bitfeld (restaurant.xlsm, Modul Benutzer.bas, Konstanten
/// dsBerVerkaufen/dsBerSofortstorno/...): was jemand im Kassenbetrieb tun darf.
/// Jeder Benutzer hat ein Bitfeld in der Datenbank; Rollen sind Vorlagen, um die
/// Bitfelder bequem zu verteilen — und nachträglich individuell verstellbar.
/// </summary>
[Flags]
public enum Recht
{
    /// <summary>
    /// Each right is one bit, so a user may hold any mix; test with HasFlag or a mask, not
    /// equality.
    /// </summary>
    Keine = 0,
    Verkaufen = 1 << 0,             // 1 — den Verkaufsbetrieb einschalten
    Sofortstorno = 1 << 1,          // 2 — Vorgangspositionen stornieren
    Nachstorno = 1 << 2,            // 4 — Positionen nach dem Druck (nach Bezahlung!) stornieren
    Bonabbruch = 1 << 3,            // 8 — Bons abbrechen
    Rabatt = 1 << 4,                // 16 — Rabatt vergeben
    PreisAendern = 1 << 5,          // 32 — Positionspreis ändern
    Retoure = 1 << 6,               // 64 — Retoure
    SchubladeOhneVerkauf = 1 << 7,  // 128 — Schublade öffnen ohne Verkauf
    EinlageEntnahme = 1 << 8,       // 256 — Einlagen/Entnahmen
    XBericht = 1 << 9,              // 512 — X-Berichte
    ZAbschluss = 1 << 10,           // 1024 — Kassenabschlüsse
    Gutscheine = 1 << 11,           // 2048 — Gutscheine verwalten
    Kundendaten = 1 << 12,          // 4096 — Kundendaten
    Stammdaten = 1 << 13,           // 8192 — Stammdaten
    Tastenfeld = 1 << 14,           // 16384 — Tastenfeld bearbeiten
    Einstellungen = 1 << 15,        // 32768 — Einstellungen
    Berichte = 1 << 16,             // 65536 — Berichte
    Training = 1 << 17,             // 131072 — Kasse in den Trainingsmodus schalten
    /// <summary>
    /// Bit 18 is the highest single right; a new right needs the next free bit and, if wanted,
    /// adding to a role.
    /// </summary>
    Betriebspruefung = 1 << 18,     // 262144 — DSFinV-K-Prüferexport

    // Gruppen (Rollen/Gruppenmitgliedschaft)
    Kassierer = Verkaufen | Sofortstorno | Bonabbruch | XBericht | Training,
    /// <summary>
    /// Roles nest: Schichtleiter contains all Kassierer bits, Chef all Schichtleiter bits, so Chef
    /// equals every right from 1 to 262144. For example, Kassierer is 1+2+8+512+131072 = 131595.
    /// </summary>
    Schichtleiter = Kassierer | Nachstorno | Rabatt | PreisAendern | Retoure | EinlageEntnahme
                | ZAbschluss | Gutscheine | Kundendaten,
    Chef = Schichtleiter | SchubladeOhneVerkauf | Stammdaten | Tastenfeld | Einstellungen
                | Berichte | Betriebspruefung,
}
