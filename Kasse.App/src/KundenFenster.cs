using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>Kundenliste mit Suche. Doppelklick ändert (in der Auswahl: übernimmt), „Neu" legt an.</summary>
public sealed class KundenFenster : ListenFenster
{
    /// <summary>
    /// The property names are the binding paths given to Spalte in the constructor, so renaming one
    /// blanks that column.
    /// </summary>
    public sealed record Zeile(Kunde Eintrag)
    {
        public string Nummer => Eintrag.Nummer;
        public string Name => Eintrag.Name;
        public string Firma => Eintrag.Firma ?? "";
        /// <summary>
        /// Trim removes the space when PLZ or town is missing, e.g. PLZ null and "Köln" gives
        /// "Köln", and both missing give "".
        /// </summary>
        public string Ort => (Eintrag.Plz + " " + Eintrag.Ort).Trim();
        public string Telefon => Eintrag.Telefon ?? "";
        /// <summary>
        /// A discount of 0 shows as an empty cell; "0.##" drops trailing zeros, so 10 shows as "10
        /// %".
        /// </summary>
        public string Rabatt => Eintrag.RabattProzent == 0 ? "" : $"{Eintrag.RabattProzent:0.##} %";
    }

    private readonly bool _auswahl;
    private readonly TextBox _suche = new() { FontSize = 18, Margin = new Thickness(0, 0, 0, 6) };

    /// <summary>Der übernommene Kunde (nur in der Auswahl).</summary>
    public Kunde? Gewaehlt { get; private set; }

    public KundenFenster(bool auswahl) : base(auswahl ? "Kunde wählen" : "Kunden", "auch gesperrte Kunden zeigen")
    {
        _auswahl = auswahl;
        // Das Suchfeld steht über dem Umschalter; jede Eingabe filtert sofort.
        DockPanel.SetDock(_suche, Dock.Top);
        ((DockPanel)Content).Children.Insert(0, _suche);
        // Every keystroke reloads the list from the master data.
        _suche.TextChanged += (_, _) => Laden();
        Spalte("Nr.", "Nummer", 90);
        Spalte("Name", "Name", 220);
        Spalte("Firma", "Firma", 220);
        Spalte("Ort", "Ort", 180);
        Spalte("Telefon", "Telefon", 140);
        Spalte("Rabatt", "Rabatt", 80);
        if (auswahl) Knopf("Übernehmen", Uebernehmen);
        // The next customer number is drawn when the form opens, before anything is saved.
        Knopf("Neu", () => Bearbeiten(new Kunde { Nummer = K.Stamm.NaechsteKundennummer() }));
        Knopf("Ändern", () => { if (Tabelle.SelectedItem is Zeile z) Bearbeiten(z.Eintrag); });
        SchliessenKnopf();
        Tabelle.MouseDoubleClick += (_, _) =>
        {
            // In selection mode a double-click takes the customer over instead of opening it for
            // editing.
            if (_auswahl) Uebernehmen();
            else if (Tabelle.SelectedItem is Zeile z) Bearbeiten(z.Eintrag);
        };
        // Focus goes to the search box once the window is loaded, so typing starts a search at
        // once.
        Loaded += (_, _) => _suche.Focus();
    }

    /// <summary>
    /// Only the button and double-click of selection mode call this; setting DialogResult closes
    /// the dialog.
    /// </summary>
    private void Uebernehmen()
    {
        if (Tabelle.SelectedItem is not Zeile z) return;
        Gewaehlt = z.Eintrag;
        DialogResult = true;
    }

    private void Bearbeiten(Kunde k)
    {
        // The result w holds the values in this field order, so the indices w[0] to w[17] below
        // depend on it.
        var w = Hilfen.Formular(this, "Kunde", new[]
        {
            ("Nummer", k.Nummer),
            ("Name", k.Name),
            ("Firma", k.Firma ?? ""),
            ("Straße", k.Strasse ?? ""),
            ("PLZ", k.Plz ?? ""),
            ("Ort", k.Ort ?? ""),
            ("Telefon", k.Telefon ?? ""),
            ("E-Mail", k.Email ?? ""),
            ("USt-IdNr.", k.UstId ?? ""),
            ("Kundenrabatt %", k.RabattProzent.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"))),
            ("Zahlungsziel (Tage)", k.ZahlungszielTage.ToString()),
            ("Rechnung erlaubt (ja/nein)", k.RechnungErlaubt ? "ja" : "nein"),
            ("Kundenkarte", k.Kartennummer ?? ""),
            ("IBAN (Lastschrift)", k.Iban ?? ""),
            ("Mandatsreferenz", k.Mandatsreferenz ?? ""),
            ("Mandat vom (TT.MM.JJJJ)", k.MandatDatum?.ToString("dd.MM.yyyy") ?? ""),
            ("Bemerkung", k.Bemerkung ?? ""),
            ("Aktiv (ja/nein)", k.Aktiv ? "ja" : "nein"),
        });
        if (w is null) return;
        static string? GetrimmtOderNull(string s) => LieferantenFenster.LeerAlsNull(s.Trim());
        // Anything not starting with "n" counts as yes, so "ja", "x" and an empty field all give
        // true.
        static bool Ja(string s) => !s.StartsWith("n", StringComparison.OrdinalIgnoreCase);
        // An empty discount field counts as 0; the IBAN loses its spaces and is uppercased; a
        // parse error stops the save before KundeSpeichern runs.
        Hilfen.Versuchen(this, () =>
        {
            // Felder, die das Formular nicht zeigt (Anrede, Käuferreferenz), bleiben erhalten.
            K.Stamm.KundeSpeichern(k with
            {
                Nummer = w[0], Name = w[1].Trim(), Firma = GetrimmtOderNull(w[2]), Strasse = GetrimmtOderNull(w[3]), Plz = GetrimmtOderNull(w[4]), Ort = GetrimmtOderNull(w[5]),
                Telefon = GetrimmtOderNull(w[6]), Email = GetrimmtOderNull(w[7]), UstId = GetrimmtOderNull(w[8]),
                RabattProzent = Hilfen.MengeLesen(w[9].Length == 0 ? "0" : w[9], "Kundenrabatt"),
                ZahlungszielTage = Hilfen.ZahlLesen(w[10], "Zahlungsziel"),
                RechnungErlaubt = Ja(w[11]), Kartennummer = GetrimmtOderNull(w[12]),
                Iban = GetrimmtOderNull(w[13].Replace(" ", "").ToUpperInvariant()), Mandatsreferenz = GetrimmtOderNull(w[14]),
                MandatDatum = w[15].Trim().Length == 0 ? null
                    : DateOnly.TryParseExact(w[15].Trim(), "dd.MM.yyyy", out var d) ? d
                    : throw new FormatException("Mandat vom: bitte als TT.MM.JJJJ."),
                Bemerkung = GetrimmtOderNull(w[16]), Aktiv = Ja(w[17]),
            }, K.Angemeldet!);
            // Reloading honours the current search text and checkbox, so a saved customer may drop
            // out of the list.
            Laden();
        });
    }

    protected override void Laden()
    {
        // Die Suche findet nur aktive Kunden; ohne Suchtext zeigt der Umschalter auch gesperrte.
        var kunden = _suche.Text.Trim().Length > 0 ? K.Stamm.KundenSuchen(_suche.Text)
            : K.Stamm.Kunden().Where(k => AlleZeigen.IsChecked == true || k.Aktiv).ToList();
        Tabelle.ItemsSource = kunden.Select(k => new Zeile(k)).ToList();
    }
}
