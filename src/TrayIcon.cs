/*
 * Puts a notification-area icon with Show/Hide, Options and Exit menu items, which call the
 * delegates passed in; double-clicking also toggles. LanguageChanged sets the menu text at
 * construction and on each language change, and Notify shows a five-second information balloon.
 */
using System.IO;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Terminal.App;

/// <summary>Small notification-area presence.</summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon icon;
    private readonly System.Drawing.Icon image;
    private readonly Forms.ContextMenuStrip menu = new();

    public TrayIcon(Action toggle, Action options, Action exit)
    {
        using var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Terminal.App;component/Assets/terminal.ico")).Stream;
        using var loaded = new System.Drawing.Icon(resource, Forms.SystemInformation.SmallIconSize);
        // A copy is kept because the loaded icon and the resource stream are disposed when the
        // constructor ends.
        image = (System.Drawing.Icon)loaded.Clone();
        menu.Items.Add("Show/Hide", null, (_, _) => toggle());
        menu.Items.Add("Options", null, (_, _) => options());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => exit());
        icon = new Forms.NotifyIcon { Text = "Terminal", Icon = image, ContextMenuStrip = menu, Visible = true };
        icon.DoubleClick += (_, _) => toggle();
        Localization.Current.Changed += LanguageChanged;
        LanguageChanged(this, EventArgs.Empty);
    }

    private void LanguageChanged(object? sender, EventArgs e)
    {
        // The indexes follow the insertion order, and index 2 is the separator, so reordering the
        // menu means updating these.
        menu.Items[0].Text = Localization.Get("Show/Hide");
        menu.Items[1].Text = Localization.Get("Options");
        menu.Items[3].Text = Localization.Get("Exit");
    }

    public void Dispose()
    {
        Localization.Current.Changed -= LanguageChanged;
        // Hidden before disposal so the icon leaves the notification area.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        image.Dispose();
    }

    public void Notify(string title, string message) => icon.ShowBalloonTip(5000, title, message, Forms.ToolTipIcon.Info);
}
