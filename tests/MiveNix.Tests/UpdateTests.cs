using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiveNix.Core.Storage;
using MiveNix.Core.Update;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Xunit;

namespace MiveNix.Tests;

/// <summary>Updates through the stand-in update server (/update/), with a key the tests make and sign their indexes with.</summary>
public class UpdateTests(SubscriptionStandIn server) : IClassFixture<SubscriptionStandIn>
{
    static readonly AsymmetricCipherKeyPair Key = MakeKey();
    static readonly string PublicKey = Convert.ToBase64String(((ECPublicKeyParameters)Key.Public).Q.GetEncoded(false));
    readonly string _base = Path.Combine(Path.GetTempPath(), "mivenix-upd-" + Guid.NewGuid().ToString("N"));

    static AsymmetricCipherKeyPair MakeKey()
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(NistNamedCurves.GetOid("P-256"), new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    static string Sign(byte[] payload)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, Key.Private);
        using var sha = SHA256.Create();
        var rs = signer.GenerateSignature(sha.ComputeHash(payload));
        return Convert.ToBase64String(rs.SelectMany(n => BigIntegers.AsUnsignedByteArray(32, n)).ToArray());
    }

    /// <summary>Serves index.json signed with the test's key and the package setup.sh (its index hash is of <paramref name="signedPackage"/>).</summary>
    UpdateService Serve(string releases, byte[] package, byte[]? signedPackage = null, string? key = null, bool updatesOff = false)
    {
        var dir = Path.Combine(server.Data, "update", Path.GetFileName(_base));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "setup.sh"), package);
        using var sha = SHA256.Create();
        var hash = BitConverter.ToString(sha.ComputeHash(signedPackage ?? package)).Replace("-", "");
        var payload = Encoding.UTF8.GetBytes($"{{\"schema\":1,\"releases\":[{releases.Replace("HASH", hash)}]}}");
        File.WriteAllText(Path.Combine(dir, "index.json"), JsonSerializer.Serialize(new SignedIndex { Payload = Convert.ToBase64String(payload), Signature = Sign(payload) }));
        var root = new Uri(server.Serve("probe", "")).GetLeftPart(UriPartial.Authority);
        Directory.CreateDirectory(_base);
        File.WriteAllText(Path.Combine(_base, "sources.json"), $"{{\"updateUrl\":\"{root}/update/{Path.GetFileName(dir)}/index.json\"}}");
        var store = new SettingsStore(Path.Combine(_base, "data"));
        store.Update(s => s.UpdatesOff = updatesOff);
        return new UpdateService("win7", "1.0.0", _base, Path.Combine(_base, "data"), "MiveNix-Win7.exe", store, key);
    }

    const string Newer = "{\"platform\":\"win7\",\"version\":\"1.0.1\",\"notes\":\"N\",\"url\":\"setup.sh\",\"sha256\":\"HASH\"}";

    [Fact]
    public async Task NewerReleaseDownloadsWithProgressAndApplyStartsTheInstaller()
    {
        var marker = Path.Combine(_base, "installer-ran");
        // The installer the test makes writes its arguments down; the padding makes the download take several reads.
        var script = Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"$@\" > '{marker}'\nexit 0\n#" + new string('x', 300_000) + "\n");
        using var updates = Serve(Newer, script, key: PublicKey);
        var seen = new List<double>();
        updates.Changed += () => { if (updates.State.Progress is double p) lock (seen) seen.Add(p); };

        Assert.Equal("1.0.1", (await updates.CheckAsync("тест", CancellationToken.None))?.Version);
        Assert.True(await updates.DownloadAsync(updates.State.Available!));
        Assert.True(updates.State.Ready);
        Assert.Contains(seen, p => p > 0 && p < 1);

        Assert.True(updates.Apply("1.0.1", "--minimized", "тест"));
        for (var i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.Equal($"--run {Path.Combine(_base, "MiveNix-Win7.exe")} --wait {System.Diagnostics.Process.GetCurrentProcess().Id} --minimized", File.ReadAllText(marker).Trim());
    }

    [Fact]
    public async Task OlderOrEqualVersionIsNoUpdate()
    {
        using var updates = Serve("{\"platform\":\"win7\",\"version\":\"1.0.0\",\"url\":\"setup.sh\",\"sha256\":\"HASH\"},"
            + "{\"platform\":\"win7\",\"version\":\"0.9.9\",\"url\":\"setup.sh\",\"sha256\":\"HASH\"},"
            + "{\"platform\":\"linux\",\"version\":\"2.0.0\",\"url\":\"setup.sh\",\"sha256\":\"HASH\"}", [1], key: PublicKey);
        Assert.Null(await updates.CheckAsync("тест", CancellationToken.None));
        Assert.Null(updates.State.Available);
        Assert.Equal("", updates.State.Error);
        Assert.NotNull(updates.State.CheckedAt);
    }

    [Fact]
    public async Task ChangedPackageIsRefused()
    {
        using var updates = Serve(Newer, [1, 2, 3, 4], signedPackage: [1, 2, 3], key: PublicKey);
        var release = await updates.CheckAsync("тест", CancellationToken.None);
        Assert.False(await updates.DownloadAsync(release!));
        Assert.False(updates.State.Ready);
        Assert.Contains("не совпадает", updates.State.Error);
        Assert.False(updates.Apply("1.0.1", "", null));
        Assert.Empty(Directory.GetFiles(Path.Combine(_base, "data", "updates")));
    }

    [Fact]
    public void WithTheCarriedKeyTheTestIndexIsRefusedAndUpdatesOffChecksNothing()
    {
        using (var off = Serve(Newer, [1], updatesOff: true))
        {
            off.Start(() => true, _ => { });
            Thread.Sleep(1000);
            Assert.Null(off.State.CheckedAt);
            Assert.Equal("", off.State.Error);
        }
        using var updates = Serve(Newer, [1]);
        using var done = new ManualResetEventSlim();
        updates.Changed += () => { if (!updates.State.Checking && updates.State.Error.Length > 0) done.Set(); };
        updates.Start(() => true, _ => { });
        Assert.True(done.Wait(10_000));
        Assert.Null(updates.State.Available);
        Assert.Contains("подпись", updates.State.Error);
    }
}
