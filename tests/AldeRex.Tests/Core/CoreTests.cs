using System.Security.Cryptography;
using System.Text;
using AldeRex.Core;
using AldeRex.Core.Safety;
using AldeRex.Licensing;

namespace AldeRex.Tests.Core;

public class LicenseTests
{
    private static string Signed(string prefix, string payload)
    {
        using var rsa = RSA.Create(2048); // not the product's key: a signature nobody can verify
        var data = Encoding.UTF8.GetBytes(payload);
        return prefix + Convert.ToBase64String(data) + "." +
               Convert.ToBase64String(rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void Keys_are_refused_and_nothing_is_allowed_unlicensed()
    {
        using var dir = new TempDir();
        var lm = new LicenseManager(dir.Path);
        var payload = $"{Products.Current.LicenseProduct}|{lm.MachineId}|Pro";

        Assert.Contains("DRL-", lm.Activate(Signed("RAID-", payload)));               // wrong prefix
        Assert.Contains("signature", lm.Activate(Signed("DRL-", payload)));           // bad signature
        Assert.Contains("damaged", lm.Activate("DRL-not a key at all"));              // garbage
        Products.Current = Products.RaidRecovery;
        try { Assert.NotNull(new LicenseManager(dir.Path).Activate(Signed("DRL-", payload))); } // another product's key
        finally { Products.Current = Products.DataRecovery; }

        Assert.False(lm.Status.IsLicensed);
        Assert.Equal(LicenseManager.TrialMessage, lm.Status.Message);
        Assert.All(Enum.GetValues<Feature>(), f => Assert.False(lm.Allows(f)));
        Assert.False(File.Exists(dir["license.key"]));
    }

    [Fact]
    public async Task Online_activation_fails_without_a_server()
    {
        var service = new HttpsLicenseService(new HttpClient(new FailingHandler()));
        var r = await service.ActivateAsync("CODE", "M");
        Assert.False(r.Success);
        Assert.False(string.IsNullOrEmpty(r.Message));
        Assert.False(await service.DeactivateAsync("CODE", "M"));
        Assert.Equal(OnlineCheck.Unreachable, await service.ValidateAsync("CODE", "M"));
    }

    private sealed class FailingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => throw new HttpRequestException("no network");
    }
}

public class PathSafetyTests
{
    [Fact]
    public void Never_leaves_its_root_nor_returns_an_existing_path()
    {
        using var dir = new TempDir();
        var root = Path.GetFullPath(dir.Path);
        foreach (var parts in new[] { new[] { "..", "..", "etc" }, new[] { "/abs", "a/../../b" }, new[] { "C:\\x", "CON", "a. " } })
            Assert.StartsWith(root + Path.DirectorySeparatorChar, PathSafety.SafeCombine(root, parts));
        Assert.Equal("_CON.txt", PathSafety.SanitizeFileName("CON.txt"));
        Assert.Null(PathSafety.SanitizeFileName(""));

        var file = dir["a.txt"];
        Assert.Equal(file, PathSafety.UniquePath(file));
        File.WriteAllText(file, "");
        File.WriteAllText(dir["a (2).txt"], "");
        Assert.Equal(dir["a (3).txt"], PathSafety.UniquePath(file));
    }

    [Fact]
    public void Csv_cells_are_quoted_only_when_needed()
    {
        Assert.Equal("plain", CsvText.Cell("plain"));
        Assert.Equal("\"a,\"\"b\"\"\"", CsvText.Cell("a,\"b\""));
    }
}

public class CaseFolderTests
{
    [Fact]
    public void Info_and_log_survive_a_reopen()
    {
        using var dir = new TempDir();
        var c = CaseFolder.Open(dir.Path, "ADR-1");
        c.Info.CustomerName = "Ada";
        c.Save();
        c.Log.Info("scan", "started");
        c.Log.Error("scan", "bad sector");
        Assert.True(Directory.Exists(c.Reports));

        var again = CaseFolder.Open(dir.Path, "ADR-1");
        Assert.Equal("Ada", again.Info.CustomerName);
        Assert.Equal(new[] { (EvidenceLevel.Info, "started"), (EvidenceLevel.Error, "bad sector") },
            again.Log.Entries.Select(e => (e.Level, e.Message)));
        Assert.Equal(c.Root, again.Root);
    }
}
