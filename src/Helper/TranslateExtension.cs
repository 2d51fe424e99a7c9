/*
 * A XAML markup extension that treats Text as a resource key. It returns the translation for the
 * current UI culture, or the key itself when the resource has no entry.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;

using Microsoft.Maui;



using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Evvilio.Helper;

[Microsoft.Maui.Controls.ContentProperty("Text")]
public class TranslateExtension : IMarkupExtension
{
    private const string ResourceId = "Evvilio.Resources.AppResources";
    /// <summary>
    /// Lazy builds the ResourceManager once, on first use, and every instance shares it.
    /// </summary>
    static readonly Lazy<ResourceManager> resmgr = new(() => new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly));
    public string? Text { get; set; }
    public object? ProvideValue(IServiceProvider serviceProvider)
    {
        try
        {
            // A missing key gives an empty string rather than a lookup.
            if (Text == null)
                return "";

            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
            string? translation = resmgr.Value.GetString(Text, ci);

            if (translation == null)
            {
                translation = Text;
            }
            return translation;
        }
        catch (Exception ex)
        {
            // Any failure during lookup also gives an empty string, not the key.
            return string.Empty;
        }
    }
}
