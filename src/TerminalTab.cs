/*
 * Runs one terminal in a WebView2 page. Shell output goes to the page as JSON messages, and the
 * page's messages drive input, resizing, the bell, clipboard paste and shortcuts. AttachAsync
 * builds the view on its first call and later calls only move it to another host. The page's
 * "ready" message starts the session at the page's size, completes Ready and sends the appearance;
 * appearance and language updates are only posted after that. Attention state from bells, process
 * exit and finished commands, along with the title, is published through property-change events,
 * and Dispose unhooks everything and cancels Ready.
 */
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Terminal.App;

public sealed partial class TerminalTab : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Shared by every tab, so all views use one environment and one user data folder; the first
    /// AttachAsync creates it.
    /// </summary>
    private static Task<CoreWebView2Environment>? environment;
    /// <summary>
    /// Succeeds once the page reports ready and the session has started; errors fault it and
    /// Dispose cancels it. SendAppearance and RefreshLayout are only used after it succeeds.
    /// </summary>
    private readonly TaskCompletionSource ready = new();
    private string? automaticTitle;
    private string? customTitle;
    private string? attentionMessage;
    private object[] attentionArguments = [];
    private DateTime attentionTime;
    private bool disposed;
    private TerminalOptions appearance = new();

    /// <summary>
    /// A rename wins, then the process name if the tab option shows it, then the profile name. For
    /// example, with no rename and the option off, the profile name shows even when a process name
    /// is known.
    /// </summary>
    public string Title => customTitle ?? (appearance.ShowProcessNameInTab ? automaticTitle : null) ?? Profile.Name;
    public bool HasAttention { get; private set; }
    public bool IsAttentionIconVisible => HasAttention && appearance.ShowAttentionIcon;
    /// <summary>
    /// The message is a localization key formatted on each read, so the text follows language
    /// changes; LanguageChanged raises this property for that reason.
    /// </summary>
    public string AttentionText => attentionMessage is null ? ""
        : $"{attentionTime:t} — {Localization.Get(attentionMessage, attentionArguments)}";
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Rename(string? title)
    {
        // Null or whitespace clears the rename, so Title falls back to the automatic or profile
        // name.
        customTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        PropertyChanged?.Invoke(this, new(nameof(Title)));
    }
    public void ClearAttention()
    {
        HasAttention = false;
        PropertyChanged?.Invoke(this, new(nameof(HasAttention)));
        PropertyChanged?.Invoke(this, new(nameof(IsAttentionIconVisible)));
    }
    /// <summary>
    /// Keeps only the latest reason and time, overwriting earlier ones. When the tab is hidden or
    /// its window inactive, the dropdown window is asked to show a system notification. It does
    /// nothing after Dispose, because calls can arrive late through the dispatcher.
    /// </summary>
    private void Notify(string message, params object[] arguments)
    {
        if (disposed) return;
        HasAttention = true;
        attentionMessage = message;
        attentionArguments = arguments;
        attentionTime = DateTime.Now;
        PropertyChanged?.Invoke(this, new(nameof(HasAttention)));
        PropertyChanged?.Invoke(this, new(nameof(IsAttentionIconVisible)));
        PropertyChanged?.Invoke(this, new(nameof(AttentionText)));
        if (appearance.AttentionSound) System.Media.SystemSounds.Beep.Play();
        if (!Host.IsVisible || Window.GetWindow(Host)?.IsActive != true)
            Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.IsDropdown)?.NotifyWindows(Title, AttentionText, false);
    }
    public ShellSession Session { get; }
    public bool IsAdministrator => Session.IsAdministrator;
    public TerminalProfile Profile { get; }
    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public WebView2? View { get; private set; }
    public ContentControl Host { get; } = new() { Focusable = true };
    public Task Ready => ready.Task;
    public void ApplyAppearance(TerminalOptions options)
    {
        appearance = options;
        PropertyChanged?.Invoke(this, new(nameof(Title)));
        PropertyChanged?.Invoke(this, new(nameof(IsAttentionIconVisible)));
        // Checked here as well, so turning the option on after the shell has ended still closes
        // the tab.
        if (options.CloseTabOnExit && Session.HasEnded) QueueCompletedTabClose();
        if (disposed || View is null) return;
        // Below 100% opacity the page background is transparent so the window's own translucency
        // shows; otherwise the HTML colour string is used.
        View.DefaultBackgroundColor = options.BackgroundOpacity < 100 ? Color.Transparent : ColorTranslator.FromHtml(options.Background);
        // Before the page is ready, the "ready" handler sends the appearance itself.
        if (ready.Task.IsCompletedSuccessfully) SendAppearance();
    }
    /// <summary>
    /// Each shortcut string is parsed and turned into a virtual-key code and a modifier bit value,
    /// so the page can match raw key events against them.
    /// </summary>
    private void SendAppearance() => View?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(
        new { type = "appearance", options = appearance, language = Localization.Current.LanguageCode,
            scrollbackLabel = Localization.Get("Terminal scrollback"),
            shortcuts = appearance.AppShortcuts.Select(pair => { var shortcut = TerminalShortcut.Parse(pair.Value);
                return new { action = pair.Key, key = KeyInterop.VirtualKeyFromKey(shortcut.Key), modifiers = (int)shortcut.Modifiers }; }) }));
    /// <summary>
    /// Uses the PowerShell profile without elevation. The given title shows only while
    /// ShowProcessNameInTab is on and until the session reports a process name.
    /// </summary>
    public TerminalTab(string? title) : this(TerminalProfile.PowerShell, false) { automaticTitle = title; }
    public TerminalTab(TerminalProfile profile, bool administrator = false) : this(profile, new ShellSession(profile, administrator)) { }
    private TerminalTab(TerminalProfile profile, ShellSession session)
    {
        Profile = profile;
        Session = session;
        Session.Exited += ProcessExited;
        Session.Completed += QueueCompletedTabClose;
        // Weak subscription, so the shared localization object does not keep the tab alive;
        // Dispose removes it anyway.
        PropertyChangedEventManager.AddHandler(Localization.Current, LanguageChanged, nameof(Localization.LanguageCode));
    }
    /// <summary>
    /// Notify touches WPF elements, so the exit report is moved onto the host's dispatcher.
    /// </summary>
    private void ProcessExited(int code) => Host.Dispatcher.BeginInvoke(() => Notify("Process exited (code {0})", code));
    /// <summary>
    /// Defers the close to the dispatcher and checks disposed again when it runs, because the tab
    /// may be disposed in between. The window is found by whether its Tabs list holds this tab.
    /// </summary>
    private void QueueCompletedTabClose()
    {
        if (disposed || Host.Dispatcher.HasShutdownStarted) return;
        Host.Dispatcher.BeginInvoke(() =>
        {
            if (!disposed) Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.Tabs.Contains(this))?.CloseCompletedTab(this);
        });
    }
    private void LanguageChanged(object? sender, PropertyChangedEventArgs eventArguments)
    {
        if (disposed) return;
        PropertyChanged?.Invoke(this, new(nameof(AttentionText)));
        if (ready.Task.IsCompletedSuccessfully) SendAppearance();
    }
    /// <summary>
    /// Forces WPF layout first so the page measures the final size of the host.
    /// </summary>
    public void RefreshLayout()
    {
        if (disposed || !ready.Task.IsCompletedSuccessfully || !Host.IsVisible) return;
        Host.UpdateLayout();
        View?.CoreWebView2?.PostWebMessageAsJson("""{"type":"layout"}""");
    }
    public async Task AttachAsync(ContentControl host)
    {
        if (disposed) return;
        // Already created: a WPF element can have only one parent, so the view is taken out of its
        // old ContentControl before it goes into the new one.
        if (View is not null)
        {
            if (View.Parent != host)
            {
                if (View.Parent is ContentControl previous) previous.Content = null;
                host.Content = View;
            }
            RefreshLayout();
            return;
        }
        var view = new WebView2 { DefaultBackgroundColor = appearance.BackgroundOpacity < 100 ? Color.Transparent : ColorTranslator.FromHtml(appearance.Background) };
        View = view;
        // WebView2 needs a live visual tree to initialize, so the view starts on the dropdown
        // window's surface. First throws when no dropdown window exists; that happens before the
        // try, so the caller sees the error and Ready does not.
        var root = Application.Current.Windows.OfType<MainWindow>().First(w => w.IsDropdown);
        var initializationHost = new ContentControl { Content = view };
        root.InitializationSurface.Children.Add(initializationHost);
        root.UpdateLayout();
        try
        {
            // The cached task means concurrent first attaches await the same creation.
            environment ??= CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Terminal", "WebView2"));
            await view.EnsureCoreWebView2Async(await environment);
            // When the tab was disposed during initialization, it stops here; the finally still
            // removes the temporary host.
            if (disposed) return;
            initializationHost.Content = null;
            host.Content = view;
            var core = view.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.SetVirtualHostNameToFolderMapping("terminal.local", Path.Combine(AppContext.BaseDirectory, "TerminalWeb"),
                CoreWebView2HostResourceAccessKind.Allow);
            // Cancels every navigation other than the terminal page itself.
            core.NavigationStarting += (_, e) => e.Cancel = e.Uri != "https://terminal.local/index.html";
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // Not awaited; HandleMessageAsync catches its own exceptions.
            core.WebMessageReceived += (_, e) => _ = HandleMessageAsync(e, view, core);
            // Subscribed before navigation; output that arrives before the page has loaded is
            // still posted to it.
            Session.Output += WriteOutput;
            core.Navigate("https://terminal.local/index.html");
        }
        catch (Exception error)
        {
            if (disposed) return;
            ready.TrySetException(error);
            // The error text replaces the view in the host, or fills the host that the view has
            // not reached yet.
            if (host.Content == view || host.Content is null)
            {
                var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
                Localization.Bind(message, TextBlock.TextProperty, "Could not start terminal: {0}", () => [error.Message]);
                host.Content = message;
            }
        }
        finally { root.InitializationSurface.Children.Remove(initializationHost); }
    }
    /// <summary>
    /// Ignores messages from any other source. A missing property or bad JSON throws, which faults
    /// Ready if it is still pending and prints the error inside the terminal.
    /// </summary>
    private async Task HandleMessageAsync(CoreWebView2WebMessageReceivedEventArgs e, WebView2 view, CoreWebView2 core)
    {
        if (disposed || e.Source != "https://terminal.local/index.html") return;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var message = document.RootElement;
            switch (message.GetProperty("type").GetString())
            {
                case "ready":
                    // The session starts at the size the page measured.
                    Columns = message.GetProperty("cols").GetInt32();
                    Rows = message.GetProperty("rows").GetInt32();
                    // An elevated Terminal starts Administrator shells without asking again.
                    if (IsAdministrator && !ShellHost.IsAdministrator) WriteOutput($"[{Localization.Get("Waiting for Administrator approval…")}]\r\n");
                    await Session.StartAsync(Columns, Rows);
                    if (disposed) return;
                    if (Session.ProcessName is { } processName)
                    {
                        automaticTitle = processName;
                        PropertyChanged?.Invoke(this, new(nameof(Title)));
                    }
                    // Ready completes before the appearance is sent, so later ApplyAppearance and
                    // LanguageChanged calls post directly.
                    ready.TrySetResult();
                    SendAppearance();
                    break;
                case "input":
                    // Typing counts as seeing the tab, so attention is cleared.
                    ClearAttention();
                    await Session.SendAsync(message.GetProperty("data").GetString()!);
                    break;
                case "bell":
                    Notify("Terminal bell");
                    break;
                case "opacity":
                    (Window.GetWindow(view) as MainWindow)?.ChangeBackgroundOpacity(message.GetProperty("steps").GetDouble());
                    break;
                case "commandCompleted":
                    var code = message.GetProperty("exitCode").GetInt32();
                    // A failure always notifies, while a success notifies only when the user is
                    // not looking. For example, exit code 0 in a visible tab of the active window
                    // gives no notification, but exit code 1 does.
                    if (code != 0 || !Host.IsVisible || Window.GetWindow(Host)?.IsActive != true)
                        Notify("Command finished (exit code {0})", code);
                    break;
                case "paste":
                    // The page asks and the host reads the clipboard, and only while this tab is
                    // visible.
                    if (Host.IsVisible && Clipboard.ContainsText())
                        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "paste", text = Clipboard.GetText() }));
                    break;
                case "tabShortcut":
                    (Window.GetWindow(view) as MainWindow)?.NavigateTab(message.GetProperty("direction").GetInt32() < 0 ? -1 : 1,
                        message.GetProperty("move").GetBoolean());
                    break;
                case "appShortcut":
                    (Window.GetWindow(view) as MainWindow)?.RunShortcut(message.GetProperty("action").GetString()!);
                    break;
                case "resize":
                    Columns = message.GetProperty("cols").GetInt32();
                    Rows = message.GetProperty("rows").GetInt32();
                    Session.Resize(Columns, Rows);
                    break;
            }
        }
        catch (OperationCanceledException operationCanceled) { ready.TrySetCanceled(); WriteOutput($"\r\n[{operationCanceled.Message}]\r\n"); }
        catch (Exception error) { ready.TrySetException(error); WriteOutput($"\r\n[{Localization.Get("Terminal error: {0}", error.Message)}]\r\n"); }
    }
    /// <summary>
    /// Captures View, then posts through its dispatcher. Inside, it checks disposed and
    /// CoreWebView2 again; text is dropped if the view is gone or not yet initialized.
    /// </summary>
    private void WriteOutput(string text)
    {
        var view = View;
        if (disposed || view is null) return;
        view.Dispatcher.BeginInvoke(() =>
        {
            if (disposed || view.CoreWebView2 is null) return;
            view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "output", data = text }));
        });
    }
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        PropertyChangedEventManager.RemoveHandler(Localization.Current, LanguageChanged, nameof(Localization.LanguageCode));
        ready.TrySetCanceled();
        // Handlers are removed before the session is disposed, so late session events do not reach
        // a disposed tab.
        Session.Output -= WriteOutput;
        Session.Exited -= ProcessExited;
        Session.Completed -= QueueCompletedTabClose;
        Session.Dispose();
        // The view is detached from its host before it is disposed.
        if (View?.Parent is ContentControl host) host.Content = null;
        View?.Dispose();
    }
}
