namespace Evvilio.Views.Base;

/// <summary>App-wide look settings; pages subscribe to hear of a change of theme.</summary>
public static class GeneralSettings
{
    public static event Action OnThemeChanged;
}
