/*
 * The launcher's one window. It holds the settings store and the update state that App hands in,
 * fills each tab from the settings, and ApplyWindowTheme gives it and every other window of the
 * launcher a dark title bar. Each tab's handlers live in a partial file of their own.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TorveLio;

public partial class MainWindow : Window
{
    readonly LauncherStore store;
    readonly LauncherUpdates updates;
    LauncherSettings Settings => store.Settings;

    internal MainWindow(LauncherStore store, LauncherUpdates updates)
    {
        this.store = store;
        this.updates = updates;
        InitializeComponent();
        ShowPlay();
        ShowGraphics();
        ShowControls();
        ShowTools();
        TurboPage.SaveRequested += TurboSaveRequested;
        TurboPage.BackRequested += (_, _) => CloseTurbo();
        SourceInitialized += (_, _) => ApplyWindowTheme(new WindowInteropHelper(this).Handle);
    }

    /// <summary>
    /// Asks DWM for the immersive dark mode title bar (attribute 20); older Windows ignores it.
    /// </summary>
    public static void ApplyWindowTheme(IntPtr window)
    {
        int dark = 1;
        DwmSetWindowAttribute(window, 20, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int bytes);
}
