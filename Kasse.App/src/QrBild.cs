using QRCoder;

namespace Kasse.App;

/// <summary>QR-Code als PNG-Bild (QRCoder).</summary>
internal static class QrBild
{
    /// <summary>
    /// pixelJeModul gives each QR module's edge in pixels; stufe sets the error correction.
    /// </summary>
    public static byte[] Png(string inhalt, int pixelJeModul, QRCodeGenerator.ECCLevel stufe)
    {
        using var generator = new QRCodeGenerator();
        using var daten = generator.CreateQrCode(inhalt, stufe);
        using var png = new PngByteQRCode(daten);
        return png.GetGraphic(pixelJeModul);
    }
}
