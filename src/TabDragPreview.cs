/*
 * Shows a small borderless, topmost window with hint text that follows the pointer during a tab
 * drag. It never takes focus or mouse input, so the drag underneath keeps working.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace Terminal.App;

internal sealed class TabDragPreview : Window
{
    private const int gwlExStyle = -20;
    private const int wsExNoActivate = 0x08000000;
    private const int wsExTransparent = 0x20;
    private const int wsExToolWindow = 0x80;
    private const uint swpNoSize = 0x1;
    private const uint swpNoActivate = 0x10;
    private readonly TextBlock label;
    public TabDragPreview()
    {
        // Long hints are cut with an ellipsis at 280 units wide.
        label = new TextBlock { Foreground = Brushes.White, MaxWidth = 280, TextTrimming = TextTrimming.CharacterEllipsis };
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        IsHitTestVisible = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = new Border {
            Background = new SolidColorBrush(Color.FromRgb(32, 43, 59)), BorderBrush = Brushes.DeepSkyBlue,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
            Child = label
        };
        // Once a window handle exists, adds extended styles so the window is never activated,
        // passes clicks through and stays out of the taskbar and Alt+Tab.
        SourceInitialized += (_, _) => { var h = new WindowInteropHelper(this).Handle; SetWindowLong(h, gwlExStyle, GetWindowLong(h, gwlExStyle) | wsExNoActivate | wsExTransparent | wsExToolWindow); };
    }
    /// <summary>
    /// Shows the window on its first call and then only moves it, keeping its size and not
    /// activating it; a point of (100, 200) places it at (118, 222).
    /// </summary>
    public void Follow(int x, int y, string hint)
    {
        label.Text = hint;
        if (!IsVisible) Show();
        SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1), x + 18, y + 22, 0, 0,
            swpNoActivate | swpNoSize);
    }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] private static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
}
