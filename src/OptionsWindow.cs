/*
 * Builds the Terminal Options dialog entirely in code as a tab control whose pages are filled from
 * one TerminalOptions instance, with every editable control kept in a readonly field. Save reads
 * those fields back into a new TerminalOptions and checks it in a fixed order: scrollback text,
 * appearance, shortcuts, then profiles. It then passes the result to the caller's apply callback
 * and saves it. A live preview on the Appearance page and a memory estimate on the History page
 * refresh as the user edits, and the estimate also refreshes on a one-second timer while History
 * is shown. SetBackgroundOpacity and SetDropdownSize let outside code push new values into the
 * open dialog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;

namespace Terminal.App;

/// <summary>
/// Modal options editor. Its fields are written only in the constructor and read by the Save
/// handler and the preview and estimate helpers.
/// </summary>
public sealed class OptionsWindow : Window
{
    /// <summary>
    /// Wraps a native window handle so the WinForms ColorDialog can be given this WPF window as its
    /// owner; the positional Handle property satisfies IWin32Window.
    /// </summary>
    private sealed record DialogOwner(nint Handle) : System.Windows.Forms.IWin32Window;
    private readonly TerminalOptions options;
    /// <summary>
    /// Optional source of the current terminal size for the memory estimate. When it is null,
    /// UpdateMemoryEstimate assumes 120 columns by 40 rows.
    /// </summary>
    private readonly Func<(int Columns, int Rows)>? terminalDimensions;
    /// <summary>
    /// Shortcut and click-modifier inputs are plain text, trimmed on save. Their validity is
    /// decided only by TerminalOptions.IsShortcutsValid.
    /// </summary>
    private readonly TextBox scrollback, toggleKey, optionsKey, previousKey, nextKey, moveLeftKey, moveRightKey, newAdministratorKey, newAdministratorWindowKey, administratorTabClick, administratorWindowClick;
    private readonly TextBlock memoryEstimate;
    private readonly TabItem historyPage;
    /// <summary>
    /// Re-runs the memory estimate every second while the History page is selected. It runs from
    /// Loaded until Closed.
    /// </summary>
    private readonly DispatcherTimer estimateTimer;
    private readonly StackPanel keyboardPanel, appearancePanel, windowPanel;
    private readonly TextBox background, foreground, cursorColor, selectionColor;
    private readonly Border preview;
    private readonly TextBlock previewText, errorText;
    private readonly ProfilesEditor profiles;
    private readonly Slider fontSize, lineHeight, width, height, down, up;
    private readonly ComboBox font, fontWeight, cursorStyle, focusBehavior, startupMode, language;
    private readonly CheckBox blink, animation, attentionSound, windowsNotifications, notifyStart, showHelpStart, processNames, attentionIcon, closeTabOnExit;
    private readonly Slider backgroundOpacity;
    private readonly TabControl pages;
    /// <summary>
    /// The options argument seeds every control and is reapplied if applying or saving the edited
    /// copy fails. The two optional callbacks only enable their buttons when they are supplied.
    /// </summary>
    public OptionsWindow(TerminalOptions options, Action<TerminalOptions> apply, Action? testNotification = null, Action? showHelp = null, Func<(int Columns, int Rows)>? terminalDimensions = null)
    {
        this.options = options;
        this.terminalDimensions = terminalDimensions;
        Title = "Terminal Options";
        Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Terminal.App;component/Assets/terminal.ico"));
        Width = 690; Height = 720; MinWidth = 420; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The three section panels must exist before the AddSliderRow, AddColorPicker and
        // AddShortcutBox helpers run, because those helpers append straight into them.
        windowPanel = new() { Margin = new Thickness(24) };
        var root = new DockPanel { Margin = new(12) };
        Content = root;
        // Pages are added in a fixed order: General 0, Appearance 1, Window 2, Keys 3, Profiles 4,
        // Tabs 5, Startup 6, History 7. The Save handler selects pages by these indexes, so
        // inserting a page earlier shifts its targets.
        pages = new();
        var general = new StackPanel { Margin = new Thickness(18) };
        pages.Items.Add(new TabItem { Header = "General", Content = general });
        general.Children.Add(new TextBlock { Text = "Interface language", Margin = new(0, 8, 0, 4) });
        // Choices are matched by Value, so options.Language selects an entry only when it equals
        // one of these three values.
        language = CreateChoiceBox(new LocalizedChoice("system", "Use system language"),
            new LocalizedChoice("ru", "Русский"), new LocalizedChoice("en", "English"));
        language.Name = "LanguageSelector";
        AutomationProperties.SetAutomationId(language, "LanguageSelector");
        language.SelectedValue = this.options.Language;
        general.Children.Add(language);
        general.Children.Add(new TextBlock { Text = "The interface language changes when you save. Running terminals stay open. Unsupported system languages use English.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 0) });

        appearancePanel = new() { Margin = new Thickness(18) };
        pages.Items.Add(new TabItem { Header = "Appearance", Content = new ScrollViewer { Content = appearancePanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        pages.Items.Add(new TabItem { Header = "Window", Content = new ScrollViewer { Content = windowPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        keyboardPanel = new() { Margin = new Thickness(18) };
        pages.Items.Add(new TabItem { Header = "Keys", Content = new ScrollViewer { Content = keyboardPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        profiles = new(this.options);
        pages.Items.Add(new TabItem { Header = "Profiles", Content = profiles });

        var tabs = new StackPanel { Margin=new(18)};
        pages.Items.Add(new TabItem { Header="Tabs", Content=new ScrollViewer{Content=tabs,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        processNames = new CheckBox { Content="Use process names for unnamed tabs", IsChecked=this.options.ShowProcessNameInTab, Margin=new(0,8,0,0)};
        tabs.Children.Add(processNames);
        tabs.Children.Add(new TextBlock { Text="Turn off to use the profile name until you rename the tab. Custom tab names always take priority. Double-click a tab name to rename it.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,16)});
        attentionIcon = new CheckBox { Content="Show bell icons on tabs that need attention", IsChecked=this.options.ShowAttentionIcon, Margin=new(0,8,0,0)};
        attentionSound = new CheckBox { Content="Play a beep for tab attention", IsChecked=this.options.AttentionSound, Margin=new(0,12,0,0) };
        tabs.Children.Add(attentionIcon); tabs.Children.Add(attentionSound);
        tabs.Children.Add(new TextBlock { Text="The bell icon and beep can be enabled independently. Command completion, errors, process exit and terminal bells can request attention.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,0)});
        closeTabOnExit = new CheckBox { Name="CloseTabOnExit", Content="Close tabs when all their processes have exited", IsChecked=this.options.CloseTabOnExit, Margin=new(0,20,0,0) };
        tabs.Children.Add(closeTabOnExit);
        tabs.Children.Add(new TextBlock { Text="Waits for the shell and its child processes. Finishing a command does not close a running shell. An empty detached window closes; an empty dropdown hides in the tray and starts a new tab when shown again. Turn this off to keep the final output and exit status.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,0)});

        var startup = new StackPanel { Margin=new(18)};
        pages.Items.Add(new TabItem { Header="Startup", Content=new ScrollViewer{Content=startup,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});
        startup.Children.Add(new TextBlock { Text="Start Terminal as", Margin=new(0,8,0,4) });
        startupMode = CreateChoiceBox(new LocalizedChoice("Dropdown", "Dropdown"), new LocalizedChoice("Window", "Window"), new LocalizedChoice("Hidden", "Hidden"));
        startupMode.SelectedValue=this.options.StartupMode; startup.Children.Add(startupMode);
        startup.Children.Add(new TextBlock { Text="Dropdown shows the quake terminal. Window opens a normal detached terminal. Hidden starts in the tray. Startup mode takes effect next launch.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,12)});
        windowsNotifications = new CheckBox { Content="Enable Windows notifications for background attention", IsChecked=this.options.WindowsNotifications, Margin=new(0,8,0,0)};
        notifyStart = new CheckBox { Content="Notify when Terminal starts", IsChecked=this.options.NotifyOnStart, Margin=new(0,8,0,0)};
        // The start notification box is enabled only while Windows notifications are checked. Its
        // checked state is still read on save even while it is disabled.
        notifyStart.SetBinding(IsEnabledProperty, new Binding("IsChecked") { Source = windowsNotifications });
        showHelpStart = new CheckBox { Content="Show help on startup", IsChecked=this.options.ShowHelpOnStart, Margin=new(0,8,0,0)};
        startup.Children.Add(windowsNotifications); startup.Children.Add(notifyStart); startup.Children.Add(showHelpStart);
        // The Test and Help buttons are disabled when their callbacks are null, and the
        // null-conditional calls make a click do nothing in that case.
        var test = new Button { Content="Test notification", HorizontalAlignment=HorizontalAlignment.Left, Padding=new(12,5,12,5), Margin=new(0,16,0,0), IsEnabled=testNotification!=null };
        test.Click += (_,_) => testNotification?.Invoke(); startup.Children.Add(test);
        startup.Children.Add(new TextBlock { Text="Test sends one notification even before saving. Windows notification settings and Do not disturb can suppress it.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,0)});
        var help = new Button { Content="Show help", HorizontalAlignment=HorizontalAlignment.Left, Padding=new(12,5,12,5), Margin=new(0,12,0,0), IsEnabled=showHelp!=null };
        help.Click += (_,_) => showHelp?.Invoke(); startup.Children.Add(help);

        var history = new StackPanel { Margin=new(18) };
        historyPage=new TabItem { Header="History", Content=new ScrollViewer { Content=history, VerticalScrollBarVisibility=ScrollBarVisibility.Auto } };
        pages.Items.Add(historyPage);
        history.Children.Add(new TextBlock { Text="Scrollback limit (lines, 0–1000000)", Margin=new(0,8,0,4) });
        // The text uses the invariant culture so it round-trips through the invariant parse in
        // Save and TryReadScrollbackLines. MaxLength 8 caps the input, but the range itself is
        // enforced only by those parses.
        scrollback = new TextBox { Name="ScrollbackLines", Text=this.options.ScrollbackLines.ToString(CultureInfo.InvariantCulture), MaxLength=8 };
        history.Children.Add(scrollback);
        history.Children.Add(new TextBlock { Text="Each tab keeps at most this many history rows, plus the visible screen. Oldest rows are removed when the limit is reached. Wrapped text counts as multiple rows; 0 disables history.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,12) });
        memoryEstimate=new TextBlock { Name="ScrollbackMemoryEstimate", TextWrapping=TextWrapping.Wrap };
        history.Children.Add(memoryEstimate);
        history.Children.Add(new TextBlock { Text="Estimate for a full buffer in one tab. Memory grows as output arrives. Multiply by the number of full tabs; the shell and WebView2 use additional memory. Unicode sequences, attributes and resizing can increase usage beyond this estimate.", TextWrapping=TextWrapping.Wrap, Margin=new(0,12,0,0)});
        history.Children.Add(new TextBlock { Text="Saving a lower limit immediately removes the oldest excess history in all tabs. Removed history cannot be restored by raising the limit.", TextWrapping=TextWrapping.Wrap, Margin=new(0,12,0,0)});
        // Typing refreshes the estimate immediately; the timer below covers changes to the
        // terminal size while the text stays the same.
        scrollback.TextChanged += (_, _) => UpdateMemoryEstimate();
        estimateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Recomputing only while History is selected avoids work for a page the user cannot see.
        estimateTimer.Tick += (_, _) => { if (historyPage.IsSelected) UpdateMemoryEstimate(); };
        // Stopping on Closed keeps the timer from firing after the dialog is gone.
        Loaded += (_, _) => estimateTimer.Start(); Closed += (_, _) => estimateTimer.Stop();
        // Fills the estimate text before the window is first shown.
        UpdateMemoryEstimate();

        keyboardPanel.Children.Add(new TextBlock { Text = "Use shortcuts such as Ctrl+Shift+O or Ctrl+Alt+T. Ctrl+` uses the physical key below Escape across keyboard layouts. Other shortcuts use Windows key mappings.", TextWrapping = TextWrapping.Wrap });
        toggleKey = AddShortcutBox("Show/hide dropdown (global)", this.options.ToggleShortcut);
        optionsKey = AddShortcutBox("Open Options (while Terminal is focused)", this.options.OptionsShortcut);
        newAdministratorKey = AddShortcutBox("New Administrator tab", this.options.NewAdministratorTabShortcut);
        newAdministratorWindowKey = AddShortcutBox("New Administrator window", this.options.NewAdministratorWindowShortcut);
        keyboardPanel.Children.Add(new TextBlock { Text = "Click modifiers apply to + and profile selection. Enter modifiers such as Ctrl, Ctrl+Shift, or Alt; the two combinations must be different.", TextWrapping = TextWrapping.Wrap, Margin = new(0,12,0,0) });
        administratorTabClick = AddShortcutBox("Administrator tab (modifiers + click)", this.options.AdministratorTabClickModifiers);
        administratorWindowClick = AddShortcutBox("Administrator window (modifiers + click)", this.options.AdministratorWindowClickModifiers);
        previousKey = AddShortcutBox("Select previous tab", this.options.PreviousTabShortcut);
        nextKey = AddShortcutBox("Select next tab", this.options.NextTabShortcut);
        moveLeftKey = AddShortcutBox("Move tab left", this.options.MoveTabLeftShortcut);
        moveRightKey = AddShortcutBox("Move tab right", this.options.MoveTabRightShortcut);
        previewText = new TextBlock { Text = "PS C:\\Users\\you> Get-Date\nTuesday, September 15\nReady for your next command", TextWrapping = TextWrapping.Wrap };
        preview = new Border { Padding = new Thickness(14), Margin = new(0,16,0,8), Child = previewText };
        // The box is editable, so Text may hold a family that is not among the installed fonts.
        // Save trims it, and IsAppearanceValid decides whether it is accepted.
        AddSectionLabel("Font family"); font = new ComboBox { IsEditable = true, ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(f => f).ToArray(), Text = this.options.FontFamily }; appearancePanel.Children.Add(font);
        AddSectionLabel("Font size (8–48 px)"); fontSize = new Slider { Minimum=8,Maximum=48,TickFrequency=1,IsSnapToTickEnabled=true,Value=this.options.FontSize }; appearancePanel.Children.Add(fontSize);
        var fontSizeText = new TextBlock(); fontSizeText.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = fontSize, StringFormat = "{0:0} px" }); appearancePanel.Children.Add(fontSizeText);
        AddSectionLabel("Font weight"); fontWeight = CreateChoiceBox(new LocalizedChoice("normal", "Normal"),
            new LocalizedChoice("bold", "Bold")); fontWeight.SelectedValue=this.options.FontWeight; appearancePanel.Children.Add(fontWeight);
        background = AddColorPicker("Background (#RRGGBB)", this.options.Background);
        AddSectionLabel("Background opacity");
        // The value runs from 0 to 100 in steps of 5. UpdatePreview divides it by 100 to get a
        // brush opacity.
        backgroundOpacity = new Slider { Name="BackgroundOpacity", Minimum=0, Maximum=100, TickFrequency=5, IsSnapToTickEnabled=true, Value=this.options.BackgroundOpacity };
        appearancePanel.Children.Add(backgroundOpacity);
        var opacityText = new TextBlock(); opacityText.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = backgroundOpacity, StringFormat = "{0:0}%" }); appearancePanel.Children.Add(opacityText);
        appearancePanel.Children.Add(new TextBlock { Text="0% is transparent; 100% is opaque. Ctrl+Shift+mouse wheel changes opacity by 5% and saves it automatically. Text stays opaque.", TextWrapping=TextWrapping.Wrap, Margin=new(0,4,0,0) });
        foreground = AddColorPicker("Text color", this.options.Foreground);
        cursorColor = AddColorPicker("Cursor color", this.options.CursorColor);
        selectionColor = AddColorPicker("Selection color", this.options.SelectionColor);
        AddSectionLabel("Cursor style"); cursorStyle = CreateChoiceBox(new LocalizedChoice("block", "Block"),
            new LocalizedChoice("bar", "Bar"),
            new LocalizedChoice("underline", "Underline")); cursorStyle.SelectedValue = this.options.CursorStyle; appearancePanel.Children.Add(cursorStyle);
        blink = new CheckBox { Content = "Blink cursor", IsChecked = this.options.CursorBlink, Margin = new(0,8,0,0) }; appearancePanel.Children.Add(blink);
        AddSectionLabel("Line spacing"); lineHeight = new Slider { Minimum=1,Maximum=2,TickFrequency=.1,IsSnapToTickEnabled=true,Value=this.options.LineHeight }; appearancePanel.Children.Add(lineHeight);
        appearancePanel.Children.Add(preview);
        errorText = new TextBlock { Foreground=Brushes.Firebrick, TextWrapping=TextWrapping.Wrap }; appearancePanel.Children.Add(errorText);
        // The font box is an editable ComboBox, and TextChanged is a bubbling routed event, so
        // AddHandler on the ComboBox catches typing in its inner text box.
        background.TextChanged += (_,_) => UpdatePreview(); foreground.TextChanged += (_,_) => UpdatePreview(); font.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(delegate { UpdatePreview(); }));
        // Only background, foreground, font, size, line height, weight and opacity drive the
        // preview. Changes to the cursor and selection colors do not redraw it.
        fontSize.ValueChanged += (_,_) => UpdatePreview(); lineHeight.ValueChanged += (_,_) => UpdatePreview(); fontWeight.SelectionChanged += (_,_) => UpdatePreview();
        backgroundOpacity.ValueChanged += (_,_) => UpdatePreview();
        // Must run after fontWeight, lineHeight and backgroundOpacity exist, since UpdatePreview
        // reads all of them.
        UpdatePreview();

        // Width runs from 30 to 100 percent and height from 20 to 100 percent, both in steps of 5,
        // using the helper's percent format.
        width = AddSliderRow("Dropdown width",30,100,this.options.WidthPercent); height=AddSliderRow("Dropdown height",20,100,this.options.HeightPercent);
        width.Name="DropdownWidth"; height.Name="DropdownHeight";
        windowPanel.Children.Add(new TextBlock { Text="Drag the dropdown's right or bottom edge to resize it, or the bottom-right corner to change both. The dropdown stays centered and saves its size automatically.", TextWrapping=TextWrapping.Wrap, Margin=new(0,8,0,0) });
        animation = new CheckBox { Content="Animate dropdown", IsChecked=this.options.Animate, Margin=new(0,20,0,16)}; windowPanel.Children.Add(animation);
        // Durations run from 50 to 2000 ms in steps of 10. Both sliders are enabled only while the
        // Animate box is checked.
        down=AddSliderRow("Slide-down duration",50,2000,this.options.SlideDownMilliseconds,"{0:0} ms",10); up=AddSliderRow("Slide-up duration",50,2000,this.options.SlideUpMilliseconds,"{0:0} ms",10);
        down.SetBinding(IsEnabledProperty,new Binding("IsChecked"){Source=animation}); up.SetBinding(IsEnabledProperty,new Binding("IsChecked"){Source=animation});
        windowPanel.Children.Add(new TextBlock { Text="Lower duration = faster. Higher duration = slower.", Margin=new(0,8,0,16)});
        windowPanel.Children.Add(new TextBlock { Text="When dropdown loses focus", Margin=new(0,12,0,4) });
        focusBehavior = CreateChoiceBox(new LocalizedChoice("keep", "Keep visible above other windows"),
            new LocalizedChoice("hide", "Slide up and hide"));
        // "hide" is the second choice. Save derives HideOnFocusLoss from SelectedIndex == 1, so
        // these two choices must keep their order.
        focusBehavior.SelectedValue=this.options.HideOnFocusLoss?"hide":"keep"; windowPanel.Children.Add(focusBehavior);

        var buttons=new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Margin=new(0,12,0,0) };
        var save=new Button { Content="Save", IsDefault=true, Padding=new(16,6,16,6) };
        var cancel=new Button { Content="Cancel", IsCancel=true, Padding=new(16,6,16,6), Margin=new(8,0,0,0) };
        save.Click += (_,_) =>
        {
            // The history limit is checked first. It is the only field parsed from free text, and
            // the TerminalOptions constructor below needs an int. The range must stay equal to the
            // one in TryReadScrollbackLines, or the memory estimate would accept values that Save
            // rejects.
            if(!int.TryParse(scrollback.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out int scrollbackLines)||scrollbackLines is < 0 or > TerminalOptions.MaximumScrollbackLines)
            { pages.SelectedItem=historyPage; scrollback.Focus(); return; }
            // Arguments are positional and must follow the TerminalOptions constructor's order
            // exactly. The combo box values are cast to string from the selected
            // LocalizedChoice.Value.
            var options = new TerminalOptions(width.Value,height.Value,animation.IsChecked==true,down.Value,up.Value,font.Text.Trim(),fontSize.Value,background.Text,foreground.Text,cursorColor.Text,selectionColor.Text,(string)cursorStyle.SelectedValue!,blink.IsChecked==true,lineHeight.Value,(string)fontWeight.SelectedValue!,focusBehavior.SelectedIndex==1,toggleKey.Text.Trim(),optionsKey.Text.Trim(),previousKey.Text.Trim(),nextKey.Text.Trim(),moveLeftKey.Text.Trim(),moveRightKey.Text.Trim(),profiles.GetProfiles(),profiles.DefaultProfileId,attentionSound.IsChecked==true,(string)startupMode.SelectedValue!,windowsNotifications.IsChecked==true,notifyStart.IsChecked==true,showHelpStart.IsChecked==true,processNames.IsChecked==true,attentionIcon.IsChecked==true,newAdministratorKey.Text.Trim(),newAdministratorWindowKey.Text.Trim(),administratorTabClick.Text.Trim(),administratorWindowClick.Text.Trim(),(string)language.SelectedValue!,backgroundOpacity.Value,scrollbackLines,closeTabOnExit.IsChecked==true);
            // An invalid font or color shows its message inline on the Appearance page (index 1)
            // and leaves the dialog open.
            if(!options.IsAppearanceValid)
            {
                Localization.Bind(errorText,TextBlock.TextProperty,"Enter a font name and valid colors in #RRGGBB format.");
                pages.SelectedIndex=1; return;
            }
            // Shortcuts are reported before profiles. If both are invalid, the user sees the
            // shortcut message and the Keys page (index 3); the Profiles page (index 4) is shown
            // only when the shortcuts pass.
            if(!options.IsShortcutsValid||!options.IsProfilesValid)
            {
                System.Windows.MessageBox.Show(this,Localization.Get(!options.IsShortcutsValid?"Enter valid, distinct keyboard shortcuts and click-modifier combinations using Ctrl, Alt, Shift, or Windows.":"Each profile needs a name and executable. Select a valid default profile."),Localization.Get("Invalid options"));
                pages.SelectedIndex=!options.IsShortcutsValid?3:4; return;
            }
            // Apply runs before Save, so the running terminal takes the new settings first. If
            // either step throws one of the three caught exception types, the dialog stays open;
            // any other exception type propagates.
            try
            {
                apply(options);
                options.Save();
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Reapplies the options the dialog was opened with, so a half-applied or unsaved
                // change is rolled back in the running app.
                apply(this.options);
                System.Windows.MessageBox.Show(this,ex.Message,Localization.Get("Could not apply options"),MessageBoxButton.OK,MessageBoxImage.Error);
                return;
            }
            // Closes only when every check passed and both apply and Save completed.
            Close();
        };
        cancel.Click += (_,_) => Close();
        buttons.Children.Add(save); buttons.Children.Add(cancel);
        // Buttons are docked to the bottom and added before pages, because the DockPanel's last
        // child fills the remaining space.
        DockPanel.SetDock(buttons,Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(pages);
        // Runs after the whole visual tree is built and set as Content.
        Localization.TranslateUi(this);
    }
    /// <summary>
    /// Shows each choice's Label and maps SelectedValue to its Value. Setting SelectedValue to a
    /// string selects the choice with that Value, or nothing when none matches.
    /// </summary>
    internal static ComboBox CreateChoiceBox(params LocalizedChoice[] values)
    {
        return new ComboBox
        {
            ItemsSource = values,
            DisplayMemberPath = nameof(LocalizedChoice.Label),
            SelectedValuePath = nameof(LocalizedChoice.Value)
        };
    }
    private void AddSectionLabel(string text) => appearancePanel.Children.Add(new TextBlock { Text=text, Margin=new(0,10,0,5) });
    /// <summary>
    /// Adds a label, a text box and a "Choose…" button to the Appearance page and returns the text
    /// box for the caller to read. MaxLength 7 fits exactly "#RRGGBB".
    /// </summary>
    private TextBox AddColorPicker(string label,string value)
    {
        AddSectionLabel(label);
        var row=new DockPanel();
        var button=new Button { Content="Choose…", Padding=new(8,2,8,2), Margin=new(8,0,0,0) };
        DockPanel.SetDock(button,Dock.Right); row.Children.Add(button);
        var input = new TextBox { Text=value, MaxLength=7 };
        row.Children.Add(input); appearancePanel.Children.Add(row);
        // The dialog starts from the typed color only when it parses as a color. Its result is
        // written back as uppercase hex; for example, R 255, G 128, B 0 becomes "#FF8000".
        button.Click += delegate
        { using var dialog=new System.Windows.Forms.ColorDialog { FullOpen=true }; if(TerminalOptions.IsColor(input.Text)) dialog.Color=System.Drawing.ColorTranslator.FromHtml(input.Text); if(dialog.ShowDialog(new DialogOwner(new WindowInteropHelper(this).Handle))==System.Windows.Forms.DialogResult.OK) input.Text=$"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}"; };
        return input;
    }
    /// <summary>
    /// Each property is updated only when its input is usable, so invalid text leaves the last good
    /// value in place. Opacity is set on the background brush alone, so a slider value of 40 gives
    /// opacity 0.4 while the text stays opaque. Opacity is reapplied only when the background text
    /// is valid. Line height is size × 1.3 × spacing; for example, 14 px at 1.5 gives 27.3.
    /// </summary>
    private void UpdatePreview()
    {
        if(TerminalOptions.IsColor(background.Text)){var opacityBrush=(System.Windows.Media.Brush?)new BrushConverter().ConvertFromString(background.Text)!;opacityBrush.Opacity=backgroundOpacity.Value/100;preview.Background=opacityBrush;}
        if(TerminalOptions.IsColor(foreground.Text)) previewText.Foreground=(System.Windows.Media.Brush?)new BrushConverter().ConvertFromString(foreground.Text);
        if(!string.IsNullOrWhiteSpace(font.Text)) previewText.FontFamily=new(font.Text);
        previewText.FontSize=fontSize.Value; previewText.FontWeight=(string)fontWeight.SelectedValue=="bold"?FontWeights.Bold:FontWeights.Normal; previewText.LineHeight=fontSize.Value*1.3*lineHeight.Value;
    }
    /// <summary>
    /// Must match the range check in the Save handler. NumberStyles.Integer accepts surrounding
    /// spaces and a leading sign, so "+12" reads as 12, while "-5" and "1000001" fail.
    /// </summary>
    private bool TryReadScrollbackLines(out int value)
        => int.TryParse(scrollback.Text,NumberStyles.Integer,CultureInfo.InvariantCulture,out value)&&value is >=0 and <=TerminalOptions.MaximumScrollbackLines;

    /// <summary>
    /// Invalid text replaces the estimate with a range hint. Otherwise the format arguments come
    /// from a lambda that reads the current terminal size and calls ScrollbackMemory.Estimate with
    /// the line count.
    /// </summary>
    private void UpdateMemoryEstimate()
    {
        if(!TryReadScrollbackLines(out int lines))
        { Localization.Bind(memoryEstimate,TextBlock.TextProperty,"Enter a whole number from 0 to 1000000."); return; }
        Localization.Bind(memoryEstimate,TextBlock.TextProperty,
            "At {0:N0} history rows and {1} columns: base buffer ≈ {2:N1} MiB. Planning estimate ≈ {3:N0}–{4:N0} MiB per tab.",
            () => {
                // Uses 120 columns by 40 rows when no dimension callback was supplied.
                var (columns,rows) = terminalDimensions?.Invoke() ?? (120,40);
                var estimate = ScrollbackMemory.Estimate(lines, columns, rows);
                return new object[] { lines, columns, estimate.BaseMiB, estimate.TypicalLowMiB, estimate.TypicalHighMiB };
            });
    }
    /// <summary>
    /// Setting the value raises ValueChanged, which redraws the preview. RangeBase keeps the value
    /// within the slider's 0 to 100 range.
    /// </summary>
    internal void SetBackgroundOpacity(double value) => backgroundOpacity.Value=value;
    /// <summary>
    /// Appends a label and a text box to the Keys page and returns the text box. The box starts
    /// with the stored shortcut text.
    /// </summary>
    private TextBox AddShortcutBox(string label,string value)
    {
        keyboardPanel.Children.Add(new TextBlock { Text=label, Margin=new(0,12,0,4) });
        var box=new TextBox { Text=value };
        keyboardPanel.Children.Add(box);
        return box;
    }
    /// <summary>
    /// The defaults give a percent label and a step of 5. The duration sliders pass an "ms" format
    /// and a step of 10 instead.
    /// </summary>
    private Slider AddSliderRow(string label,double min,double max,double value,string format="{0:0}%",double step=5)
    {
        windowPanel.Children.Add(new TextBlock { Text=label, Margin=new(0,12,0,8) });
        var slider=new Slider{Minimum=min,Maximum=max,Value=value,TickFrequency=step,IsSnapToTickEnabled=true,AutoToolTipPlacement=System.Windows.Controls.Primitives.AutoToolTipPlacement.BottomRight};
        windowPanel.Children.Add(slider);
        var valueText=new TextBlock(); valueText.SetBinding(TextBlock.TextProperty,new Binding("Value"){Source=slider,StringFormat=format});
        windowPanel.Children.Add(valueText); return slider;
    }
    /// <summary>
    /// The this-qualified names target the slider fields rather than the parameters or Window's own
    /// Width and Height. Values outside 30–100 and 20–100 are held at the slider limits.
    /// </summary>
    internal void SetDropdownSize(double width,double height){this.width.Value=width;this.height.Value=height;}
}
