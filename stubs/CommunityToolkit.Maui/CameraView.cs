// Stands in for CommunityToolkit.Maui.Camera: CameraView, the live camera view, with its flash mode and zoom.
// There is no camera here: CaptureImage takes a black frame of the view's size (PNG) and hands it over through MediaCaptured.
using CommunityToolkit.Maui.Core.Primitives;
using SkiaSharp;

namespace CommunityToolkit.Maui.Views
{
    public class CameraView : View
    {
        public static readonly BindableProperty CameraFlashModeProperty =
            BindableProperty.Create(nameof(CameraFlashMode), typeof(CameraFlashMode), typeof(CameraView), CameraFlashMode.Off);

        public static readonly BindableProperty ZoomFactorProperty =
            BindableProperty.Create(nameof(ZoomFactor), typeof(float), typeof(CameraView), 1.0f);

        public event EventHandler<MediaCapturedEventArgs> MediaCaptured;

        public CameraFlashMode CameraFlashMode
        {
            get => (CameraFlashMode)GetValue(CameraFlashModeProperty);
            set => SetValue(CameraFlashModeProperty, value);
        }

        public float ZoomFactor
        {
            get => (float)GetValue(ZoomFactorProperty);
            set => SetValue(ZoomFactorProperty, value);
        }

        public Task CaptureImage(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A view that has not been measured yet, with Width or Height not above zero, gets a
            // 640x480 frame; the toolkit's CameraView takes its picture from the device camera
            // instead.
            int width = Width > 0 ? (int)Width : 640;
            int height = Height > 0 ? (int)Height : 480;
            using var bitmap = new SKBitmap(width, height);
            bitmap.Erase(SKColors.Black);
            using var image = SKImage.FromBitmap(bitmap);
            var media = new MemoryStream(image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            MediaCaptured?.Invoke(this, new MediaCapturedEventArgs(media));
            return Task.CompletedTask;
        }
    }

    public class MediaCapturedEventArgs : EventArgs
    {
        public MediaCapturedEventArgs(Stream media)
        {
            Media = media;
        }

        public Stream Media { get; }
    }
}

namespace CommunityToolkit.Maui.Core.Primitives
{
    public enum CameraFlashMode
    {
        Off,
        On,
        Auto
    }
}
