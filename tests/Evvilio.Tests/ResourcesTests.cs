/*
 * Checks that resource keys resolve to English or Spanish text, both through the helper lookup
 * used from code and through the XAML markup extension. Each lookup runs inside a temporary
 * culture that is put back afterwards. One test scans every .cs and .xaml file under src for the
 * keys those two call forms use, and requires each key to exist in both the neutral and the
 * Spanish resource set.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Evvilio.Helper;
using Evvilio.Resources;

namespace Evvilio.Tests;

public class ResourcesTests
{
    /// <summary>
    /// Sets both the UI and the formatting culture, runs the read, then restores both originals in
    /// finally, so a failed assertion cannot leave a changed culture behind for later tests.
    /// </summary>
    static string InCulture(string culture, Func<string> read)
    {
        var ui = CultureInfo.CurrentUICulture;
        var current = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = new CultureInfo(culture);
            return read();
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
            CultureInfo.CurrentCulture = current;
        }
    }

    /// <summary>
    /// Uses the markup extension the way XAML does, with a null service provider, and casts its
    /// result to a string.
    /// </summary>
    static string Translate(string key) => (string)new TranslateExtension { Text = key }.ProvideValue(null);

    [Fact]
    public void CsKey_ResolvesInEnglishAndSpanish_SpeechInTheAppLanguage()
    {
        Assert.Equal("Drivers", InCulture("en-US", () => ResourceManagerHelper.GetTranslation("DriversPage_Title")));
        Assert.Equal("Pilotos", InCulture("es-ES", () => ResourceManagerHelper.GetTranslation("DriversPage_Title")));
        Assert.Equal("Error", InCulture("es-ES", () => ResourceManagerHelper.GetTranslation("General_Error")));

        // With true as the second argument, the result follows GlobalSettings.Language rather than
        // the thread culture: an en-US thread still gets the Spanish text here. The setting is
        // restored in finally.
        string language = Evvilio.Clases.GlobalSettings.Language;
        try
        {
            Evvilio.Clases.GlobalSettings.Language = "es-ES";
            Assert.Equal("Última vuelta", InCulture("en-US", () => ResourceManagerHelper.GetTranslation("RaceManagerViewModel_3", true)));
            // A culture name that does not exist falls back to the thread's culture.
            Evvilio.Clases.GlobalSettings.Language = "no such culture";
            Assert.Equal("Última vuelta", InCulture("es-ES", () => ResourceManagerHelper.GetTranslation("RaceManagerViewModel_3", true)));
        }
        finally
        {
            Evvilio.Clases.GlobalSettings.Language = language;
        }
    }

    [Fact]
    public void XamlKey_ResolvesInEnglishAndSpanish()
    {
        Assert.Equal("Cancel", InCulture("en-US", () => Translate("General_Cancel")));
        Assert.Equal("Cancelar", InCulture("es", () => Translate("General_Cancel")));
    }

    [Fact]
    public void Translate_MissingKeyShowsTheKey_NullTextShowsNothing()
    {
        Assert.Equal("NoSuchKey_1", InCulture("es", () => Translate("NoSuchKey_1")));
        Assert.Equal("", Translate(null));
    }

    [Fact]
    public void EveryKeyUsedInSrc_IsInBothLanguages()
    {
        string dir = AppContext.BaseDirectory;
        // Climbs from the test output folder one parent at a time until the folder holding
        // src/Evvilio.csproj is found.
        while (!File.Exists(Path.Combine(dir, "src", "Evvilio.csproj")))
            dir = Path.GetDirectoryName(dir);
        var keys = new HashSet<string>();
        foreach (string file in Directory.EnumerateFiles(Path.Combine(dir, "src"), "*.*", SearchOption.AllDirectories))
        {
            // Skips build output under obj and every file that is neither .cs nor .xaml.
            if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") || !(file.EndsWith(".cs") || file.EndsWith(".xaml")))
                continue;
            string text = File.ReadAllText(file);
            // Group 1 takes the key from GetTranslation("DriversPage_Title"), and group 2 takes it
            // from {i18n:Translate General_Cancel} or {i18n:Translate Text=General_Cancel}.
            foreach (Match m in Regex.Matches(text, @"GetTranslation\(\s*""([^""]+)""|\{i18n:Translate (?:Text=)?([^}]+)\}"))
                keys.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        }
        // tryParents is false, so the Spanish set holds only the Spanish entries and does not fall
        // back to the neutral ones, which lets a missing translation show up as null.
        var english = AppResources.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, false);
        var spanish = AppResources.ResourceManager.GetResourceSet(new CultureInfo("es"), true, false);

        // Guards against the pattern matching nothing, which would make the empty check below pass
        // trivially.
        Assert.True(keys.Count > 400);
        Assert.Empty(keys.Where(k => english.GetString(k, true) == null || spanish.GetString(k, true) == null));
    }
}
