using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TorneLix.WindowsClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdateTests {
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(3072);
    const string Hash = "5f0a8c5e2b7d41c3a9e6f0b2d4c8e1a3b5d7f9e0c2a4b6d8e1f3a5c7e9b0d2f4";

    static string Payload(string version = "0.2.0-beta.7", string hash = Hash, string bytes = "2048", string url = null) {
        url = url ?? "https://downloads.example/static/downloads/jalmelio-windows/" + version + "/TORNELIX-Windows-" + version + "-Setup.exe";
        return "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + hash + "\",\"bytes\":" + bytes +
            ",\"changes_ru\":[\"Исправления\"],\"changes_en\":[\"Fixes\"]}";
    }

    static string Envelope(byte[] payload, byte[] signed) {
        return "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" +
            Convert.ToBase64String(Key.SignData(signed, CryptoConfig.MapNameToOID("SHA256"))) + "\"}";
    }

    static string Envelope(string payload) { byte[] bytes = Encoding.UTF8.GetBytes(payload); return Envelope(bytes, bytes); }

    static UpdateRelease ParseWithKey(string envelope) {
        MethodInfo method = typeof(UpdateProtocol).GetMethod("ParseWithKey", BindingFlags.NonPublic | BindingFlags.Static);
        try { return (UpdateRelease)method.Invoke(null, new object[] { envelope, Key.ToXmlString(false) }); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    [Fact]
    public void ReadLimitedTakesItsLimitAndNoMore() {
        Assert.Equal(new string('a', 5000), UpdateProtocol.ReadLimited(new MemoryStream(Encoding.ASCII.GetBytes(new string('a', 5000))), 5000));
        Assert.Throws<IOException>(() => UpdateProtocol.ReadLimited(new MemoryStream(new byte[5001]), 5000));
    }

    [Fact]
    public void SignedMetadataParsesAndTamperingFails() {
        UpdateRelease release = ParseWithKey(Envelope(Payload()));
        Assert.Equal("0.2.0-beta.7", release.Version);
        Assert.Equal(7, release.Code);
        Assert.Equal(2048, release.Bytes);
        Assert.Equal("https://downloads.example/static/downloads/jalmelio-windows/0.2.0-beta.7/TORNELIX-Windows-0.2.0-beta.7-Setup.exe", release.Url);
        byte[] payload = Encoding.UTF8.GetBytes(Payload());
        byte[] changed = (byte[])payload.Clone();
        changed[changed.Length - 3] ^= 1;
        Assert.Throws<CryptographicException>(() => ParseWithKey(Envelope(changed, payload)));
        // The built-in key is the maker's, so a test signature never passes it.
        Assert.Throws<CryptographicException>(() => UpdateProtocol.Parse(Envelope(Payload())));
    }

    [Theory]
    [InlineData("0.2.0-beta.07", Hash, "2048", null)]
    [InlineData("0.2.0-beta.7", "ABCDEF", "2048", null)]
    [InlineData("0.2.0-beta.7", Hash, "1023", null)]
    [InlineData("0.2.0-beta.7", Hash, "2048", "https://downloads.example/other.exe")]
    public void MetadataRulesRefuseBadValues(string version, string hash, string bytes, string url) {
        Assert.Throws<IOException>(() => ParseWithKey(Envelope(Payload(version, hash, bytes, url))));
    }

    [Fact]
    public void VerifyFileRefusesWrongSizeAndHash() {
        var release = new UpdateRelease { Bytes = 4, Hash = Hash };
        Assert.Throws<IOException>(() => UpdateProtocol.VerifyFile(new MemoryStream(new byte[5]), release));
        Assert.Throws<CryptographicException>(() => UpdateProtocol.VerifyFile(new MemoryStream(new byte[4]), release));
    }

    [Fact]
    public void CacheMustBeAGuidNamedChildOfRoot() {
        var error = Assert.Throws<IOException>(() => UpdateCache.Validate(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        Assert.Equal("Invalid update cache", error.Message);
        error = Assert.Throws<IOException>(() => UpdateCache.Validate(Path.Combine(UpdateCache.Root, "cache")));
        Assert.Equal("Invalid update cache", error.Message);
    }

    [Fact]
    public void DownloadStopsAtTheCacheCheckBeforeAnyRequest() {
        bool requested = false;
        var download = new UpdateDownload(url => { requested = true; return null; });
        Assert.Throws<IOException>(() => download.Run(new UpdateRelease { Bytes = 2048, Url = "https://downloads.example/x" }, total => { }));
        Assert.False(requested);
    }
}
