/*
 * Shows a colour swatch button and a "choose colour" button, both opening the same colour dialog.
 * Setting Farbe in code repaints the swatch only. The Gewaehlt event fires only after a colour is
 * picked in the dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Kasse.App;

/// <summary>Ein Farbfeld mit Knopf, über den sich eine Farbe wählen lässt.</summary>
public sealed class Farbwahl : StackPanel {
    private readonly Button _feld;
    /// <summary>
    /// Default colour until Farbe is set. An empty string shows the swatch as transparent.
    /// </summary>
    private string _farbe = "#E0E0E0";

    /// <summary>Feuert, wenn eine Farbe gewählt ist.</summary>
    public event Action<string>? Gewaehlt;

    public Farbwahl() {
        Orientation = Orientation.Horizontal;
        _feld = new() {
            Width = 60, Height = 42, MinWidth = 0, MinHeight = 0,
            Margin = new(0, 2, 8, 2), Padding = new(0),
            BorderBrush = Brushes.Black, BorderThickness = new(1),
            ToolTip = "Farbe wählen",
        };
        var wahl = new Button { Content = "Farbe wählen …", Margin = new(0, 2, 0, 2) };
        _feld.Click += (_, _) => Waehlen();
        wahl.Click += (_, _) => Waehlen();
        Children.Add(_feld);
        Children.Add(wahl);
        Anzeigen();
    }

    /// <summary>
    /// Setting the size keeps a 3:2 ratio; for example, 40 gives a swatch 60 wide and 40 high.
    /// </summary>
    public double Groesse { get => _feld.Height; set { _feld.Height = value; _feld.Width = value * 1.5; } }

    public string Farbe {
        get => _farbe;
        set { _farbe = value; Anzeigen(); }
    }

    private void Anzeigen() => _feld.Background = string.IsNullOrEmpty(_farbe) ? Brushes.Transparent : Hilfen.Pinsel(_farbe);

    private void Waehlen() {
        // A null result means the dialog was cancelled, so the colour stays the same and no event
        // fires.
        var frisch = FarbDialog.Zeigen(Window.GetWindow(this), _farbe);
        if (frisch is null) return;
        // The property is set before the event fires, so handlers already see the new Farbe.
        Farbe = frisch;
        Gewaehlt?.Invoke(frisch);
    }
}
