/*
 * Lets the user edit terminal profiles as mutable drafts, choose a default, and read the results
 * back through GetProfiles and DefaultProfileId. The drafts are built from
 * options.EffectiveProfiles and held in one collection that feeds both the profile list and the
 * default-profile combo box. Every form field binds two-way to the list's SelectedItem, so typing
 * changes whichever draft is selected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Terminal.App;

internal sealed class ProfilesEditor : UserControl
{
  /// <summary>
  /// One collection is the ItemsSource of both the list and the default combo box, so adding or
  /// removing a profile shows up in both at once.
  /// </summary>
  private readonly ObservableCollection<ProfileDraft> profiles;
  private readonly ComboBox defaultProfile;

  /// <summary>
  /// Returns an empty string when the combo box has no selection, for example when
  /// options.DefaultProfileId matched no profile Id.
  /// </summary>
  public string DefaultProfileId => defaultProfile.SelectedValue as string ?? "";

  /// <summary>
  /// Name, command and directory are trimmed, but arguments pass through exactly as typed; each Id
  /// is kept unchanged.
  /// </summary>
  public TerminalProfile[] GetProfiles() =>
    profiles.Select(p => new TerminalProfile(p.Id, p.Name.Trim(), p.Command.Trim(), p.Arguments, p.WorkingDirectory.Trim(), p.ShellIntegration)).ToArray();

  public ProfilesEditor(TerminalOptions options)
  {
    profiles = new ObservableCollection<ProfileDraft>(
      options.EffectiveProfiles.Select(p => new ProfileDraft(p)));
    var panel = new StackPanel { Margin = new Thickness(18) };
    var list = new ListBox { ItemsSource = profiles, DisplayMemberPath = "Name", Height = 110 };
    Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    panel.Children.Add(new TextBlock { Text = "Profiles apply to new tabs. Running sessions keep their current command.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
    panel.Children.Add(list);
    var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    var add = new Button { Content = "Add profile", Padding = new Thickness(8, 4, 8, 4) };
    var remove = new Button { Content = "Remove", Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(8, 0, 0, 0) };
    buttons.Children.Add(add); buttons.Children.Add(remove); panel.Children.Add(buttons);
    // Adds a label and a text box to the panel in call order, so the order of the calls sets the
    // form layout. The PropertyChanged trigger writes every keystroke into the selected draft.
    TextBox Field(string label, string property)
    {
      panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 12, 0, 4) });
      var box = new TextBox();
      box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("SelectedItem." + property) { Source = list, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
      panel.Children.Add(box);
      return box;
    }
    Field("Profile name", "Name");
    var command = Field("Executable (path or command on PATH)", "Command");
    var browse = new Button { Content = "Browse executable…", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
    browse.Click += delegate
    {
      var dialog = new OpenFileDialog { Filter = Localization.Get("Executable files (*.exe;*.com)|*.exe;*.com|All files|*.*") };
      // Setting command.Text flows through its binding into the selected draft's Command.
      if (dialog.ShowDialog(Window.GetWindow(this)) == true) command.Text = dialog.FileName;
    };
    panel.Children.Add(browse);
    Field("Arguments", "Arguments");
    Field("Starting directory (empty = your home; %USERPROFILE% supported)", "WorkingDirectory");
    var integration = new CheckBox { Content = "Notify on command completion (PowerShell)", Margin = new Thickness(0, 10, 0, 0) };
    integration.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding("SelectedItem.ShellIntegration") { Source = list, Mode = System.Windows.Data.BindingMode.TwoWay });
    panel.Children.Add(integration);
    panel.Children.Add(new TextBlock { Text = "Default profile for + and startup", Margin = new Thickness(0, 12, 0, 4) });
    // Selection is matched by Id, so renaming a profile keeps it as the default.
    defaultProfile = new ComboBox { ItemsSource = profiles, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = options.DefaultProfileId };
    panel.Children.Add(defaultProfile);
    panel.Children.Add(new TextBlock { Text = "Bash (WSL) requires WSL and a Linux distribution. For Git Bash, select its bash.exe and use --login -i. For a script or compound command, use an executable such as cmd.exe with /k, or PowerShell with -NoExit -Command.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
    add.Click += delegate
    {
      // A new draft gets a fresh hyphen-free GUID, runs cmd.exe, and has shell integration on.
      // Selecting it shows it in the fields right away.
      var draft = new ProfileDraft(new TerminalProfile(Guid.NewGuid().ToString("N"), Localization.Get("New profile"), "cmd.exe", "", "", true));
      profiles.Add(draft);
      list.SelectedItem = draft;
    };
    remove.Click += delegate
    {
      // At least one profile must always remain, and nothing happens when no profile is selected.
      if (profiles.Count <= 1 || list.SelectedItem is not ProfileDraft selected) return;
      profiles.Remove(selected);
      list.SelectedIndex = 0;
      // If the removed profile was the default, the combo box loses its selection and falls back
      // to the first profile.
      if (defaultProfile.SelectedItem == null) defaultProfile.SelectedIndex = 0;
    };
    // Selects the first profile so the fields start bound to a draft.
    list.SelectedIndex = 0;
  }

  /// <summary>
  /// Changes to the four text properties raise PropertyChanged, so displayed names refresh while
  /// the user types. Id and ShellIntegration raise no notification.
  /// </summary>
  private sealed class ProfileDraft(TerminalProfile profile) : INotifyPropertyChanged
  {
    public string Id { get; } = profile.Id;
    public bool ShellIntegration { get; set; } = profile.ShellIntegration;
    private string name = profile.Name;
    private string command = profile.Command;
    private string arguments = profile.Arguments;
    private string directory = profile.WorkingDirectory;
    public string Name { get => name; set { name = value; Changed(nameof(Name)); } }
    public string Command { get => command; set { command = value; Changed(nameof(Command)); } }
    public string Arguments { get => arguments; set { arguments = value; Changed(nameof(Arguments)); } }
    public string WorkingDirectory { get => directory; set { directory = value; Changed(nameof(WorkingDirectory)); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
  }
}
