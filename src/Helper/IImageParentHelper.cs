namespace Evvilio.Helper;

/// <summary>A page's view model that receives the picture edited in ImageEditorPage or taken in CameraPage.</summary>
public interface IImageParentHelper
{
    void ImageEditResult(Stream stream);
}
