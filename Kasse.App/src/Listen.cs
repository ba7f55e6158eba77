/*
 * Builds three WPF list windows on a shared abstract base. The base lays out a read-only grid, a
 * checkbox at the top and a right-aligned button row at the bottom, and calls the subclass's Laden
 * when the window loads and on every checkbox click. Each subclass adds its columns and buttons in
 * its constructor. Its Laden then fills the grid with nested Zeile records that wrap objects from
 * K.Stamm and expose formatted strings, with UTC times converted into K.Zeitzone. Every button
 * action first checks that a Zeile is selected and otherwise does nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>Listenfenster-Grundgerüst: breite Tabelle, Umschalter „auch erledigte zeigen", Knöpfe unten.</summary>
public abstract class ListenFenster : Window
{
    /// <summary>
    /// Columns are not generated automatically, so only those added through Spalte appear. Single
    /// selection means every button works on exactly one SelectedItem.
    /// </summary>
    protected readonly DataGrid Tabelle = new() { AutoGenerateColumns = false, IsReadOnly = true, FontSize = 15,
        SelectionMode = DataGridSelectionMode.Single };
    protected readonly CheckBox AlleZeigen;
    private readonly StackPanel _knoepfe = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        Margin = new(0, 8, 0, 0) };

    protected ListenFenster(string titel, string alleText)
    {
        Title = titel; Width = 1000; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if no resource named FensterStil can be found.
        Style = (System.Windows.Style)Application.Current.FindResource("FensterStil");
        AlleZeigen = new() { Content = alleText, Margin = new(0, 0, 0, 6) };
        var rahmen = new DockPanel { Margin = new(12) };
        DockPanel.SetDock(AlleZeigen, Dock.Top);
        DockPanel.SetDock(_knoepfe, Dock.Bottom);
        // The checkbox and button row must be added before the grid, because a DockPanel by
        // default stretches its last child over the remaining space.
        rahmen.Children.Add(AlleZeigen); rahmen.Children.Add(_knoepfe); rahmen.Children.Add(Tabelle);
        Content = rahmen;
        // Laden runs from Loaded rather than from this constructor, so the subclass constructor
        // has already added its columns and buttons by the time the list is first filled.
        AlleZeigen.Click += (_, _) => Laden();
        Loaded += (_, _) => Laden();
    }

    protected abstract void Laden();

    /// <summary>
    /// KassenKontext.Aktuell is read anew on every access to K.
    /// </summary>
    protected static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Fügt eine Textspalte hinzu; <paramref name="pfad"/> kann eine verschachtelte Eigenschaft sein (z. B. "G.Nummer").</summary>
    protected void Spalte(string kopf, string pfad, double breite = 140)
        => Tabelle.Columns.Add(new DataGridTextColumn { Header = kopf, Binding = new System.Windows.Data.Binding(pfad), Width = breite });

    /// <summary>
    /// Buttons appear in the order Knopf is called. Each subclass calls SchliessenKnopf last, so
    /// Close ends up rightmost.
    /// </summary>
    protected void Knopf(string text, Action aktion)
    {
        var k = new Button { Content = text };
        k.Click += (_, _) => aktion();
        _knoepfe.Children.Add(k);
    }

    protected void SchliessenKnopf()
    {
        // IsCancel lets the Escape key trigger this button.
        var k = new Button { Content = "Schließen", IsCancel = true };
        k.Click += (_, _) => Close();
        _knoepfe.Children.Add(k);
    }
}

/// <summary>Gutscheine: Liste mit „[X] auch vollständig eingelöste zeigen" und Verlauffenster.</summary>
public sealed class GutscheinFenster : ListenFenster
{
    public GutscheinFenster() : base("Gutscheine", "auch vollständig eingelöste Gutscheine zeigen")
    {
        Spalte("Nummer", "Nummer", 180);
        Spalte("Ausgegeben", "Ausgegeben", 160);
        Spalte("Bon", "Bon", 80);
        Spalte("Wert €", "Wert", 110);
        Spalte("Rest €", "Rest", 110);
        Spalte("Status", "Status", 120);
        Knopf("Verlauf", () =>
        {
            if (Tabelle.SelectedItem is not Zeile z) return;
            // Each movement line shows the local time, the receipt number and the amount
            // right-aligned to a width of 10 characters.
            var zeilen = z.G.Bewegungen.Select(b => $"{TimeZoneInfo.ConvertTime(b.Utc, K.Zeitzone):dd.MM.yyyy HH:mm}  Bon {b.BonNr}  {Hilfen.Euro(b.BetragCent),10} €");
            Hilfen.TextZeigen(this, $"Gutschein {z.Nummer}", $"Wert {z.Wert} €, Rest {z.Rest} €\n\n" +
                (z.G.Bewegungen.Count == 0 ? "Noch nicht eingelöst." : string.Join("\n", zeilen)));
        });
        Knopf("Sperren / entsperren", () => Hilfen.Versuchen(this, () =>
        {
            if (Tabelle.SelectedItem is not Zeile z) return;
            // The check runs inside the action handed to Hilfen.Versuchen, so the exception is
            // thrown there and not to the click handler.
            if (!K.Darf(Recht.Gutscheine)) throw new UnauthorizedAccessException("Für Gutscheine fehlt die Berechtigung.");
            // Passing the inverse of the current flag lets one button both lock and unlock.
            K.Stamm.GutscheinSperren(z.Nummer, !z.G.Gesperrt, K.Angemeldet);
            Laden();
        }));
        SchliessenKnopf();
    }

    /// <summary>
    /// With the checkbox unchecked, vouchers whose RestCent is zero or negative are filtered out
    /// here in memory.
    /// </summary>
    protected override void Laden()
        => Tabelle.ItemsSource = K.Stamm.Gutscheine()
            .Where(g => AlleZeigen.IsChecked == true || g.RestCent > 0)
            .Select(g => new Zeile(g)).ToList();

    public sealed record Zeile(Gutschein G)
    {
        public string Nummer => G.Nummer; public string Ausgegeben => TimeZoneInfo.ConvertTime(G.AusgegebenUtc, K.Zeitzone).ToString("dd.MM.yyyy HH:mm");
        public string Wert => Hilfen.Euro(G.WertCent); public string Rest => Hilfen.Euro(G.RestCent);
        public string Bon => G.BonNr?.ToString() ?? "";
        /// <summary>
        /// A lock takes precedence over redemption. For example, a locked value card shows
        /// "Wertkarte, gesperrt", and an unlocked goods voucher for article 123 with no remaining
        /// amount shows "Ware 123, eingelöst".
        /// </summary>
        public string Status => (G.Wertkarte ? "Wertkarte, " : G.ArtikelNr != null ? $"Ware {G.ArtikelNr}, " : "") +
            (G.Gesperrt ? "gesperrt" : G.RestCent <= 0 ? "eingelöst" : "gültig");
    }
}

/// <summary>Offene Posten (Rechnungen): offene Beträge mit Fälligkeit und Mahnstufe; Anzeige, A4-/E-Rechnung und Mahnung aus der Liste.</summary>
public sealed class OffenePostenFenster : ListenFenster
{
    public OffenePostenFenster() : base("Offene Posten (Rechnungen)", "auch bezahlte Rechnungen zeigen")
    {
        Spalte("Rechnung", "Nummer", 130);
        Spalte("Datum", "Datum", 100);
        Spalte("Kunde", "Kunde", 230);
        Spalte("Fällig", "Faellig", 170);
        Spalte("Betrag €", "Betrag", 100);
        Spalte("Offen €", "Offen", 100);
        Spalte("Bon", "Bon", 70);
        Spalte("Gemahnt", "Gemahnt", 200);

        Knopf("Ansehen", () => { if (Tabelle.SelectedItem is Zeile z) RechnungsAusgabe.Zeigen(this, z.Nummer); });
        Knopf("A4 drucken", () => { if (Tabelle.SelectedItem is Zeile z) RechnungsAusgabe.Drucken(this, z.Nummer); });
        Knopf("E-Rechnung speichern", () => { if (Tabelle.SelectedItem is Zeile z) RechnungsAusgabe.XRechnungSpeichern(this, z.Nummer); });
        // Among the output actions, only printing a reminder reloads the list afterwards.
        Knopf("Mahnung drucken", () => { if (Tabelle.SelectedItem is Zeile z) { RechnungsAusgabe.MahnungDrucken(this, z.Nummer); Laden(); } });
        SchliessenKnopf();

        // A double-click does the same as the Ansehen button.
        Tabelle.MouseDoubleClick += (_, _) => { if (Tabelle.SelectedItem is Zeile z) RechnungsAusgabe.Zeigen(this, z.Nummer); };
    }

    protected override void Laden()
    {
        // Unlike the voucher list, the paid/unpaid filter is passed to the store instead of being
        // applied here.
        var liste = K.Stamm.OffenePosten(AlleZeigen.IsChecked == true);
        // If no customer is found for the number, the raw customer number is shown instead.
        Tabelle.ItemsSource = liste.Select(o => new Zeile(o,
            K.Stamm.Kunde(o.KundeNr)?.Anzeige ?? o.KundeNr)).ToList();
        // Negative open amounts are clamped to zero before summing. For example, open amounts of
        // 50.00, -10.00 and 20.00 give a total of 70.00.
        Title = $"Offene Posten (Rechnungen) – offen gesamt {Hilfen.Euro(liste.Sum(o => Math.Max(0, o.OffenCent)))} €";
    }

    public sealed record Zeile(OffenerPosten Op, string Kunde)
    {
        public string Nummer => Op.RechnungsNr; public string Datum => TimeZoneInfo.ConvertTime(Op.DatumUtc, K.Zeitzone).ToString("dd.MM.yyyy");
        /// <summary>
        /// The overdue marker is added only for unsettled items whose due date is strictly before
        /// today's local date. An item due today is not marked.
        /// </summary>
        public string Faellig => Op.Faellig.ToString("dd.MM.yyyy") +
            (!Op.Erledigt && Op.Faellig < DateOnly.FromDateTime(DateTime.Today) ? "  überfällig" : "");
        public string Betrag => Hilfen.Euro(Op.BetragCent); public string Offen => Hilfen.Euro(Op.OffenCent);
        public string Bon => Op.BonNr.ToString();
        /// <summary>
        /// Level 0 leaves the cell empty. Otherwise the level text is followed by the day and month
        /// of the last reminder.
        /// </summary>
        public string Gemahnt => Op.Mahnstufe == 0 ? "" : $"{Rechnungsdokument.MahnstufeText(Op.Mahnstufe)} {Op.LetzteMahnung:dd.MM.}";
    }
}

/// <summary>Kundenbestellungen: offene, abgeholte, stornierte; Status ändern, Positionen ansehen.</summary>
public sealed class AuftragFenster : ListenFenster
{
    public AuftragFenster() : base("Kundenbestellungen", "auch abgeholte und stornierte zeigen")
    {
        Spalte("Nr.", "Nr", 70);
        Spalte("Datum", "Datum", 100);
        Spalte("Kunde", "Kunde", 260);
        Spalte("Termin", "Termin", 100);
        Spalte("Summe €", "Summe", 100);
        Spalte("Anzahlung €", "Anzahlung", 110);
        Spalte("Status", "Status", 160);

        Knopf("Ansehen", () =>
        {
            if (Tabelle.SelectedItem is not Zeile z) return;
            // Quantity is right-aligned to width 6 with up to three decimals, so 2 becomes five
            // spaces followed by "2". An extra text goes on its own indented line.
            var pos = string.Join("\n", z.A.Positionen.Select(p => $"{p.Menge,6:0.###} × {p.Text}  {Hilfen.Euro(p.EinzelpreisCent)} €" +
                                                                    (p.Zusatztext == null ? "" : "\n         " + p.Zusatztext)));
            Hilfen.TextZeigen(this, $"Kundenbestellung {z.Nr}", $"{z.Kunde}\nTermin: {z.Termin}\n{z.A.Notiz}\n\n{pos}" +
                $"\n\nSumme {z.Summe} €, angezahlt {Hilfen.Euro(z.A.AnzahlungCent)} €");
        });
        Knopf("Stornieren", () => Hilfen.Versuchen(this, () =>
        {
            // Only open orders can be cancelled. Picked-up or already cancelled rows are ignored
            // without a message.
            if (Tabelle.SelectedItem is not Zeile z || z.A.Status != AuftragStatus.Offen) return;
            // Any deposit blocks cancellation here.
            if (z.A.AnzahlungCent > 0) throw new InvalidOperationException("Es gibt eine Anzahlung. Bitte erst an der Kasse auszahlen (Abholung buchen und Artikel stornieren).");
            // The with-expression saves a copy of the order with only the status changed.
            K.Stamm.AuftragSpeichern(z.A with { Status = AuftragStatus.Storniert }, K.Angemeldet);
            Laden();
        }));
        SchliessenKnopf();
    }

    protected override void Laden()
        => Tabelle.ItemsSource = K.Stamm.Auftraege(AlleZeigen.IsChecked == true)
            .Select(a => new Zeile(a, a.KundeNr is string k ? K.Stamm.Kunde(k)?.Anzeige ?? k : a.Name ?? "")).ToList();

    public sealed record Zeile(Auftrag A, string Kunde)
    {
        public string Nr => A.Nr.ToString(); public string Datum => TimeZoneInfo.ConvertTime(A.AngelegtUtc, K.Zeitzone).ToString("dd.MM.yyyy");
        public string Termin => A.Termin?.ToString("dd.MM.yyyy") ?? "";
        public string Summe => Hilfen.Euro(A.SummeCent);
        /// <summary>
        /// A zero deposit shows an empty cell instead of 0.
        /// </summary>
        public string Anzahlung => A.AnzahlungCent == 0 ? "" : Hilfen.Euro(A.AnzahlungCent);
        /// <summary>
        /// Any status other than Offen or Abgeholt is shown as "storniert".
        /// </summary>
        public string Status => A.Status switch { AuftragStatus.Offen => "offen", AuftragStatus.Abgeholt => $"abgeholt (Bon {A.AbholBonNr})", _ => "storniert" };
    }
}
