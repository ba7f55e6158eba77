/*
 * Turns receipt print lines into a WPF element for on-screen viewing, with one row per line in a
 * left-aligned stack inside a white, scrollable viewer. QR lines become a fixed-size image and
 * large lines become bold centred text. Barcode lines become a bracketed placeholder, blank-line
 * entries are skipped, and every other kind becomes plain monospaced text.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Beleg;

namespace Kasse.App;

/// <summary>
/// Bon-Druckzeilen als anzeigbarer Beleg. Barcodes und Umschaltbefehle gibt es nur beim Drucker.
/// </summary>
internal static class BonAnsicht
{
    /// <summary>QR-Code-Seitenlänge auf dem Bildschirm (≈ 4,5 cm wie auf dem Papier).</summary>
    public const double QrBreite = 170;

    /// <summary>Die Zeilen als schmaler Beleg in Monospace-Schrift, mit scharfem QR-Code.</summary>
    public static FrameworkElement Erstellen(IReadOnlyList<DruckZeile> zeilen, double schrift = 14)
    {
        StackPanel stapel = new()
        {
            Margin = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Left,
        };
        // All text rows share this one monospace font, so their columns line up as they do on the
        // printer.
        FontFamily mono = new("Consolas");
        foreach (DruckZeile zeile in zeilen)
        {
            switch (zeile.Art)
            {
                case DruckArt.QrCode:
                    // The QR image is 170 units square, which at 96 units per inch is about 4.5
                    // cm. Nearest-neighbour scaling keeps the module edges hard when the bitmap is
                    // enlarged.
                    stapel.Children.Add(new Image
                    {
                        Source = EBonKasse.Bild(zeile.Text), Width = QrBreite, Height = QrBreite, Margin = new Thickness(0, 6, 0, 6),
                        HorizontalAlignment = HorizontalAlignment.Center, ToolTip = "TSE-Prüfcode (QR-Code)",
                        SnapsToDevicePixels = true,
                    }.Mit(i => RenderOptions.SetBitmapScalingMode(i, BitmapScalingMode.NearestNeighbor)));
                    break;
                case DruckArt.Gross:
                    // Large lines are trimmed and centred at 1.4 times the base size, which gives
                    // 19.6 with the default of 14.
                    stapel.Children.Add(new TextBlock
                    {
                        Text = zeile.Text.Trim(), FontFamily = mono, FontSize = schrift * 1.4,
                        FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
                    });
                    break;
                case DruckArt.Barcode:
                    stapel.Children.Add(new TextBlock
                    {
                        Text = $"[Barcode {zeile.Text}]", FontFamily = mono, FontSize = schrift,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    });
                    break;
                case DruckArt.Leerzeile:
                    // Blank-line entries add no row at all.
                    break;
                default:
                    // Normal, centred and any other kinds land here without any centring. An empty
                    // text is replaced by a single space.
                    stapel.Children.Add(new TextBlock
                    {
                        Text = zeile.Text.Length == 0 ? " " : zeile.Text, FontFamily = mono, FontSize = schrift,
                    });
                    break;
            }
        }
        // Each scroll bar appears only when the receipt exceeds the space it is given.
        return new ScrollViewer { Content = stapel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White };
    }
}
