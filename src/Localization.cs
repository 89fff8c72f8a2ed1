/*
 * Provides English-to-Russian UI text for a WPF app, keyed by the English string itself. Apply
 * picks the language from a preference or the Windows UI language, updates the UI cultures, and
 * notifies listeners through the shared Current instance. Bindings made by Binding, Bind,
 * TranslateUi and the Localized markup extension watch Current.LanguageCode, so a language switch
 * re-runs Get for every bound property. LocalizedChoice raises its own Label change for list
 * items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Terminal.App;

internal sealed class Localization : INotifyPropertyChanged
{
    public static Localization Current { get; } = new();
    public string LanguageCode { get; private set; } = "en";
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? Changed;
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();
    /// <summary>
    /// The catalog maps each English source string to its Russian text. It is read once from an
    /// embedded JSON resource when the class is first used.
    /// </summary>
    private static readonly Dictionary<string, string> Russian = LoadRussian();

    private static Dictionary<string, string> LoadRussian()
    {
        using Stream stream = typeof(Localization).Assembly.GetManifestResourceStream("Terminal.App.Resources.Strings.ru.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
    internal static IReadOnlyDictionary<string, string> RussianCatalog => Russian;
    public static bool IsValidLanguage(string value) => value is "system" or "en" or "ru";
    /// <summary>
    /// Only an explicit "ru" or "en" is honoured as is. "system" or any other value follows the
    /// system language and falls back to English unless that language is Russian.
    /// </summary>
    internal static string ResolveLanguage(string preference, CultureInfo systemLanguage) => preference switch
    {
        "ru" => "ru",
        "en" => "en",
        _ => systemLanguage.TwoLetterISOLanguageName == "ru" ? "ru" : "en"
    };
    private static CultureInfo SystemLanguage()
    {
        // GetUserDefaultUILanguage returns a numeric language ID. When no .NET culture exists for
        // it, the installed UI culture is used instead.
        try { return CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()); }
        catch (CultureNotFoundException) { return CultureInfo.InstalledUICulture; }
    }
    public static void Apply(string preference)
    {
        string language = ResolveLanguage(preference, SystemLanguage());
        var culture = CultureInfo.GetCultureInfo(language);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // The cultures are set on every call, but the events fire only on a real change.
        // LanguageCode is updated before they fire, so handlers and bindings read the new value.
        if (Current.LanguageCode == language) return;
        Current.LanguageCode = language;
        Current.PropertyChanged?.Invoke(Current, new PropertyChangedEventArgs(nameof(LanguageCode)));
        Current.Changed?.Invoke(Current, EventArgs.Empty);
    }
    public static string Get(string text, params object[] arguments)
    {
        // English is the key, so a missing Russian entry or the English setting returns the input
        // unchanged.
        var value = Current.LanguageCode == "ru" && Russian.TryGetValue(text, out string? translation) ? translation : text;
        // Formatting runs only when arguments are given, so braces in plain text are left as they
        // are. For example, Get("{0} files", 3) in English gives "3 files".
        return arguments.Length == 0 ? value : string.Format(CultureInfo.CurrentUICulture, value, arguments);
    }
    /// <summary>
    /// The binding watches LanguageCode only to learn about changes. The converter ignores that
    /// value and calls Get again, re-evaluating the arguments delegate each time.
    /// </summary>
    public static Binding Binding(string text, Func<object[]>? arguments = null) => new(nameof(LanguageCode))
    {
        Source = Current, Mode = BindingMode.OneWay, Converter = new TextConverter(text, arguments)
    };
    public static void Bind(DependencyObject target, DependencyProperty property, string text, Func<object[]>? arguments = null) =>
        BindingOperations.SetBinding(target, property, Binding(text, arguments));
    public static void TranslateUi(DependencyObject root)
    {
        void Translate(DependencyProperty property)
        {
            // Properties that are already bound are skipped, so repeated walks do not replace
            // existing bindings.
            if (BindingOperations.IsDataBound(root, property)) return;
            // Only literal strings that have a catalog entry are turned into bindings. Any other
            // value stays fixed.
            if (root.GetValue(property) is string text && Russian.ContainsKey(text)) Bind(root, property, text);
        }
        if (root is Window) Translate(Window.TitleProperty);
        if (root is TextBlock) Translate(TextBlock.TextProperty);
        if (root is ContentControl) Translate(ContentControl.ContentProperty);
        if (root is HeaderedContentControl) Translate(HeaderedContentControl.HeaderProperty);
        if (root is HeaderedItemsControl) Translate(HeaderedItemsControl.HeaderProperty);
        if (root is FrameworkElement)
        {
            Translate(FrameworkElement.ToolTipProperty);
            Translate(AutomationProperties.NameProperty);
        }
        // Recurses through the logical tree, not the visual tree, so template-generated elements
        // are not visited.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) TranslateUi(child);
    }
    private sealed class TextConverter(string text, Func<object[]>? arguments) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Get(text, arguments?.Invoke() ?? []);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
public sealed class LocalizedExtension(string text) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => Localization.Binding(text).ProvideValue(serviceProvider);
}
internal sealed class LocalizedChoice : INotifyPropertyChanged
{
    private readonly string text;
    public string Value { get; }
    public string Label => Localization.Get(text);
    public event PropertyChangedEventHandler? PropertyChanged;
    public LocalizedChoice(string value, string label)
    {
        Value = value;
        text = label;
        // The weak event manager keeps the long-lived Current instance from holding each choice
        // alive.
        PropertyChangedEventManager.AddHandler(Localization.Current, LanguageChanged, nameof(Localization.LanguageCode));
    }
    private void LanguageChanged(object? sender, PropertyChangedEventArgs arguments) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
}
