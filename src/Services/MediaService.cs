namespace Evvilio.Services;

/// <summary>Picks a picture from the device's gallery or takes one with its camera.</summary>
public class MediaService
{
    /// <summary>The picked picture, or null when the user cancels.</summary>
    public async Task<Stream> GetMediaFromFolder()
    {
        var photo = await MediaPicker.Default.PickPhotoAsync();
        return photo == null ? null : File.OpenRead(photo.FullPath);
    }

    /// <summary>A picture taken with the camera, or null when the user cancels.</summary>
    public async Task<Stream> GetMedia()
    {
        var photo = await MediaPicker.Default.CapturePhotoAsync();
        return photo == null ? null : File.OpenRead(photo.FullPath);
    }
}
