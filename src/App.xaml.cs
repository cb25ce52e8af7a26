/*
 * Starts the launcher. OnStartup makes the settings store and the update state for the entry
 * executable, then reads the arguments that LauncherUpdates passes: --restart-after waits for the
 * old process before starting as usual, --confirm-update promotes the attempted version, and
 * --updated-launcher only opens the window. A plain start hands over to a newer version when
 * TryStartNewer launches one, and opens the main window otherwise.
 */
using System.Diagnostics;
using System.Windows;

namespace TorveLio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        var store = new LauncherStore();
        if (args is ["--restart-after", var pid, ..] && int.TryParse(pid, out var id))
            try { using var previous = Process.GetProcessById(id); previous.WaitForExit(); } catch (ArgumentException) { }
        // The new version runs from its own folder, so it keeps the entry path it was given.
        var updated = args is ["--confirm-update" or "--updated-launcher", _, _];
        var updates = new LauncherUpdates(store.Home, updated ? args[1] : Environment.ProcessPath!);
        if (updated && args[0] == "--confirm-update") updates.Confirm(Environment.ProcessPath!);
        else if (!updated && updates.TryStartNewer()) { Shutdown(); return; }
        new MainWindow(store, updates).Show();
    }
}
