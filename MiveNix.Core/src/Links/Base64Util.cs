namespace MiveNix.Core.Links;

public static class Base64Util
{
    /// <summary>Decode base64 that may be standard or URL-safe, padded or not,
    /// possibly wrapped across lines. Returns null if nothing decodes.</summary>
    public static byte[]? DecodeLenient(string value)
    {
        var stripped = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Empty or whitespace-only input returns null instead of an empty array.
        if (stripped.Length == 0)
            return null;

        // Padding makes the length a multiple of 4. For example, 6 chars gets "==" and 8 chars
        // gets nothing. A length of 1 mod 4 gets "===" and fails both attempts below.
        var padded = stripped + new string('=', (4 - stripped.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
        }

        try
        {
            // The URL-safe alphabet is tried only after standard decoding fails.
            return Convert.FromBase64String(padded.Replace('-', '+').Replace('_', '/'));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string? DecodeToString(string value)
    {
        var bytes = DecodeLenient(value);
        return bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }
}
