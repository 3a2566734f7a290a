using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using AldeRex.Core;

namespace AldeRex.Licensing;

/// <summary>What a licence unlocks. Everything else stays open in the trial.</summary>
public enum Feature { Save, ImageExport, Clone, RansomwareReports }

/// <summary>What the licence server says of a purchase code that was activated before.</summary>
public enum OnlineCheck { Revoked, Valid, Unreachable }

public sealed record LicenseStatus(bool IsLicensed, string Message, string EditionName);

public sealed record ActivationResult(bool Success, string? LicenseKey, string Message);

/// <summary>Activation through the product's licence server. None of the calls throws: when no
/// server answers, the result says so.</summary>
public interface ILicenseService
{
    Task<ActivationResult> ActivateAsync(string purchaseCode, string machineId);
    Task<bool> DeactivateAsync(string purchaseCode, string machineId);
    Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId);
}

/// <summary>
/// Keeps the signed licence key of the active product (Products.Current) on disk and checks it
/// again on every load. A key is <c>KeyPrefix</c> + Base64(payload) + "." + Base64(signature), the
/// payload being the UTF-8 text "LicenseProduct|MachineId|Edition", signed with RSA PKCS#1 v1.5
/// over SHA-256 by the key that matches the product's PublicKeySpki.
/// </summary>
public sealed class LicenseManager
{
    private readonly string folder;
    private string? edition;

    public LicenseManager(string? folder = null)
    {
        this.folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldeRex", Products.Current.Id);
        MachineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.MachineName + "|" + Environment.UserName + "|" + Products.Current.LicenseProduct)))[..16];
        if (File.Exists(KeyFile) && Check(File.ReadAllText(KeyFile).Trim(), out var e) is null) edition = e;
        PurchaseCode = File.Exists(CodeFile) ? File.ReadAllText(CodeFile).Trim() : null;
    }

    private string KeyFile => Path.Combine(folder, "license.key");
    private string CodeFile => Path.Combine(folder, "purchase.code");

    public string MachineId { get; }
    public string? PurchaseCode { get; private set; }

    /// <summary>Raised when a key is activated or removed.</summary>
    public event Action? Changed;

    public LicenseStatus Status => edition is null
        ? new(false, TrialMessage, "Trial")
        : new(true, $"{Products.Current.Name} is licensed ({edition}).", edition);

    public static string TrialMessage => string.IsNullOrEmpty(Products.Current.TrialText)
        ? $"Trial version of {Products.Current.Name}: scanning and preview are free; saving needs a licence."
        : Products.Current.TrialText;

    public static string Explain(Feature feature) => feature switch
    {
        Feature.Save => "Saving recovered files needs a licence.",
        Feature.ImageExport => "Exporting a disk image needs a licence.",
        Feature.Clone => $"The trial clones at most the first 2 GiB.",
        _ => "Ransomware reports need a licence.",
    } + $" {Products.Current.Name}: {Products.Current.BuyUrl}";

    public bool Allows(Feature feature) => edition is not null;

    /// <summary>Checks and keeps the key; null on success, else why it was refused.</summary>
    public string? Activate(string signedKey)
    {
        signedKey = signedKey.Trim();
        if (Check(signedKey, out var e) is { } error) return error;
        Directory.CreateDirectory(folder);
        File.WriteAllText(KeyFile, signedKey);
        edition = e;
        Changed?.Invoke();
        return null;
    }

    public void RememberPurchaseCode(string code)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(CodeFile, code);
        PurchaseCode = code;
    }

    public void Remove()
    {
        File.Delete(KeyFile);
        File.Delete(CodeFile);
        edition = null;
        PurchaseCode = null;
        Changed?.Invoke();
    }

    private string? Check(string key, out string editionName)
    {
        editionName = "";
        var p = Products.Current;
        if (!key.StartsWith(p.KeyPrefix, StringComparison.Ordinal))
            return $"This is not a {p.Name} key: it must start with {p.KeyPrefix}.";
        var parts = key[p.KeyPrefix.Length..].Split('.');
        byte[] payload, signature;
        try
        {
            if (parts.Length != 2) throw new FormatException();
            payload = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException) { return "The key is damaged: check that it was copied whole."; }
        using var rsa = RSA.Create();
        rsa.ImportRSAPublicKey(Convert.FromBase64String(p.PublicKeySpki), out _);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return "The key's signature is not valid.";
        var fields = Encoding.UTF8.GetString(payload).Split('|');
        if (fields.Length != 3 || fields[0] != p.LicenseProduct) return $"This key is for another product, not {p.Name}.";
        if (fields[1] != MachineId) return "This key was issued for another computer.";
        editionName = fields[2];
        return null;
    }
}

/// <summary>Talks JSON to Products.Current.ActivationUrl: {action, code, machine, product} in,
/// {success, key, message, status} out.</summary>
public sealed class HttpsLicenseService(HttpClient http) : ILicenseService
{
    private sealed record Reply(bool Success, string? Key, string? Message, string? Status);

    private async Task<Reply?> PostAsync(string action, string code, string machineId)
    {
        try
        {
            using var r = await http.PostAsJsonAsync(Products.Current.ActivationUrl,
                new { action, code, machine = machineId, product = Products.Current.LicenseProduct });
            if (!r.IsSuccessStatusCode) return new(false, null, $"The licence server answered {(int)r.StatusCode}.", null);
            return await r.Content.ReadFromJsonAsync<Reply>(new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public async Task<ActivationResult> ActivateAsync(string purchaseCode, string machineId)
    {
        var r = await PostAsync("activate", purchaseCode, machineId);
        if (r is null) return new(false, null, "The licence server could not be reached; check the network or use a signed key.");
        return new(r.Success && r.Key is not null, r.Key, r.Message ?? (r.Success ? "Activated." : "Activation was refused."));
    }

    public async Task<bool> DeactivateAsync(string purchaseCode, string machineId)
        => (await PostAsync("deactivate", purchaseCode, machineId))?.Success == true;

    public async Task<OnlineCheck> ValidateAsync(string purchaseCode, string machineId)
        => await PostAsync("validate", purchaseCode, machineId) switch
        {
            null => OnlineCheck.Unreachable,
            { Status: "revoked" } => OnlineCheck.Revoked,
            _ => OnlineCheck.Valid,
        };
}
