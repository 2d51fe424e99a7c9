/*
 * Converts Base64 image data into an ImageSource and copies a whole stream into a byte array.
 */
namespace Evvilio.Providers;

public static class FileProvider
{
    public static ImageSource ImageFromBase64(string base64)
    {
        byte[] bytes = Convert.FromBase64String(base64);
        // Each load of the image opens a new MemoryStream over the same decoded bytes.
        return ImageSource.FromStream(() => new MemoryStream(bytes));
    }

    /// <summary>All of the stream, from its start.</summary>
    public static byte[] ReadToEnd(Stream stream)
    {
        if (stream.CanSeek)
            stream.Position = 0;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
