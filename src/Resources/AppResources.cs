using System.Globalization;
using System.Resources;

namespace Evvilio.Resources;

/// <summary>
/// The app's texts: AppResources.resx (English, the neutral language) and AppResources.es.resx
/// (Spanish, in the es satellite assembly), embedded as Evvilio.Resources.AppResources.
/// </summary>
public class AppResources
{
    static ResourceManager resourceMan;

    public static ResourceManager ResourceManager =>
        resourceMan ??= new ResourceManager("Evvilio.Resources.AppResources", typeof(AppResources).Assembly);

    /// <summary>
    /// The culture chosen in the settings (App sets it at start).
    /// </summary>
    public static CultureInfo Culture { get; set; }
}
