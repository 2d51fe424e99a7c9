namespace Evvilio.Helpers;

/// <summary>The colours of the current theme, from the application's resources.</summary>
public static class ThemeHelper
{
    public static Color GetColor(string key) => (Color)Application.Current.Resources[key];
}
