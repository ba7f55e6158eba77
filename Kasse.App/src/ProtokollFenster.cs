/*
 * Shows journal protocol entries in a window, filtered by kind and by a local date range, and can
 * print or save them as CSV. Any change to the kind box or to either date picker reruns Laden.
 * Laden reads the whole journal, filters it through Protokolle.Erstellen and caches the result in
 * _zeilen. Printing and CSV export both read that cached list, so they output exactly what the
 * grid last showed rather than a fresh journal read.
 */
namespace Kasse.App;

using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Abschluss;
using Kasse.Core.Journal;

/// <summary>Alle DSFinV-K-Ereignisprotokolle aus dem Journal, gefiltert nach Art und Datumsbereich.</summary>
public sealed class ProtokollFenster : Window
{
    private static KassenKontext K => KassenKontext.Aktuell;

    private readonly ComboBox _art = new() { Width = 300, Margin = new Thickness(0, 0, 12, 0) };
    private readonly DatePicker _von = new() { Margin = new Thickness(4, 0, 12, 0) };
    private readonly DatePicker _bis = new() { Margin = new Thickness(4, 0, 12, 0) };
    private readonly DataGrid _tabelle = new() { AutoGenerateColumns = false, IsReadOnly = true, FontSize = 14 };
    private readonly TextBlock _anzahl = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Holds the last filter result; it starts empty so printing or exporting before the first load
    /// produces no rows.
    /// </summary>
    private IReadOnlyList<ProtokollZeile> _zeilen = Array.Empty<ProtokollZeile>();

    /// <summary>Zeile für die Tabelle: Zeit in Anzeigezeitzone.</summary>
    public sealed record Zeile(ProtokollZeile Z)
    {
        public long Nr => Z.JournalNr;
        /// <summary>
        /// Converted on every read, so a change to the context's time zone shows up the next time
        /// the grid or the CSV reads this value.
        /// </summary>
        public string Zeit => TimeZoneInfo.ConvertTime(Z.ZeitUtc, KassenKontext.Aktuell.Zeitzone).ToString("dd.MM.yyyy HH:mm:ss");
        public string Bediener => Z.Bediener ?? "";
        public string Text => Z.Text;
    }

    public ProtokollFenster(ProtokollArt start = ProtokollArt.Alles)
    {
        Title = "Protokolle";
        Width = 1150; Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource("FensterStil");

        _art.ItemsSource = Enum.GetValues<ProtokollArt>().Select(Protokolle.Name).ToList();
        // The combo items follow the enum's value order, so the enum value is used directly as the
        // list index.
        _art.SelectedIndex = (int)start;
        _von.SelectedDate = DateTime.Today.AddDays(-30);
        _bis.SelectedDate = DateTime.Today;

        // Each column binds by property name to the Zeile wrapper, not to the raw journal row.
        void Sp(string kopf, string pfad, DataGridLength breite) => _tabelle.Columns.Add(
            new DataGridTextColumn { Header = kopf, Binding = new System.Windows.Data.Binding(pfad), Width = breite });
        Sp("Nr.", "Nr", new DataGridLength(70));
        Sp("Zeit", "Zeit", new DataGridLength(160));
        Sp("Bediener", "Bediener", new DataGridLength(90));
        Sp("Vorgang", "Text", new DataGridLength(1, DataGridLengthUnitType.Star));

        var filter = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        filter.Children.Add(_art);
        filter.Children.Add(new TextBlock { Text = "von", VerticalAlignment = VerticalAlignment.Center });
        filter.Children.Add(_von);
        filter.Children.Add(new TextBlock { Text = "bis", VerticalAlignment = VerticalAlignment.Center });
        filter.Children.Add(_bis);
        filter.Children.Add(_anzahl);

        var aktionen = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var druck = new Button { Content = "Vorschau und Drucken", Style = (Style)Application.Current.FindResource("HauptTaste") };
        var csv = new Button { Content = "Als CSV speichern" };
        var schliessen = new Button { Content = "Schließen", IsCancel = true };
        aktionen.Children.Add(druck);
        aktionen.Children.Add(csv);
        aktionen.Children.Add(schliessen);

        var rahmen = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(filter, Dock.Top);
        DockPanel.SetDock(aktionen, Dock.Bottom);
        rahmen.Children.Add(filter);
        rahmen.Children.Add(aktionen);
        // The grid is added last without a dock, so it fills the space left between the filter bar
        // and the button row.
        rahmen.Children.Add(_tabelle);
        Content = rahmen;

        _art.SelectionChanged += (_, _) => Laden();
        _von.SelectedDateChanged += (_, _) => Laden();
        _bis.SelectedDateChanged += (_, _) => Laden();
        csv.Click += (_, _) => CsvSpeichern();
        druck.Click += (_, _) => Hilfen.Versuchen(this, () =>
        {
            // With nothing selected the index is -1; Math.Max maps it to the first kind, as Laden
            // does.
            var art = (ProtokollArt)Math.Max(0, _art.SelectedIndex);
            DateOnly von = DateOnly.FromDateTime(_von.SelectedDate ?? DateTime.Today);
            DateOnly bis = DateOnly.FromDateTime(_bis.SelectedDate ?? DateTime.Today);
            // The report uses the cached _zeilen, so it matches the grid even if the journal has
            // grown since the last load.
            string bericht = Berichtstexte.Protokoll(art, von, bis, _zeilen, K.Zeitzone, DateTime.Now, BerichtDruck.Firma);
            BerichtDruck.Zeigen(this, "Protokoll " + Protokolle.Name(art), bericht);
        });
        schliessen.Click += (_, _) => Close();
        Loaded += (_, _) => Laden();
    }

    /// <summary>Lokaler Tagesbeginn in UTC.</summary>
    private DateTimeOffset? Utc(DateTime? tag) => tag is null ? null : BerichtDruck.TagesbeginnUtc(tag.Value);

    private void Laden()
    {
        // The load is skipped only while the window is not yet loaded and no kind is selected; the
        // Loaded handler performs the first full load.
        if (!IsLoaded && _art.SelectedIndex < 0) return;
        var art = (ProtokollArt)Math.Max(0, _art.SelectedIndex);
        // Das Datum ist der Tag in Anzeigezeitzone; das Ende gilt einschließlich des Endtags.
        _zeilen = Protokolle.Erstellen(K.JournalSpeicher.AlleLesen(), art, Utc(_von.SelectedDate), Utc(_bis.SelectedDate is null ? null : _bis.SelectedDate.Value.AddDays(1)));
        _tabelle.ItemsSource = _zeilen.Select(z => new Zeile(z)).ToList();
        _anzahl.Text = $"{_zeilen.Count} Einträge";
    }

    private void CsvSpeichern() => Hilfen.Versuchen(this, () =>
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Protokoll_{(ProtokollArt)_art.SelectedIndex}_{DateTime.Today:yyyy-MM-dd}.csv",
            Filter = "CSV (*.csv)|*.csv"
        };
        if (dlg.ShowDialog(this) != true) return;
        var text = new System.Text.StringBuilder("Nr;Zeit;Bediener;Ereignis;Vorgang\r\n");
        foreach (var zeile in _zeilen.Select(z => new Zeile(z)))
            text.Append($"{zeile.Nr};{zeile.Zeit};{zeile.Bediener};{zeile.Z.Ereignis};\"{zeile.Text.Replace("\"", "\"\"")}\"\r\n");
        // UTF8Encoding(true) writes a byte order mark, so spreadsheet programs detect the file as
        // UTF-8.
        File.WriteAllText(dlg.FileName, text.ToString(), new System.Text.UTF8Encoding(true));
    });
}
