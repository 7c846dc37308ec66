using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MiveNix.Core;
using MiveNix.Core.Dpi;
using MiveNix.Core.Recon;
using MiveNix.Core.Storage;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Xunit;

namespace MiveNix.Tests;

public class DpiTests
{
    private static readonly AppSettings On = new() { DpiDirect = true };

    /// <summary>Модуль, подписанный ключом теста (или изменённый после подписи); возвращает открытый ключ в base64.</summary>
    private static string WriteSignedModule(string dir, string checkHost, bool changedAfterSigning = false)
    {
        var payload = Encoding.UTF8.GetBytes($$$"""
            {"schema":1,"version":"2026.01.01","issued":"2026-01-01",
             "strategies":[{"id":"rec","label":"Записи","xray":{"packets":"tlshello","length":"20-40","interval":"0"},
                            "singbox":{"tls_record_fragment":true}}],
             "services":[{"id":"youtube","domains":["youtube.com",".GoogleVideo.com"],"blockQuic":true,"minMbps":0.5,
                          "checks":[{"host":"{{{checkHost}}}","path":"/videoplayback","bytes":200000}]}]}
            """);
        var keys = new ECKeyPairGenerator();
        keys.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = keys.GenerateKeyPair();
        var signer = new ECDsaSigner();
        signer.Init(true, pair.Private);
        using var sha = SHA256.Create();
        var rs = signer.GenerateSignature(sha.ComputeHash(payload));
        var signature = BigIntegers.AsUnsignedByteArray(32, rs[0]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[1])).ToArray();
        if (changedAfterSigning) payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("2026.01.01", "2026.01.02"));
        File.WriteAllText(Path.Combine(dir, DpiBypass.ModuleFileName),
            $$"""{"payload":"{{Convert.ToBase64String(payload)}}","signature":"{{Convert.ToBase64String(signature)}}"}""");
        return Convert.ToBase64String(((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false));
    }

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "dpi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void ModuleChangedAfterSigningMeansNoModuleAndNoRoutes()
    {
        var dir = TempDir();
        var dpi = new DpiBypass(dir, null, WriteSignedModule(dir, "127.0.0.1", changedAfterSigning: true));

        Assert.Null(dpi.Module());
        Assert.Equal(new DpiServiceStatus(DpiPhase.NoModule, "модуль обхода ещё не загружен — через VPN"),
            dpi.Status("youtube", On, CoreKind.SingBox, "eth:test"));
        Assert.Empty(dpi.Routes(On, CoreKind.SingBox, "eth:test"));
        Assert.StartsWith("Модуль: нет", dpi.DeveloperText(On, CoreKind.SingBox, "eth:test"));
    }

    [Fact]
    public async Task SignedModuleIsCheckedAgainstLocalServerAndRoutesYouTube()
    {
        // «YouTube» на этой машине, за «DPI»: ClientHello одной записью рвётся, дроблённый проходит.
        const CoreKind kind = CoreKind.SingBox;
        var host = $"127.{(Environment.TickCount & 0x7f) + 1}.1.9";
        var listener = new TcpListener(IPAddress.Parse(host), 443);
        listener.Start();
        var cert = SelfSigned();
        _ = Task.Run(() => Serve(listener, cert));
        var dir = TempDir();
        try
        {
            var dpi = new DpiBypass(dir, null, WriteSignedModule(dir, host));
            var verdict = await dpi.EnsureAsync(kind, force: true);

            var youtube = Assert.Single(verdict!.Services);
            Assert.Equal(("rec", false, false), (youtube.Strategy, youtube.Plain, youtube.Quic));
            var network = MiveNix.Core.Platform.NetworkKeys.Current();
            Assert.Equal(DpiPhase.Direct, dpi.Status("youtube", On, kind, network).Phase);
            var route = Assert.Single(dpi.Routes(On, kind, network));
            Assert.Equal(new[] { "youtube.com", "googlevideo.com" }, route.Domains);
            Assert.True(route.BlockQuic);
            Assert.Null(route.Xray);
            Assert.Equal("""{"tls_record_fragment":true}""", route.SingBox!.ToJsonString());
        }
        finally
        {
            listener.Stop();
        }
    }

    private static void Serve(TcpListener listener, X509Certificate2 cert)
    {
        while (true)
        {
            Socket client;
            try { client = listener.AcceptSocket(); }
            catch { return; }
            Task.Run(() =>
            {
                using var socket = client;
                var head = new byte[4096];
                int n, first;
                var until = Environment.TickCount + 3000;
                do
                {
                    n = socket.Receive(head, SocketFlags.Peek);
                    first = n >= 5 ? 5 + (head[3] << 8 | head[4]) : int.MaxValue;
                } while (n > 0 && n < first && Environment.TickCount < until);
                // Вся первая запись — ClientHello целиком: «DPI» видит имя и рвёт соединение.
                if (n <= first) return;
                using var ssl = new SslStream(new NetworkStream(socket), false);
                ssl.AuthenticateAsServer(cert);
                var request = new StringBuilder();
                var buffer = new byte[8192];
                while (!request.ToString().Contains("\r\n\r\n") && (n = ssl.Read(buffer, 0, buffer.Length)) > 0)
                    request.Append(Encoding.ASCII.GetString(buffer, 0, n));
                var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 262144\r\nConnection: close\r\n\r\n");
                ssl.Write(reply, 0, reply.Length);
                ssl.Write(new byte[262144], 0, 262144);
            });
        }
    }

    private static X509Certificate2 SelfSigned()
    {
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var pair = keys.GenerateKeyPair();
        var name = new X509Name("CN=local");
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
        generator.SetIssuerDN(name);
        generator.SetSubjectDN(name);
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
        generator.SetPublicKey(pair.Public);
        var cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("local", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(cert) });
        using var pfx = new MemoryStream();
        store.Save(pfx, "x".ToCharArray(), new SecureRandom());
        return new X509Certificate2(pfx.ToArray(), "x", X509KeyStorageFlags.Exportable);
    }
}
