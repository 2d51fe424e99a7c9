/*
 * Converts text to and from Base64 through UTF-8 bytes; decoding malformed Base64 throws
 * FormatException.
 */
using System.Text;

namespace Evvilio.Providers;

public static class CryptoProvider
{
    public static string Base64Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    public static string Base64Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));
}
