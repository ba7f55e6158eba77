using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;

namespace Kasse.App;

/// <summary>Der Windows-Farbdialog mit offenem Mischfeld für die Farben der Schaltflächen.
/// Die eigenen Farben werden dabei dauerhaft gemerkt (eigene-farben.json).</summary>
internal static class FarbDialog
{
    private const int CcRgbInit = 0x00000001;      // rgbResult ist der Ausgangswert
    private const int CcFullOpen = 0x00000002;     // Mischfeld offen
    private const int CcAnyColor = 0x00000100;     // auch die Farben außerhalb der 48 Grundfarben

    /// <summary>
    /// Field order and sizes must match the native CHOOSECOLOR layout, because lStructSize tells
    /// the dialog which layout it gets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct ChooseColorDaten
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public int rgbResult;
        public IntPtr lpCustColors;                // Zeiger auf 16 COLORREF (BGR, vorn niederwertig)
        public int Flags;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
    }

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW", CharSet = CharSet.Unicode)]
    private static extern bool ChooseColor(ref ChooseColorDaten cc);

    /// <summary>Die eigenen Farben, die zwischen den Sitzungen bleiben.</summary>
    private static string Ablage => System.IO.Path.Combine(KassenKontext.Datenordner, "eigene-farben.json");

    /// <summary>Öffnet den Dialog mit <paramref name="start"/> als Ausgangsfarbe.</summary>
    public static string? Zeigen(Window? besitzer, string start)
    {
        var eigene = EigeneLaden();                // 16 Plätze, nicht benutzte stehen auf Weiß
        // Unmanaged buffer for the 16 custom colours, since the dialog writes into them through
        // lpCustColors; it is freed in finally on every path.
        var ptr = Marshal.AllocHGlobal(16 * sizeof(int));
        try
        {
            Marshal.Copy(eigene, 0, ptr, 16);
            var cc = new ChooseColorDaten
            {
                lStructSize = Marshal.SizeOf<ChooseColorDaten>(),
                hwndOwner = besitzer is null ? IntPtr.Zero : new WindowInteropHelper(besitzer).Handle,
                rgbResult = AlsColorref(start),
                lpCustColors = ptr,
                Flags = CcRgbInit | CcFullOpen | CcAnyColor,
            };
            var ok = ChooseColor(ref cc);
            // Copied back before the result is checked, so custom colours mixed in the dialog are
            // kept even when the user cancels.
            Marshal.Copy(ptr, eigene, 0, 16);      // die neu gemischten Farben sind jetzt im Zeiger
            EigeneSpeichern(eigene);
            if (!ok)
                return null;                       // Abbrechen
            // COLORREF keeps red in the low byte and blue in the third, so 0x00CC8844 becomes
            // "#4488CC".
            var r = cc.rgbResult & 0xFF;
            var g = (cc.rgbResult >> 8) & 0xFF;
            var b = (cc.rgbResult >> 16) & 0xFF;
            return $"#{r:X2}{g:X2}{b:X2}";
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>Aus "#RRGGBB" die Bytefolge des Windows-Typs COLORREF: rot-grün-blau,
    /// vorn niederwertig – der Wert, den der Dialog erwartet.</summary>
    private static int AlsColorref(string farbe)
    {
        // Anything that is not exactly "#" plus six characters starts the dialog on white instead
        // of failing.
        if (string.IsNullOrEmpty(farbe) || farbe.Length != 7 || farbe[0] != '#')
            return 0xFFFFFF;
        try
        {
            var r = Convert.ToInt32(farbe.Substring(1, 2), 16);
            var g = Convert.ToInt32(farbe.Substring(3, 2), 16);
            var b = Convert.ToInt32(farbe.Substring(5, 2), 16);
            // Example: "#4488CC" gives 0x44 | 0x88 << 8 | 0xCC << 16 = 0x00CC8844.
            return r | (g << 8) | (b << 16);
        }
        catch (FormatException)
        {
            return 0xFFFFFF;
        }
    }

    private static int[] EigeneLaden()
    {
        try
        {
            if (File.Exists(Ablage))
            {
                var gelesen = JsonSerializer.Deserialize<int[]>(File.ReadAllText(Ablage));
                // A file with any other count than 16 entries is ignored, as the native buffer
                // holds exactly 16 values.
                if (gelesen is { Length: 16 })
                    return gelesen;
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Ein fehlender Merker ist nicht schlimm – dann fangen die Plätze eben alle weiß an.
        }
        // Fallback: 16 white slots (0xFFFFFF).
        return Enumerable.Repeat(0xFFFFFF, 16).ToArray();
    }

    private static void EigeneSpeichern(int[] farben)
    {
        try
        {
            // Overwrites the whole file with all 16 slots after every dialog call.
            File.WriteAllText(Ablage, JsonSerializer.Serialize(farben));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Kein Drama: die nächste Sitzung startet dann mit leeren Plätzen.
        }
    }
}
