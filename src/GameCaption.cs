/*
 * Draws a small dark, non-activating window with the brand icon and a title over the title bar of
 * a game window it is owned by. The constructor creates the native handle up front so extended
 * styles and the game window's attributes are set before anything is shown. Position recomputes
 * the strip from the game's frame, caption-button and client bounds on each call, hides it when
 * the game has no caption, is hidden or minimized, or the strip would be too small or too tall,
 * and moves it only when the target changed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace TorveLio;

internal sealed class GameCaption : Window
{
    const int WindowStyleIndex = -16, ExtendedStyleIndex = -20, NoMoveInZOrder = 0x0214, CaptionButtonBounds = 5, ExtendedFrameBounds = 9;
    const long CaptionStyle = 0x00C00000L, TransparentToolWindow = 0x080000A0L;
    /// <summary>
    /// Handle of the game window that owns and positions this overlay.
    /// </summary>
    readonly IntPtr game;
    IntPtr handle;
    /// <summary>
    /// Last applied bounds, compared by value to skip redundant moves.
    /// </summary>
    NativeRect last;

    internal GameCaption(IntPtr game, string title)
    {
        this.game = game;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Width = 210;
        Height = 29;
        Title = title;
        Background = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/TorveLio;component/Brand/simbolo-t.png")), Width = 15, Height = 15, Margin = new Thickness(8, 0, 7, 0) });
        row.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontFamily = new FontFamily("Segoe UI"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        Content = row;

        // Owning the overlay by the game keeps it above the game in Z order; EnsureHandle creates
        // the native window without showing it.
        handle = new WindowInteropHelper(this) { Owner = game }.EnsureHandle();
        var style = GetWindowLongPtr(handle, ExtendedStyleIndex);
        // Read-modify-write keeps the existing extended style bits and adds TransparentToolWindow.
        SetWindowLongPtr(handle, ExtendedStyleIndex, new IntPtr(style.ToInt64() | TransparentToolWindow));
        MainWindow.ApplyWindowTheme(game);
        int captionColor = 0x00202020;
        DwmSetWindowAttribute(game, 35, ref captionColor, 4);
    }

    internal void Position()
    {
        var style = GetWindowLongPtr(game, WindowStyleIndex);
        // The overlay is hidden unless every CaptionStyle bit is set and the game is visible and
        // not minimized.
        if ((style.ToInt64() & CaptionStyle) != CaptionStyle || !IsWindowVisible(game) || IsIconic(game))
        {
            if (IsVisible) Hide();
            return;
        }
        var info = new WindowInfo { Size = Marshal.SizeOf<WindowInfo>() };
        if (!GetWindowInfo(game, ref info)) return;
        var frame = info.Window;
        // Frame bounds from DWM replace the GetWindowInfo rectangle when that call succeeds
        // (returns 0).
        if (DwmGetWindowAttribute(game, ExtendedFrameBounds, out var extended, Marshal.SizeOf<NativeRect>()) == 0) frame = extended;
        // Without caption-button bounds, 148 px are reserved on the right, e.g. frame 100..1380
        // gives left 102 and right 1232.
        int left = frame.Left + 2, top = frame.Top + 3, right = frame.Right - 148;
        // Button bounds are relative to the window, so window left 100 with buttons.Left 1200
        // gives right 1298, leaving a 2 px gap.
        if (DwmGetWindowAttribute(game, CaptionButtonBounds, out var buttons, Marshal.SizeOf<NativeRect>()) == 0 && buttons.Left > 0)
            right = info.Window.Left + buttons.Left - 2;
        // The strip spans from frame top + 3 down to the client area's top edge.
        var target = new NativeRect(left, top, right, info.Client.Top);
        // Requires at least 115 px width and 12 to 55 px height, e.g. top 103 and client top 131
        // gives 28 px.
        if (target.Right - left < 115 || target.Bottom - top is < 12 or > 55)
        {
            if (IsVisible) Hide();
            return;
        }
        if (!IsVisible || last != target)
        {
            SetWindowPos(handle, IntPtr.Zero, left, top, target.Right - left, target.Bottom - top, NoMoveInZOrder);
            if (!IsVisible) Show();
            // Repeated after Show so the final bounds are the computed target whatever Show
            // applied.
            SetWindowPos(handle, IntPtr.Zero, left, top, target.Right - left, target.Bottom - top, NoMoveInZOrder);
            last = target;
        }
    }
    /// <summary>
    /// Four ints in RECT order; record struct equality drives the last != target check.
    /// </summary>
    readonly record struct NativeRect(int Left, int Top, int Right, int Bottom);
    /// <summary>
    /// Sequential layout mirrors the native structure; Size must be set before GetWindowInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct WindowInfo { public int Size; public NativeRect Window; public NativeRect Client; public uint Style, ExStyle, Status, BorderWidth, BorderHeight; public ushort Type, Version; }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetWindowLongPtr(IntPtr window, int field);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetWindowLongPtr(IntPtr window, int field, IntPtr value);
    [DllImport("user32.dll")] static extern bool GetWindowInfo(IntPtr window, ref WindowInfo result);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out NativeRect value, int bytes);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int bytes);
}
