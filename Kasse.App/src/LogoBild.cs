/*
 * Converts an image file into a one-bit raster for receipt printing and back into a viewable
 * preview. Laden loads the image, downscales it, flattens it to grayscale over white and passes it
 * to Rasterbild.AusGrau. Vorschau unpacks the raster's bits into a Gray8 bitmap.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Kasse.Core.Beleg;

namespace Kasse.App;

/// <summary>
/// Ein Logobild für den Bondruck — höchstens 384 Punkte breit und 240 hoch, als Schwarzweiß-Raster.
/// </summary>
internal static class LogoBild
{
    /// <summary>Bild laden, auf die Druckbreite verkleinern und zum Schwarzweiß-Raster machen.</summary>
    public static Rasterbild Laden(string pfad, bool streuen)
    {
        var bild = new BitmapImage();
        bild.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.UriSource = new Uri(pfad);
        bild.EndInit();
        // Takes the tighter of the two ratios, capped at 1 so images are never enlarged. For
        // example, 768×300 gives min(0.5, 0.8) = 0.5, which yields 384×150.
        var faktor = Math.Min(1, Math.Min((double)384 / bild.PixelWidth,
            (double)240 / bild.PixelHeight));
        BitmapSource skaliert = faktor < 1
            ? new TransformedBitmap(bild, new ScaleTransform(faktor, faktor))
            : bild;
        var bgra = new FormatConvertedBitmap(skaliert, PixelFormats.Bgra32, null, 0);
        var b = bgra.PixelWidth;
        var h = bgra.PixelHeight;
        var pixel = new byte[b * h * 4];
        bgra.CopyPixels(pixel, b * 4, 0);
        var graustufen = new byte[b * h];
        for (var i = 0; i < graustufen.Length; i++)
        {
            // Transparente Teile auf Weiß legen.
            var alpha = pixel[i * 4 + 3] / 255.0;
            // Bgra32 stores blue first, so 0.114 weights offset 0 and 0.299 weights red at offset
            // 2.
            var grauwert = 0.114 * pixel[i * 4] + 0.587 * pixel[i * 4 + 1] + 0.299 * pixel[i * 4 + 2];
            // Blends over white using alpha. A black pixel at half alpha gives 127.5, which rounds
            // to 128.
            graustufen[i] = (byte)Math.Clamp(Math.Round(grauwert * alpha + 255 * (1 - alpha)), 0, 255);
        }
        return Rasterbild.AusGrau(graustufen, b, h, streuen);
    }

    /// <summary>Das Schwarzweiß-Rasterbild als Vorschau.</summary>
    public static BitmapSource Vorschau(Rasterbild r)
    {
        var grau = new byte[r.Breite * r.Hoehe];
        var bytes = r.Bytes();
        for (var z = 0; z < r.Hoehe; z++)
            for (var x = 0; x < r.Breite; x++)
                grau[z * r.Breite + x] = ((bytes[z * r.BytesJeZeile + x / 8] & (0x80 >> x % 8)) != 0)
                    ? (byte)0 : (byte)255;
        // One byte per pixel, so the stride equals the width.
        var bild = BitmapSource.Create(r.Breite, r.Hoehe, 203, 203, PixelFormats.Gray8, null, grau, r.Breite);
        // Freezing makes the bitmap read-only and usable from other threads.
        bild.Freeze();
        return bild;
    }
}
