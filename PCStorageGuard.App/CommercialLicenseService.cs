using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace PCStorageGuard.App;

internal sealed class CommercialLicenseService
{
    public const string StripeCheckoutUrl = "https://fendetor.com/pc-storage-guard/checkout/stripe";
    public const string PayPalCheckoutUrl = "https://fendetor.com/pc-storage-guard/checkout/paypal";
    public static string ActivationEndpoint
        => Environment.GetEnvironmentVariable("PCSG_ACTIVATION_ENDPOINT") ?? "https://fendetor.com/api/pcsg/license/activate";

    private const string ProductId = "pc_storage_guard";

    // Safe to embed as a PEM in clients. Never embed the matching private key.
    private const string PublicLicenseKeyPemBase64 = "";

    private static string PublicLicenseKeyPem
        => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(PublicLicenseKeyPemBase64));

    private static string LicenseDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fendetor", "PCStorageGuard");

    private static string LicensePath
        => Path.Combine(LicenseDirectory, "commercial-license.json");

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public CommercialLicenseStatus GetStatus()
    {
        try
        {
            if (!File.Exists(LicensePath))
            {
                return CommercialLicenseStatus.Free("Free edition. Pro is available after paid activation.");
            }

            var stored = JsonSerializer.Deserialize<StoredCommercialLicense>(File.ReadAllText(LicensePath, System.Text.Encoding.UTF8), JsonOptions);
            if (stored is null)
            {
                return CommercialLicenseStatus.Free("Saved license could not be read. Activate Pro again.");
            }

            if (!VerifySignedLicense(stored, out var payload, out var reason))
            {
                return CommercialLicenseStatus.Free("Saved license is not valid: " + reason);
            }

            return CommercialLicenseStatus.Pro(payload.Email, payload.Email is null ? "Pro edition active." : "Pro edition active for " + payload.Email + ".");
        }
        catch (Exception ex)
        {
            return CommercialLicenseStatus.Free("License check failed safely: " + ex.Message);
        }
    }

    public async Task<CommercialLicenseStatus> ActivateAsync(string licenseKey)
    {
        var normalized = NormalizeLicenseKey(licenseKey);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return CommercialLicenseStatus.Free("Enter a license key to activate Pro.");
        }

        try
        {
            var deviceId = GetDeviceId();
            var response = await Http.PostAsJsonAsync(ActivationEndpoint, new
            {
                licenseKey = normalized,
                deviceId
            }, JsonOptions);

            var raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var message = "Activation failed: " + ExtractServerError(raw);
                return CommercialLicenseStatus.Free(message);
            }

            var stored = JsonSerializer.Deserialize<StoredCommercialLicense>(raw, JsonOptions);
            if (stored is null)
            {
                return CommercialLicenseStatus.Free("Activation response was empty.");
            }

            if (!VerifySignedLicense(stored, out var payload, out var reason))
            {
                return CommercialLicenseStatus.Free("Activation response was rejected: " + reason);
            }

            Directory.CreateDirectory(LicenseDirectory);
            File.WriteAllText(LicensePath, JsonSerializer.Serialize(stored, JsonOptions), System.Text.Encoding.UTF8);
            return CommercialLicenseStatus.Pro(payload.Email, payload.Email is null ? "Pro activated successfully." : "Pro activated successfully for " + payload.Email + ".");
        }
        catch (Exception ex)
        {
            return CommercialLicenseStatus.Free("Activation failed safely: " + ex.Message);
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private static bool VerifySignedLicense(StoredCommercialLicense license, out SignedLicensePayload payload, out string reason)
    {
        payload = new SignedLicensePayload();
        reason = "unknown";

        if (string.IsNullOrWhiteSpace(license.SignedPayload))
        {
            reason = "signed payload missing";
            return false;
        }

        if (string.IsNullOrWhiteSpace(license.Signature))
        {
            reason = "signature missing";
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(PublicLicenseKeyPem);
            var data = System.Text.Encoding.UTF8.GetBytes(license.SignedPayload);
            var signature = Convert.FromBase64String(license.Signature);
            var ok = false;
            try
            {
                ok = ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch
            {
                ok = ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }

            if (!ok)
            {
                reason = "signature verification failed";
                return false;
            }

            var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(license.SignedPayload));
            var signedPayload = JsonSerializer.Deserialize<SignedLicensePayload>(decoded, JsonOptions);
            if (signedPayload is null)
            {
                reason = "signed payload could not be decoded";
                return false;
            }

            if (!string.Equals(signedPayload.Product, ProductId, StringComparison.OrdinalIgnoreCase))
            {
                reason = "wrong product";
                return false;
            }

            if (!string.Equals(signedPayload.Edition, "pro", StringComparison.OrdinalIgnoreCase))
            {
                reason = "wrong edition";
                return false;
            }

            if (!string.Equals(signedPayload.Status, "active", StringComparison.OrdinalIgnoreCase))
            {
                reason = "license is not active";
                return false;
            }

            var expectedHash = Sha256Hex(GetDeviceId());
            if (!string.Equals(signedPayload.DeviceHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                reason = "license belongs to another device";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(signedPayload.ExpiresAtUtc) &&
                DateTimeOffset.TryParse(signedPayload.ExpiresAtUtc, out var expiresAt) &&
                expiresAt < DateTimeOffset.UtcNow)
            {
                reason = "license expired";
                return false;
            }

            payload = signedPayload;
            reason = "ok";
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    private static string NormalizeLicenseKey(string value)
        => string.Join(string.Empty, (value ?? string.Empty).Trim().ToUpperInvariant().Where(ch => !char.IsWhiteSpace(ch)));

    private static string ExtractServerError(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("error", out var error)) return error.GetString() ?? "server rejected activation";
            if (doc.RootElement.TryGetProperty("message", out var message)) return message.GetString() ?? "server rejected activation";
        }
        catch
        {
        }

        return "server rejected activation";
    }

    private static string GetDeviceId()
    {
        var machineGuid = string.Empty;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
        }
        catch
        {
        }

        return Sha256Hex(string.Join("|", machineGuid, Environment.MachineName, Environment.UserName, Environment.OSVersion.VersionString));
    }

    private static string Sha256Hex(string value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();

    private sealed class StoredCommercialLicense
    {
        public string? Product { get; set; }
        public string? Edition { get; set; }
        public string? Status { get; set; }
        public string? Email { get; set; }
        public string? ExpiresAtUtc { get; set; }
        public string? SignedPayload { get; set; }
        public string? Signature { get; set; }
    }

    private sealed class SignedLicensePayload
    {
        public string? Product { get; set; }
        public string? Edition { get; set; }
        public string? Status { get; set; }
        public string? Email { get; set; }
        public string? LicenseKey { get; set; }
        public string? DeviceHash { get; set; }
        public string? IssuedAtUtc { get; set; }
        public string? ExpiresAtUtc { get; set; }
    }
}
