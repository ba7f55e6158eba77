using System.Diagnostics;
using System.Windows;

namespace Kasse.App;

/// <summary>Startet das Programm neu; der neue Prozess wartet auf das Ende des alten.</summary>
internal static class Neustart
{
    /// <summary>
    /// Starts a second instance with the current process id, then shuts this one down. The new
    /// process is told which process to wait for, so the two never run at the same time.
    /// </summary>
    public static void Ausfuehren()
    {
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            ArgumentList = { "--warte-auf=" + Environment.ProcessId },
        });
        Application.Current.Shutdown();
    }
}
