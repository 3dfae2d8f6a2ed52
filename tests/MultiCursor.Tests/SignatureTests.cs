using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MultiCursor.Windows.Engine;
using Xunit;

namespace MultiCursor.Tests;

public class SignatureTests
{
    static string Sign(ECDsa key, string text) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    [Fact]
    public void A_licence_signed_with_any_other_key_or_malformed_is_refused()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // other is a fresh random key, so this is a valid ECDSA signature, but not one made with
        // the app's key; Verify must still give null.
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"item\":\"all\",\"orderId\":\"1\",\"email\":\"a@b\"}"));
        Assert.Null(License.Verify(body + "." + Sign(other, body)));
        Assert.Null(License.Verify("not a licence"));
        // "%%%" is not base64, so the signature cannot be decoded; Verify must give null rather
        // than throw.
        Assert.Null(License.Verify(body + ".%%%"));
    }

    [Theory]
    [InlineData("0.10.0", "0.9.9", true)]
    [InlineData("0.2.0", "0.2.0", false)]
    [InlineData("0.1.9", "0.2", false)]
    [InlineData("1.0", "0.9.9.9", true)]
    public void Newer_compares_parts_as_numbers(string a, string b, bool newer) => Assert.Equal(newer, Updater.Newer(a, b));

    [Fact]
    public void Update_manifest_and_archive_are_checked_against_the_test_key()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Zip(string name, string content)
        {
            var path = Path.Combine(dir, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var w = new StreamWriter(zip.CreateEntry("MultiCursor.exe").Open());
            w.Write(content);
            return path;
        }
        // Uppercase hex SHA-256 of the bytes "new", which is what the good archive's entry holds.
        // "evil" hashes differently and gives badHash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("new")));
        var good = $"{{\"version\":\"0.2.1\",\"url\":\"https://store.example/u.zip\",\"files\":{{\"MultiCursor.exe\":\"{hash}\"}}}}";
        var old = good.Replace("0.2.1", "0.1.9");
        // TestKey changes the public key that Read checks against. The finally block resets it,
        // and the last assert shows that afterwards a signature from this key is refused again.
        Updater.TestKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        try
        {
            Assert.Equal("badSignature", Assert.Throws<Updater.Refused>(() => Updater.Read(good, Sign(forger, good), "0.2.0")).Why);
            // The signature is valid, but 0.1.9 is not newer than the running 0.2.0, so the
            // manifest is refused.
            Assert.Equal("notNewer", Assert.Throws<Updater.Refused>(() => Updater.Read(old, Sign(key, old), "0.2.0")).Why);
            var manifest = Updater.Read(good, Sign(key, good), "0.2.0");
            Assert.Equal("0.2.1", manifest.Version);

            Assert.Equal("badHash", Assert.Throws<Updater.Refused>(() => Updater.Unpack(Zip("tampered.zip", "evil"), manifest)).Why);
            var staged = Updater.Unpack(Zip("new.zip", "new"), manifest);
            Assert.Equal("new", File.ReadAllText(Path.Combine(staged, "MultiCursor.exe")));
        }
        finally { Updater.TestKey = null; }
        Assert.Equal("badSignature", Assert.Throws<Updater.Refused>(() => Updater.Read(good, Sign(key, good), "0.2.0")).Why);
    }
}
