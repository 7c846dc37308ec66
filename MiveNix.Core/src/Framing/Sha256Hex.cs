using System.Security.Cryptography;

namespace MiveNix.Core.Framing;

/// <summary>SHA-256 и его запись строчными шестнадцатеричными цифрами.</summary>
public static class Sha256Hex
{
    public static byte[] Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }

    public static string ToHex(byte[] bytes)
    {
        var sb = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
