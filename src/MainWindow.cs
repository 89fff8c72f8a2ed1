using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Terminal.App;

/// <summary>
/// A Terminal window with a tab strip: either the one borderless dropdown, or a normal detached
/// window.
/// </summary>
public sealed class MainWindow : Window
{
    private const int hotkeyId = 1;
    private static readonly Brush selectedBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
    private readonly WrapPanel strip = new();
    private readonly Grid pages = new();
    private TerminalTab? selected;
    /// <summary>
    /// Whether the dropdown is down or sliding down, as opposed to up, sliding up or hidden.
    /// </summary>
    private bool dropped;
    private Point dragStart;
    private TabDragPreview? preview;
    public bool IsDropdown { get; }
    public List<TerminalTab> Tabs { get; } = [];
    internal TerminalTab? SelectedTab => selected;
    /// <summary>
    /// One pixel in the corner: new views only need a live window handle here while WebView2
    /// initializes, and then move to their tab's host.
    /// </summary>
    public Grid InitializationSurface { get; } = new() { Width = 1, Height = 1, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

    public MainWindow(bool dropdown)
    {
        IsDropdown = dropdown;
        Title = "Terminal";
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Terminal.App;component/Assets/terminal.ico"));
        var plus = Flat("+");
        plus.ToolTip = "New tab";
        plus.Click += (_, _) => OpenProfile(App.DefaultProfile);
        var profiles = Flat("▾");
        profiles.ToolTip = "Profiles";
        profiles.Click += (_, _) =>
        {
            // Built on each click so the menu always lists the profiles of the current options.
            var menu = new ContextMenu { PlacementTarget = profiles, Placement = PlacementMode.Bottom };
            foreach (var profile in App.Options.EffectiveProfiles)
            {
                var item = new MenuItem { Header = profile.Name };
                item.Click += (_, _) => OpenProfile(profile);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { plus, profiles } };
        DockPanel.SetDock(buttons, Dock.Right);
        var bar = new DockPanel { Children = { buttons, strip } };
        DockPanel.SetDock(bar, Dock.Top);
        pages.Children.Add(InitializationSurface);
        var layout = new DockPanel { Children = { bar, pages } };
        var root = new Grid { Children = { layout } };
        Content = root;
        if (dropdown)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
            // The edges are kept free of terminal views, whose native windows would cover the
            // resize thumbs.
            layout.Margin = new(0, 0, 5, 5);
            foreach (var (thumb, horizontal, vertical) in new[] {
                (new Thumb { Width = 5, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeWE }, true, false),
                (new Thumb { Height = 5, VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.SizeNS }, false, true),
                (new Thumb { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.SizeNWSE }, true, true) })
            {
                // Invisible but still hit-testable.
                thumb.Opacity = 0;
                thumb.DragDelta += (_, _) => ResizeDropdown(horizontal, vertical);
                thumb.DragCompleted += (_, _) => App.Options.Save();
                root.Children.Add(thumb);
            }
            Deactivated += (_, _) => { if (dropped && App.Options.HideOnFocusLoss) HideDropdown(); };
            // The dropdown lives until Exit; closing it only hides it.
            Closing += (_, e) => { e.Cancel = true; HideDropdown(); };
        }
        else
        {
            Width = 900;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Closed += (_, _) => { foreach (var tab in Tabs) tab.Dispose(); };
        }
        ApplyOptions(App.Options);
        Localization.TranslateUi(this);
        // The dropdown gets its handle at once, shown or not: every WebView2 initializes inside
        // it, and the global hotkey is delivered to it.
        if (dropdown) HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle()).AddHook(WndProc);
    }

    private Button Flat(string text)
    {
        var button = new Button { Content = text, Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(8, 2, 8, 2), Focusable = false };
        button.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        return button;
    }

    internal void ApplyOptions(TerminalOptions options)
    {
        // The window itself stays opaque: WebView2 does not render in a layered
        // (AllowsTransparency) window, so only the background brush takes the opacity.
        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(options.Background)) { Opacity = options.BackgroundOpacity / 100 };
        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(options.Foreground));
        if (IsDropdown) Place();
        foreach (var tab in Tabs) tab.ApplyAppearance(options);
    }

    internal void OpenTab(TerminalProfile profile, bool administrator)
    {
        var tab = new TerminalTab(profile, administrator);
        tab.ApplyAppearance(App.Options);
        AddTab(tab);
    }

    private void OpenProfile(TerminalProfile profile)
    {
        var modifiers = Keyboard.Modifiers;
        if (modifiers == TerminalShortcut.ParseClickModifiers(App.Options.AdministratorWindowClickModifiers)) App.OpenWindow().OpenTab(profile, true);
        else OpenTab(profile, modifiers == TerminalShortcut.ParseClickModifiers(App.Options.AdministratorTabClickModifiers));
    }

    private void AddTab(TerminalTab tab)
    {
        Tabs.Add(tab);
        pages.Children.Add(tab.Host);
        RebuildStrip();
        Select(tab);
    }

    /// <summary>
    /// Takes a tab out of this window and either disposes it or hands it to another window. An
    /// empty detached window closes; an empty dropdown hides and opens a new tab when shown again.
    /// </summary>
    private void RemoveTab(TerminalTab tab, MainWindow? destination = null)
    {
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        pages.Children.Remove(tab.Host);
        if (destination is null) tab.Dispose(); else destination.AddTab(tab);
        if (selected == tab && Tabs.Count > 0) Select(Tabs[Math.Min(index, Tabs.Count - 1)]);
        else if (selected == tab) selected = null;
        RebuildStrip();
        if (Tabs.Count > 0) return;
        if (IsDropdown) HideDropdown(); else Close();
    }

    private async void Select(TerminalTab tab)
    {
        selected = tab;
        foreach (var other in Tabs) other.Host.Visibility = other == tab ? Visibility.Visible : Visibility.Collapsed;
        SetBinding(TitleProperty, new Binding(nameof(TerminalTab.Title)) { Source = tab });
        foreach (Border header in strip.Children) header.Background = header.Tag == selected ? selectedBrush : Brushes.Transparent;
        tab.ClearAttention();
        await tab.AttachAsync(tab.Host);
        tab.RefreshLayout();
        tab.View?.Focus();
    }

    private void RebuildStrip()
    {
        strip.Children.Clear();
        foreach (var tab in Tabs)
        {
            var bell = new TextBlock { Text = "🔔", Margin = new(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            bell.SetBinding(VisibilityProperty, new Binding(nameof(TerminalTab.IsAttentionIconVisible)) { Source = tab, Converter = new BooleanToVisibilityConverter() });
            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.SetBinding(TextBlock.TextProperty, new Binding(nameof(TerminalTab.Title)) { Source = tab });
            var close = Flat("×");
            Localization.Bind(close, ToolTipProperty, "Close tab");
            close.Click += (_, _) => RemoveTab(tab);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { bell, name, close } };
            var header = new Border { Tag = tab, Child = row, Padding = new(10, 2, 0, 2), Margin = new(0, 0, 2, 0), CornerRadius = new(4, 4, 0, 0),
                Background = tab == selected ? selectedBrush : Brushes.Transparent };
            header.SetBinding(ToolTipProperty, new Binding(nameof(TerminalTab.AttentionText)) { Source = tab });
            // A tab without attention has no text, and an empty tooltip is not shown.
            header.ToolTipOpening += (_, e) => e.Handled = tab.AttentionText == "";
            header.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ClickCount == 2) { Rename(tab, row, name); return; }
                Select(tab);
                dragStart = e.GetPosition(this);
                header.CaptureMouse();
            };
            header.MouseMove += (_, e) =>
            {
                if (!header.IsMouseCaptured) return;
                var offset = e.GetPosition(this) - dragStart;
                if (preview is null && Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                var cursor = System.Windows.Forms.Cursor.Position;
                var target = WindowAt(cursor);
                (preview ??= new TabDragPreview()).Follow(cursor.X, cursor.Y, target == this ? tab.Title
                    : Localization.Get(target is null ? "Open \"{0}\" in a new window" : "Move \"{0}\" to this window", tab.Title));
            };
            header.MouseLeftButtonUp += (_, _) =>
            {
                var dragged = preview is not null;
                header.ReleaseMouseCapture();
                if (dragged) MoveTab(tab, WindowAt(System.Windows.Forms.Cursor.Position));
            };
            header.LostMouseCapture += (_, _) => { preview?.Close(); preview = null; };
            strip.Children.Add(header);
        }
    }

    private void Rename(TerminalTab tab, StackPanel row, TextBlock name)
    {
        var box = new TextBox { Text = tab.Title, MinWidth = 80 };
        var index = row.Children.IndexOf(name);
        row.Children[index] = box;
        var done = false;
        void Finish(bool keep)
        {
            if (done) return;
            done = true;
            // An unchanged name is not stored, so an automatic title stays automatic; an empty
            // one goes back to it.
            if (keep && box.Text != tab.Title) tab.Rename(box.Text);
            row.Children[index] = name;
        }
        box.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Escape) Finish(e.Key == Key.Enter); };
        box.LostKeyboardFocus += (_, _) => Finish(true);
        box.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
    }

    /// <summary>
    /// The visible Terminal window under a point in screen pixels, the topmost dropdown first.
    /// </summary>
    private static MainWindow? WindowAt(System.Drawing.Point point) => Application.Current.Windows.OfType<MainWindow>()
        .Where(w => w.IsVisible && GetWindowRect(new WindowInteropHelper(w).Handle, out var r)
            && point.X >= r.Left && point.X < r.Right && point.Y >= r.Top && point.Y < r.Bottom)
        .OrderByDescending(w => w.Topmost).FirstOrDefault();

    private void MoveTab(TerminalTab tab, MainWindow? target)
    {
        // A lone tab dragged out of a detached window is already in a window of its own.
        if (target == this || target is null && !IsDropdown && Tabs.Count == 1) return;
        RemoveTab(tab, target ?? App.OpenWindow());
    }

    public void ShowDropdown()
    {
        if (!IsVisible)
        {
            BeginAnimation(TopProperty, null);
            dropped = false;
            Place();
            Show();
        }
        Activate();
        Slide(true);
        if (selected is { } tab) Select(tab); else OpenTab(App.DefaultProfile, false);
    }

    public void HideDropdown() => Slide(false);

    public void Toggle()
    {
        if (dropped) HideDropdown(); else ShowDropdown();
    }

    /// <summary>
    /// WidthPercent × HeightPercent of the work area, centred; at the top when down, just above
    /// it when up.
    /// </summary>
    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Width = area.Width * App.Options.WidthPercent / 100;
        Height = area.Height * App.Options.HeightPercent / 100;
        Left = area.Left + (area.Width - Width) / 2;
        Top = dropped ? area.Top : area.Top - Height;
    }

    private void Slide(bool down)
    {
        dropped = down;
        var area = SystemParameters.WorkArea;
        var to = down ? area.Top : area.Top - Height;
        var options = App.Options;
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(!options.Animate ? 0 : down ? options.SlideDownMilliseconds : options.SlideUpMilliseconds));
        animation.Completed += (_, _) =>
        {
            // A slide in the other direction started meanwhile and owns the window now.
            if (dropped != down) return;
            // The animation is removed so later placements can set Top again.
            BeginAnimation(TopProperty, null);
            Top = to;
            if (!down) Hide();
        };
        // Without From the slide starts where the window is, so a reversed slide does not jump.
        BeginAnimation(TopProperty, animation);
    }

    private void ResizeDropdown(bool horizontal, bool vertical)
    {
        var area = SystemParameters.WorkArea;
        var mouse = Mouse.GetPosition(this);
        var options = App.Options;
        // Both sides move to keep the window centred, so the right edge under the cursor gives a
        // width of twice the cursor's distance from the centre.
        App.Options = options with
        {
            WidthPercent = horizontal ? Math.Clamp(Math.Round((2 * mouse.X - Width) / area.Width * 100), 30, 100) : options.WidthPercent,
            HeightPercent = vertical ? Math.Clamp(Math.Round(mouse.Y / area.Height * 100), 20, 100) : options.HeightPercent
        };
        Place();
        App.OptionsWindow?.SetDropdownSize(App.Options.WidthPercent, App.Options.HeightPercent);
    }

    public void NotifyWindows(string title, string message, bool force) => App.Notify(title, message, force);

    public void CloseCompletedTab(TerminalTab tab)
    {
        if (App.Options.CloseTabOnExit && tab.Session.HasEnded && Tabs.Contains(tab)) RemoveTab(tab);
    }

    public void ChangeBackgroundOpacity(double steps)
    {
        var options = App.Options with { BackgroundOpacity = Math.Clamp(App.Options.BackgroundOpacity + 5 * steps, 0, 100) };
        App.Restyle(options);
        options.Save();
        App.OptionsWindow?.SetBackgroundOpacity(options.BackgroundOpacity);
    }

    public void NavigateTab(int direction, bool move)
    {
        if (selected is not { } tab) return;
        var index = Tabs.IndexOf(tab);
        var target = (index + direction + Tabs.Count) % Tabs.Count;
        if (!move) { Select(Tabs[target]); return; }
        Tabs.RemoveAt(index);
        Tabs.Insert(target, tab);
        RebuildStrip();
    }

    public void RunShortcut(string action)
    {
        switch (action)
        {
            case "options": App.ShowOptions(this); break;
            case "newAdministrator": OpenTab(App.DefaultProfile, true); break;
            case "newAdministratorWindow": App.OpenWindow().OpenTab(App.DefaultProfile, true); break;
        }
    }

    /// <summary>
    /// The default Ctrl+` is the physical key below Escape (scan code 0x29) in whatever layout is
    /// active; other shortcuts use their WPF key. Windows refusing a shortcut throws.
    /// </summary>
    internal void RegisterToggleShortcut(string shortcut)
    {
        var handle = new WindowInteropHelper(this).Handle;
        UnregisterHotKey(handle, hotkeyId);
        var refused = Localization.Get("Windows refused the shortcut {0}. Another program may be using it.", shortcut);
        var gesture = shortcut == "Ctrl+`" ? null : TerminalShortcut.Parse(shortcut) ?? throw new InvalidOperationException(refused);
        var key = gesture is null ? MapVirtualKey(0x29, 1) : (uint)KeyInterop.VirtualKeyFromKey(gesture.Key);
        // ModifierKeys Alt 1, Control 2, Shift 4 and Windows 8 equal MOD_ALT, MOD_CONTROL,
        // MOD_SHIFT and MOD_WIN; 0x4000 is MOD_NOREPEAT, so holding the keys toggles once.
        if (!RegisterHotKey(handle, hotkeyId, (uint)(gesture?.Modifiers ?? ModifierKeys.Control) | 0x4000, key))
            throw new InvalidOperationException(refused);
    }

    internal void UnregisterToggleShortcut() => UnregisterHotKey(new WindowInteropHelper(this).Handle, hotkeyId);

    private nint WndProc(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY.
        if (message == 0x0312 && wParam == hotkeyId) { Toggle(); handled = true; }
        return 0;
    }

    private readonly record struct NativeRect(int Left, int Top, int Right, int Bottom);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")] private static extern uint MapVirtualKey(uint code, uint mapType);
}
