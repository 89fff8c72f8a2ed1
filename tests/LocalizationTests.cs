/*
 * Checks that "system" takes Russian from a Russian culture and English from any other, that an
 * explicit language wins, and that translations keep their placeholders.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Terminal.App;
using Xunit;

namespace Terminal.Tests;

public class LocalizationTests
{
    [Fact]
    public void SystemPreferenceFollowsTheSystemLanguage()
    {
        Assert.Equal("ru", Localization.ResolveLanguage("system", CultureInfo.GetCultureInfo("ru-RU")));
        Assert.Equal("en", Localization.ResolveLanguage("system", CultureInfo.GetCultureInfo("de-DE")));
        Assert.Equal("en", Localization.ResolveLanguage("en", CultureInfo.GetCultureInfo("ru-RU")));
    }

    [Fact]
    public void RussianEntriesKeepTheirPlaceholders()
    {
        // Placeholders such as {0} or {1:N0} are sorted, so a translation may reorder them but
        // must keep each one, repeats included.
        static string[] Placeholders(string text) => [.. Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order()];
        Assert.NotEmpty(Localization.RussianCatalog);
        Assert.All(Localization.RussianCatalog, entry => Assert.Equal(Placeholders(entry.Key), Placeholders(entry.Value)));
    }
}
