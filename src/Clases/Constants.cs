namespace Evvilio;

/// <summary>
/// Fixed values of the app.
/// </summary>
public static class Constants
{
    /// <summary>The picture of a car without a photo: an empty 1x1 PNG, as base64.</summary>
    public const string EmptyImage = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
}
