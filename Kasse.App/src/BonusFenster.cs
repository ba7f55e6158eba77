/*
 * Lists every customer's bonus points with their euro value. Laden rebuilds the full list from the
 * customer master data and the points lookup and keeps it in _alle. The table shows a filtered,
 * sorted view of that list. The print and CSV actions read _alle directly, so they do not depend
 * on the checkbox filter.
 */
using System.Windows;

namespace Kasse.App;

/// <summary>Bonuspunkte der Kunden: wer wie viele Punkte hat und deren Gegenwert; als CSV oder Bericht.</summary>
public sealed class BonusFenster : ListenFenster
{
    /// <summary>
    /// Holds every customer, including those with zero points; it is empty until Laden runs, so
    /// printing or saving before that yields an empty list.
    /// </summary>
    private List<Kasse.Core.Abschluss.Berichtstexte.BonusZeile> _alle = new();

    public BonusFenster() : base("Bonuspunkte der Kunden", "auch Kunden ohne Punkte zeigen")
    {
        Spalte("Kunde", "Nummer", 110); Spalte("Name", "Name", 380); Spalte("Punkte", "Punkte", 110); Spalte("Wert €", "Wert", 120);
        Knopf("Vorschau und Drucken", () => Hilfen.Versuchen(this, () =>
            BerichtDruck.Zeigen(this, "Bonuspunkte",
                Kasse.Core.Abschluss.Berichtstexte.Bonusliste(_alle, 0, CentJePunkt, DateTime.Now, BerichtDruck.Firma))));
        Knopf("Als CSV speichern", CsvSpeichern);
        SchliessenKnopf();
    }

    /// <summary>
    /// Read from the settings on every access and floored at 1, so a stored 0 or negative rate
    /// counts as 1 cent per point; 250 points then give 250 cents.
    /// </summary>
    private static int CentJePunkt => Math.Max(1, K.Stamm.KassenEinstellungen().BonusCentJePunkt);

    private void CsvSpeichern() => Hilfen.Versuchen(this, () =>
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"Bonuspunkte_{DateTime.Today:yyyy-MM-dd}.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dlg.ShowDialog(this) != true) return;
        var sb = new System.Text.StringBuilder("Kundennummer;Name;Strasse;PLZ Ort;E-Mail;Punkte;Wert\r\n");
        // Zero-point customers are always left out, whatever the checkbox says; ties keep their
        // source order because there is no name tiebreak here.
        foreach (var b in _alle.Where(b => b.Punkte > 0).OrderByDescending(b => b.Punkte))
        {
            // If no customer is found, the null-conditional accesses turn the address parts into
            // empty quoted fields; the postcode and town pair trims down to an empty string.
            var k = K.Stamm.Kunde(b.KundeNr);
            sb.Append($"{b.KundeNr};{CsvFeld(b.Name)};{CsvFeld(k?.Strasse)};{CsvFeld((k?.Plz + " " + k?.Ort).Trim())};{CsvFeld(k?.Email)};{b.Punkte};{Hilfen.Euro(b.Punkte * CentJePunkt)}\r\n");
        }
        // UTF8Encoding(true) writes a byte order mark at the start of the file.
        File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        MessageBox.Show(this, "Die CSV-Datei wurde gespeichert.", "Gespeichert", MessageBoxButton.OK, MessageBoxImage.Information);
    });

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b" and null becomes
    /// ""; semicolons inside a field therefore stay inside it.
    /// </summary>
    internal static string CsvFeld(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    protected override void Laden()
    {
        // A customer with a company shows as company plus the person in parentheses, for example
        // Bäckerei (Meier); otherwise only the name is shown.
        _alle = K.Stamm.Kunden()
            .Select(k => new Kasse.Core.Abschluss.Berichtstexte.BonusZeile(k.Nummer,
                string.IsNullOrWhiteSpace(k.Firma) ? k.Name : k.Firma + " (" + k.Name + ")", K.Stamm.Bonuspunkte(k.Nummer)))
            .ToList();
        // The rate is read once, so all rows of one load use the same value even if the setting
        // changes meanwhile.
        int c = CentJePunkt;
        Tabelle.ItemsSource = _alle
            .Where(b => AlleZeigen.IsChecked == true || b.Punkte > 0)
            .OrderByDescending(b => b.Punkte).ThenBy(b => b.Name)
            .Select(b => new Zeile(b, c))
            .ToList();
        // Both figures come from _alle, not from the rows shown, so the title does not change when
        // the checkbox changes.
        Title = $"Bonuspunkte der Kunden – {_alle.Count(b => b.Punkte > 0)} Kunden mit Punkten, zusammen {_alle.Sum(b => b.Punkte)} Punkte";
    }

    public sealed record Zeile(Kasse.Core.Abschluss.Berichtstexte.BonusZeile B, int CentJePunkt)
    {
        public string Nummer => B.KundeNr;
        public string Name => B.Name;
        public string Punkte => B.Punkte.ToString();
        public string Wert => Hilfen.Euro(B.Punkte * CentJePunkt);
    }
}
