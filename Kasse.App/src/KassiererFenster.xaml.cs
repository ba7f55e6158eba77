/*
 * Maintains cashier records and their rights. The constructor builds one checkbox per entry of the
 * rights table and then fills the list with active cashiers. Choosing a cashier copies the record
 * into the form and into _aktuell. Speichern builds a record from the form fields on top of the
 * stored one and saves it with an optional PIN, then reloads the list. Neu and Kopie only fill the
 * form with the next free number, and nothing is stored until Speichern; the key buttons need a
 * record that is already stored.
 */
using System.Windows;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Datenpflege der Kassierer und ihrer Rechte. Nicht jeder Mitarbeiter
/// darf stornieren, die Schublade öffnen oder Tagesabschlüsse
/// erstellen. Darf man sich selbst das Recht „Stammdaten pflegen“ entziehen,
/// gibt es keinen Weg zurück – das verhindert die Kasse.
/// </summary>
public partial class KassiererFenster : Window
{
    /// <summary>
    /// Reads KassenKontext.Aktuell on every access, so the handlers always use whatever context is
    /// current at that moment.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// The record last shown by Anzeigen. After Neu or Kopie this is an unsaved record, which is
    /// why the key handlers first check that it exists in storage.
    /// </summary>
    private Bediener? _aktuell;

    /// <summary>
    /// The order here sets the checkbox order. VorlageChef ORs every Wert in this table, so a right
    /// that is not listed is neither shown nor granted by that template.
    /// </summary>
    private static readonly (Recht Wert, string Text)[] Rechte =
    [
        (Recht.Verkaufen, "Verkaufen"),
        (Recht.Sofortstorno, "Zeilenstorno"),
        (Recht.Bonabbruch, "Bonabbruch"),
        (Recht.Nachstorno, "Beleg nachträglich stornieren"),
        (Recht.Rabatt, "Rabatt geben"),
        (Recht.PreisAendern, "Preis ändern"),
        (Recht.Retoure, "Rückgabe"),
        (Recht.SchubladeOhneVerkauf, "Schublade ohne Verkauf öffnen"),
        (Recht.EinlageEntnahme, "Einlage / Entnahme"),
        (Recht.XBericht, "X-Bericht"),
        (Recht.ZAbschluss, "Tagesabschluss (Z)"),
        (Recht.Gutscheine, "Gutscheine"),
        (Recht.Kundendaten, "Kundendaten"),
        (Recht.Training, "Trainingsmodus"),
        (Recht.Stammdaten, "Stammdaten pflegen"),
        (Recht.Tastenfeld, "Tastenfeld einrichten"),
        (Recht.Einstellungen, "Einstellungen"),
        (Recht.Berichte, "Auswertungen"),
        (Recht.Betriebspruefung, "Daten für Betriebsprüfung"),
    ];

    public KassiererFenster()
    {
        InitializeComponent();
        // Each checkbox carries its flag in Tag, and RechteSetzen and RechteLesen cast it back.
        // RechteFeld must therefore hold only these checkboxes, because RechteSetzen casts every
        // child.
        foreach (var (wert, text) in Rechte)
        {
            RechteFeld.Children.Add(new System.Windows.Controls.CheckBox
            {
                Content = text, Tag = wert, Margin = new Thickness(0, 4, 24, 4),
            });
        }
        Laden();
    }

    /// <summary>
    /// Selects the active cashier with number auswahlNr, otherwise the first one; with no active
    /// cashiers the selection is null. Inactive cashiers are filtered out, so after Deaktivieren
    /// the first remaining one is selected.
    /// </summary>
    private void Laden(int? auswahlNr = null)
    {
        var alle = K.Stamm.Bediener().Where(b => b.Aktiv).ToList();
        Liste.ItemsSource = alle;
        Liste.SelectedItem = alle.FirstOrDefault(b => b.Nr == auswahlNr)
                             ?? alle.FirstOrDefault();
    }

    private void Auswahl(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (Liste.SelectedItem is Bediener b)
        {
            Anzeigen(b);
        }
    }

    private void Anzeigen(Bediener b)
    {
        _aktuell = b;
        NrFeld.Text = b.Nr.ToString();
        AnredeHerr.IsChecked = b.Anrede == Anrede.Herr;
        AnredeFrau.IsChecked = b.Anrede == Anrede.Frau;
        AnredePerson.IsChecked = b.Anrede == Anrede.Person;
        NameFeld.Text = b.Name;
        VornameFeld.Text = b.Vorname;
        StrasseFeld.Text = b.Strasse;
        PlzFeld.Text = b.Plz;
        OrtFeld.Text = b.Ort;
        TelefonFeld.Text = b.Telefon;
        EmailFeld.Text = b.Email;
        // Drawer 1 maps to index 0 and drawer 2 to index 1; other values are clamped into that
        // range, e.g. 3 gives 2, which becomes 1, and 0 gives -1, which becomes 0.
        SchubladeFeld.SelectedIndex = Math.Clamp(b.Kassenschublade - 1, 0, 1);
        // The PIN box always starts empty, and Speichern passes null instead of a PIN when it
        // stays empty.
        PinFeld.Clear();
        RechteSetzen(b.Rechte);
        AlleTischeFeld.IsChecked = b.AlleTische;
        SchluesselInfo.Text = string.IsNullOrEmpty(b.SchluesselHash) ? "kein Schlüssel hinterlegt"
                                                       : "Schlüssel hinterlegt";
    }

    private void SchluesselEinlesen(object sender, RoutedEventArgs e)
    {
        // An unsaved record from Neu or Kopie has no stored entry yet, so a key cannot be assigned
        // to it.
        if (_aktuell == null || K.Stamm.Bediener(_aktuell.Nr) == null)
        {
            Hilfen.Fehler(this, new InvalidOperationException(
                "Bitte den Kassierer zuerst speichern."));
            return;
        }
        var code = Hilfen.Abfragen(this, "Kellnerschlüssel",
            "Bitte jetzt den Schlüssel auf das Kellnerschloss legen "
            + "(oder den Code eintippen) und mit OK bestätigen.");
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }
        // Versuchen reports success as a bool; only then is the list reloaded with the same
        // cashier number so the key status is read again.
        if (Hilfen.Versuchen(this, () => K.Stamm.KellnerschluesselSetzen(_aktuell.Nr, code, K.Angemeldet)))
        {
            Laden(_aktuell.Nr);
        }
    }

    private void SchluesselEntfernen(object sender, RoutedEventArgs e)
    {
        if (_aktuell == null || K.Stamm.Bediener(_aktuell.Nr) == null)
        {
            return;
        }
        // Passing null as the code removes the stored key.
        if (Hilfen.Versuchen(this, () => K.Stamm.KellnerschluesselSetzen(
                _aktuell.Nr, null, K.Angemeldet)))
        {
            Laden(_aktuell.Nr);
        }
    }

    private void RechteSetzen(Recht r)
    {
        foreach (System.Windows.Controls.CheckBox cb in RechteFeld.Children)
        {
            // A box is checked only when all bits of its flag are present in r.
            cb.IsChecked = (r & (Recht)cb.Tag) == (Recht)cb.Tag;
        }
    }

    private Recht RechteLesen()
    {
        // ORs the flags of all checked boxes; with none checked the result is the zero value of
        // Recht.
        return RechteFeld.Children.OfType<System.Windows.Controls.CheckBox>()
            .Where(c => c.IsChecked == true)
            .Aggregate(default(Recht), (a, c) => a | (Recht)c.Tag);
    }

    private void Speichern(object sender, RoutedEventArgs e)
    {
        Hilfen.Versuchen(this, () =>
        {
            var nr = Hilfen.ZahlLesen(NrFeld.Text, "Nummer");
            // Using with on the stored record keeps fields the form does not show, such as the PIN
            // and key hashes. If the typed number belongs to another stored cashier, that
            // cashier's record becomes the base and is overwritten with the form values. Setting
            // Aktiv to true means saving also reactivates a cashier.
            var vorhanden = K.Stamm.Bediener(nr) ?? new Bediener();
            var b = vorhanden with
            {
                Nr = nr,
                Anrede = AnredeHerr.IsChecked == true ? Anrede.Herr
                       : AnredeFrau.IsChecked == true ? Anrede.Frau
                       : Anrede.Person,
                Name = NameFeld.Text.Trim(),
                Vorname = VornameFeld.Text.Trim(),
                Strasse = StrasseFeld.Text.Trim(),
                Plz = PlzFeld.Text.Trim(),
                Ort = OrtFeld.Text.Trim(),
                Telefon = TelefonFeld.Text.Trim(),
                Email = EmailFeld.Text.Trim(),
                Kassenschublade = SchubladeFeld.SelectedIndex + 1,
                Rechte = RechteLesen(),
                Aktiv = true,
                AlleTische = AlleTischeFeld.IsChecked == true,
            };
            // Applies only when someone is logged in and the record being saved has that person's
            // number.
            if (b.Nr == K.Angemeldet?.Nr
                && !b.Darf(Recht.Stammdaten))
            {
                throw new InvalidOperationException(
                    "Sie können sich das Recht „Stammdaten pflegen“ nicht selbst entziehen.");
            }
            K.Stamm.BedienerSpeichern(b,
                string.IsNullOrEmpty(PinFeld.Password) ? null : PinFeld.Password,
                K.Angemeldet);
            Laden(nr);
        });
    }

    private void Neu(object sender, RoutedEventArgs e)
    {
        // The next number is the highest stored number plus one, counting inactive cashiers too:
        // 1, 2, 7 gives 8, and an empty store gives 0 + 1 = 1.
        var nr = K.Stamm.Bediener().Select(b => b.Nr).DefaultIfEmpty().Max() + 1;
        // Clearing the selection lets the form show the unsaved record; Auswahl ignores a null
        // selection.
        Liste.SelectedItem = null;
        Anzeigen(new Bediener { Nr = nr });
        NameFeld.Focus();
    }

    private void Kopie(object sender, RoutedEventArgs e)
    {
        if (_aktuell == null)
        {
            return;
        }
        var nr = K.Stamm.Bediener().Select(b => b.Nr).DefaultIfEmpty().Max() + 1;
        Liste.SelectedItem = null;
        // Rights, address, drawer and key hash are carried over; only the number, the names and
        // the PIN hash are reset.
        Anzeigen(_aktuell with { Nr = nr, Name = "", Vorname = "", PinHash = null });
    }

    private void Deaktivieren(object sender, RoutedEventArgs e)
    {
        if (_aktuell == null)
        {
            return;
        }
        // Stops the logged-in cashier from locking themselves out.
        if (_aktuell.Nr == K.Angemeldet?.Nr)
        {
            MessageBox.Show(this, "Sie können sich nicht selbst deaktivieren.",
                "Hinweis");
            return;
        }
        // Because of short-circuit evaluation, the save runs only after the user answers Yes, and
        // the list reloads only if the save succeeds.
        if (MessageBox.Show(this, $"Kassierer {_aktuell.Anzeige} deaktivieren? Er bleibt im Journal erhalten.",
                "Deaktivieren", MessageBoxButton.YesNo) == MessageBoxResult.Yes
            && Hilfen.Versuchen(this, () => K.Stamm.BedienerSpeichern(
                _aktuell with { Aktiv = false }, null, K.Angemeldet)))
        {
            Laden();
        }
    }

    /// <summary>
    /// The templates only set the checkboxes; nothing is stored until Speichern.
    /// </summary>
    private void VorlageKassierer(object sender, RoutedEventArgs e)
        => RechteSetzen(Recht.Verkaufen | Recht.Sofortstorno | Recht.Bonabbruch
                        | Recht.XBericht | Recht.Training);

    private void VorlageSchichtleiter(object sender, RoutedEventArgs e)
        => RechteSetzen(Recht.Verkaufen | Recht.Sofortstorno | Recht.Bonabbruch
                        | Recht.Nachstorno | Recht.Rabatt | Recht.PreisAendern
                        | Recht.Retoure | Recht.EinlageEntnahme | Recht.XBericht
                        | Recht.ZAbschluss | Recht.Gutscheine | Recht.Kundendaten
                        | Recht.Training);

    /// <summary>
    /// Combines every right from the table.
    /// </summary>
    private void VorlageChef(object sender, RoutedEventArgs e)
        => RechteSetzen(Rechte.Aggregate(default(Recht), (a, r) => a | r.Wert));

    private void Schliessen(object sender, RoutedEventArgs e) => Close();
}
