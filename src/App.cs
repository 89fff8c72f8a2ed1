using System.Windows;

namespace Terminal.App;

/// <summary>
/// Starts Terminal and holds what every window shares: the current options, the tray icon, the
/// dropdown window and the one Options window.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// The one place the current options live; every window and every new tab reads them here.
    /// </summary>
    internal static TerminalOptions Options { get; set; } = new();
    internal static OptionsWindow? OptionsWindow { get; private set; }
    private static TrayIcon? tray;
    private static MainWindow dropdown = null!;
    internal static TerminalProfile DefaultProfile =>
        Options.EffectiveProfiles.FirstOrDefault(p => p.Id == Options.DefaultProfileId) ?? Options.EffectiveProfiles[0];

    [STAThread]
    public static void Main(string[] args)
    {
        Options = TerminalOptions.Load();
        Localization.Apply(Options.Language);
        // The shell host is a helper process of an Administrator tab and shows no window.
        if (args is [ShellHost.Argument, var pipe]) { ShellHost.Run(pipe); return; }
        // Closing the last window must not end the app; it stays in the tray until Exit.
        new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        dropdown = new MainWindow(true);
        tray = new TrayIcon(dropdown.Toggle, () => ShowOptions(dropdown), Quit);
        // A shortcut held by another program must not stop the start; the tray still toggles.
        try { dropdown.RegisterToggleShortcut(Options.ToggleShortcut); }
        catch (InvalidOperationException error) { MessageBox.Show(error.Message, "Terminal", MessageBoxButton.OK, MessageBoxImage.Warning); }
        if (Options.StartupMode == "Dropdown") dropdown.ShowDropdown();
        else if (Options.StartupMode == "Window") OpenWindow().OpenTab(DefaultProfile, false);
        if (Options.NotifyOnStart) Notify("Terminal", Localization.Get("Terminal started"), false);
        if (Options.ShowHelpOnStart) ShowHelp();
    }

    internal static MainWindow OpenWindow()
    {
        var window = new MainWindow(false);
        window.Show();
        return window;
    }

    internal static void Notify(string title, string message, bool force)
    {
        if (force || Options.WindowsNotifications) tray?.Notify(title, message);
    }

    /// <summary>
    /// The dimensions shown in the Options window come from the selected tab of the window it was
    /// opened from.
    /// </summary>
    internal static void ShowOptions(MainWindow source)
    {
        if (OptionsWindow is null)
        {
            OptionsWindow = new OptionsWindow(Options, ApplyOptions, () => Notify("Terminal", Localization.Get("Notifications are working."), true), ShowHelp,
                () => source.SelectedTab is { } tab ? (tab.Columns, tab.Rows) : (120, 40));
            // Owned by a visible Terminal window so it is not hidden behind the topmost dropdown;
            // WPF refuses an owner that was never shown.
            if (source.IsVisible) OptionsWindow.Owner = source;
            OptionsWindow.Closed += (_, _) => OptionsWindow = null;
            OptionsWindow.Show();
        }
        OptionsWindow.Activate();
    }

    private static void ApplyOptions(TerminalOptions options)
    {
        // Registered first: a shortcut Windows refuses throws here, and the Options window then
        // applies its old options again.
        dropdown.RegisterToggleShortcut(options.ToggleShortcut);
        Localization.Apply(options.Language);
        Restyle(options);
    }

    internal static void Restyle(TerminalOptions options)
    {
        Options = options;
        foreach (var window in Current.Windows.OfType<MainWindow>()) window.ApplyOptions(options);
    }

    internal static void ShowHelp()
    {
        var o = Options;
        MessageBox.Show(Localization.Get("Show or hide the dropdown (global): {0}\nOptions: {1}\nNew Administrator tab: {2}\nNew Administrator window: {3}\nPrevious / next tab: {4} / {5}\nMove tab left / right: {6} / {7}\n\n+ opens a tab of the default profile; ▾ opens a tab of any profile. {8}+click opens an Administrator tab, {9}+click an Administrator window.\nDouble-click a tab name to rename it; an empty name restores the automatic one.\nDrag a tab onto another Terminal window to move it there, or outside every Terminal window to open it in a new window.\nCtrl+Shift+mouse wheel changes the background opacity by 5%.\nRight-click in the terminal pastes.\nDrag the dropdown's right or bottom edge or its bottom-right corner to resize it.",
                o.ToggleShortcut, o.OptionsShortcut, o.NewAdministratorTabShortcut, o.NewAdministratorWindowShortcut, o.PreviousTabShortcut, o.NextTabShortcut,
                o.MoveTabLeftShortcut, o.MoveTabRightShortcut, o.AdministratorTabClickModifiers, o.AdministratorWindowClickModifiers),
            Localization.Get("Terminal help"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void Quit()
    {
        foreach (var window in Current.Windows.OfType<MainWindow>()) foreach (var tab in window.Tabs) tab.Dispose();
        dropdown.UnregisterToggleShortcut();
        tray?.Dispose();
        Current.Shutdown();
    }
}
