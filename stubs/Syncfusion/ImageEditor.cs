// Stands in for Syncfusion.Maui.ImageEditor: SfImageEditor, which shows a picture, crops it and saves it.
// Here the picture is read from its file or stream source (ImageLoaded follows), Crop sets the crop's aspect ratio, and Save
// crops the middle of the picture to that ratio, scales it to the size asked and hands the PNG to ImageSaving (SkiaSharp).
using System.ComponentModel;
using SkiaSharp;

namespace Syncfusion.Maui.ImageEditor
{
    public class SfImageEditor : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(SfImageEditor),
                propertyChanged: (b, o, n) => _ = ((SfImageEditor)b).LoadAsync((ImageSource)n));

        public static readonly BindableProperty ShowToolbarProperty =
            BindableProperty.Create(nameof(ShowToolbar), typeof(bool), typeof(SfImageEditor), true);

        /// <summary>
        /// The names are only recorded. No toolbar is drawn here, unlike Syncfusion's editor, which
        /// shows one without the hidden items.
        /// </summary>
        private readonly HashSet<string> hiddenToolbarItems = new HashSet<string>();
        private byte[] picture;
        private double cropRatio;

        public event EventHandler<ImageSavingEventArgs> ImageSaving;

        public event EventHandler<EventArgs> ImageLoaded;

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool ShowToolbar
        {
            get => (bool)GetValue(ShowToolbarProperty);
            set => SetValue(ShowToolbarProperty, value);
        }

        public void SetToolbarItemVisibility(string itemNames, bool isVisible)
        {
            foreach (var name in itemNames.Split(','))
            {
                if (isVisible)
                {
                    hiddenToolbarItems.Remove(name.Trim());
                }
                else
                {
                    hiddenToolbarItems.Add(name.Trim());
                }
            }
        }

        /// <summary>Crops to the aspect ratio width:height.</summary>
        public void Crop(double width, double height)
        {
            cropRatio = width / height;
        }

        /// <summary>
        /// fileType, fileName and filePath are ignored and no file is written: the PNG reaches the
        /// caller only as ImageSaving's ImageStream. A handler's Cancel is not read either, whereas
        /// Syncfusion's Save stores the file and skips it when Cancel is set.
        /// </summary>
        public void Save(ImageFileType? fileType = null, string fileName = null, string filePath = null, Size? imageSize = null)
        {
            using var bitmap = SKBitmap.Decode(picture ?? throw new InvalidOperationException("No picture is loaded."));
            var area = new SKRectI(0, 0, bitmap.Width, bitmap.Height);
            if (cropRatio > 0)
            {
                int width = Math.Min(bitmap.Width, (int)(bitmap.Height * cropRatio));
                int height = Math.Min(bitmap.Height, (int)(bitmap.Width / cropRatio));
                area = SKRectI.Create((bitmap.Width - width) / 2, (bitmap.Height - height) / 2, width, height);
            }

            var size = imageSize ?? new Size(area.Width, area.Height);
            using var result = new SKBitmap((int)size.Width, (int)size.Height);
            using (var canvas = new SKCanvas(result))
            {
                canvas.DrawBitmap(bitmap, area, new SKRect(0, 0, result.Width, result.Height));
            }
            using var image = SKImage.FromBitmap(result);
            var stream = new MemoryStream(image.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            ImageSaving?.Invoke(this, new ImageSavingEventArgs(stream));
        }

        private async Task LoadAsync(ImageSource source)
        {
            picture = null;
            cropRatio = 0;
            await Task.Yield();
            using var stream = source switch
            {
                FileImageSource file => File.OpenRead(file.File),
                StreamImageSource streamSource => await streamSource.Stream(CancellationToken.None),
                _ => null
            };
            if (stream == null)
            {
                return;
            }

            using var bytes = new MemoryStream();
            await stream.CopyToAsync(bytes);
            picture = bytes.ToArray();
            ImageLoaded?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ImageSavingEventArgs : CancelEventArgs
    {
        public ImageSavingEventArgs(Stream imageStream)
        {
            ImageStream = imageStream;
        }

        public Stream ImageStream { get; }
    }

    public enum ImageFileType
    {
        Png
    }
}
