using System.Text.Json.Serialization;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace MiveNix.Core.Update;

/// <summary>Подписанный файл: полезная нагрузка и подпись к её байтам, обе в base64.</summary>
public sealed class SignedIndex
{
    [JsonPropertyName("payload")] public string? Payload { get; set; }
    [JsonPropertyName("signature")] public string? Signature { get; set; }
}

public static partial class Releases
{
    /// <summary>
    /// ECDSA P-256 с SHA-256: publicKey — несжатая точка (65 байт) в base64,
    /// подпись — r‖s по 32 байта. Любая ошибка разбора значит «не сходится».
    /// </summary>
    public static bool Verify(byte[] payload, byte[] signature, string publicKey)
    {
        try
        {
            if (signature.Length != 64) return false;
            var curve = ECNamedCurveTable.GetByName("P-256");
            var domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
            var point = curve.Curve.DecodePoint(Convert.FromBase64String(publicKey));
            var signer = new ECDsaSigner();
            signer.Init(false, new ECPublicKeyParameters(point, domain));
            byte[] hash;
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = sha.ComputeHash(payload);
            return signer.VerifySignature(hash,
                new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
        }
        catch
        {
            return false;
        }
    }
}
