using System.ComponentModel;
using System.Printing;
using System.Runtime.InteropServices;

namespace Kasse.App;

/// <summary>Druckt Rohdaten über Winspool direkt an einen unter Windows eingerichteten Drucker — für die Bondrucker (ESC/POS).</summary>
internal static class RawDrucker
{
    /// <summary>Alle auf diesem PC bekannten Drucker (lokal eingerichtete und verbundene Netzwerkdrucker), nach Namen sortiert.</summary>
    public static IReadOnlyList<string> Installierte()
    {
        // An empty list means the printer selection simply shows nothing instead of failing while
        // the settings open.
        try
        {
            using var s = new LocalPrintServer();
            // Connections adds printers shared from other computers; FullName is the name Senden
            // expects later.
            return s.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch (Exception e) when (e is PrintQueueException or InvalidOperationException or Win32Exception) { return []; }   // kein Zugriff auf die Druckerliste → leere Auswahl
    }

    /// <summary>
    /// The field order must match the native DOC_INFO_1 layout (document name, output file, data
    /// type); a null output file sends the job to the printer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DOC_INFO_1 { public string pDocName = "Kassenbon"; public string? pOutputFile; public string pDataType = "RAW"; }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(nint handle, int level, [In] DOC_INFO_1 info);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint handle);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint handle, byte[] daten, int laenge, out int geschrieben);

    /// <summary>Schickt die Bytes als RAW-Job an den Drucker (ohne Umweg über einen Druckertreiber) — `drucker` ist der volle Windows-Druckername.</summary>
    public static void Senden(string drucker, byte[] daten)
    {
        // The handle is only opened here; every exit after this point closes it in the finally
        // block below.
        if (!OpenPrinter(drucker, out var handle, nint.Zero))
            throw new InvalidOperationException($"Drucker „{drucker}“ nicht gefunden: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
        try
        {
            // A return value of 0 means no job was started, so neither EndDocPrinter nor the write
            // may follow.
            if (StartDocPrinter(handle, 1, new DOC_INFO_1()) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                // The result of StartPagePrinter is not checked; a failure shows up at the latter
                // WritePrinter call.
                StartPagePrinter(handle);
                // A partial write counts as failure too, since a cut-off ESC/POS stream can leave
                // the printer in an undefined state.
                if (!WritePrinter(handle, daten, daten.Length, out var geschrieben) || geschrieben != daten.Length)
                    throw new InvalidOperationException("Der Bon konnte nicht vollständig an den Drucker übertragen werden.");
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>Gibt Bonzeilen auf dem eingestellten Drucker aus: auf einem Seitendrucker als Seitendruck, sonst als ESC/POS-Rohbytes (auf Wunsch mit QR-Code, Logo und Schublade-Steuerzeichen).</summary>
    public static void Zeilen(string drucker, IEnumerable<Kasse.Core.Beleg.DruckZeile> zeilen, bool qrCode = true, bool schublade = false, Kasse.Core.Beleg.Rasterbild? logo = null, string titel = "Kassenbon")
    {
        // The lines are materialized once, so a lazy sequence is not enumerated again by the
        // printing path.
        var z = zeilen.ToList();
        if (WindowsDruck.IstSeitendrucker(drucker)) WindowsDruck.Drucken(drucker, z, titel);
        else Senden(drucker, Kasse.Core.Beleg.EscPos.Erzeugen(z, qrCode, schublade, logo: logo));
    }

    /// <summary>Schublade ohne Beleg öffnen — auf einem Seitendrucker ein No-op.</summary>
    public static void Schublade(string drucker)
    {
        // A page printer gets nothing, since a drawer is only ever attached to a receipt printer.
        if (!WindowsDruck.IstSeitendrucker(drucker)) Senden(drucker, Kasse.Core.Beleg.EscPos.SchubladeOeffnen());
    }
}
