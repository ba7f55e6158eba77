using System.Diagnostics;
using System.Windows;

namespace Kasse.App;

/// <summary>Der Programmstart: wartet nach einem Neustart auf den alten Prozess und öffnet das Hauptfenster.</summary>
public partial class App : Application
{
    /// <summary>Beenden ohne Rückfrage (etwa beim Neustart für ein Update).</summary>
    public static bool OhneBeendenFrage;

    protected override void OnStartup(StartupEventArgs e)
    {
        foreach (var arg in e.Args.Where(a => a.StartsWith("--warte-auf=", StringComparison.Ordinal)))
            try { if (int.TryParse(arg["--warte-auf=".Length..], out var pid)) Process.GetProcessById(pid).WaitForExit(); }
            catch (ArgumentException) { /* der alte Prozess ist schon beendet */ }
        base.OnStartup(e);
    }
}
