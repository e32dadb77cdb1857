/*
 * Keeps a time-limited support session as a small JSON file under local application data, and
 * turns a redacted preview into a zipped diagnostic bundle. GetState reads that file and deletes
 * it once expired. Enable writes a new one and Disable removes it. BuildReviewPreview and
 * ExportBundle both need an enabled session and an active Pro license. Export writes the preview
 * and a manifest into a temporary folder, zips it and removes the folder. Redact scrubs every
 * free-text value before it is shown or written.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PCStorageGuard.App;

internal sealed class SupportDiagnosticService
{
    internal const int SessionMinutes = 60;
    /// <summary>
    /// Shared by the session file and the manifest; case-insensitive names let a session file
    /// written with other casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private static readonly Regex EmailPattern = new(
        @"\b[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches from a drive letter to the end of the line, so everything after the path on that
    /// line is replaced too.
    /// </summary>
    private static readonly Regex WindowsPathPattern = new(
        @"(?i)\b[A-Z]:\\[^\r\n]*",
        RegexOptions.Compiled);

    /// <summary>
    /// Group 1 keeps the key name in the replacement, so "token: abc123" becomes "token=[REDACTED]"
    /// with the separator normalised to "=".
    /// </summary>
    private static readonly Regex SecretPattern = new(
        @"(?i)\b(api[_-]?key|secret|token|password|license[_-]?key|device[_-]?id)\b\s*[:=]\s*[^\s,;]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Any run of 24 or more of these characters counts; Redact keeps runs made only of digits.
    /// </summary>
    private static readonly Regex LongTokenPattern = new(
        @"\b[A-Za-z0-9_\-+/=]{24,}\b",
        RegexOptions.Compiled);

    private static string DiagnosticDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fendetor",
        "PCStorageGuard",
        "SupportDiagnostics");

    private static string SessionPath => Path.Combine(DiagnosticDirectory, "support-session.json");

    /// <summary>
    /// Any read or parse failure reports disabled but leaves the file in place; only a
    /// parsed-but-expired session, a null session or an unparseable expiry deletes it.
    /// </summary>
    internal SupportDiagnosticState GetState()
    {
        try
        {
            if (!File.Exists(SessionPath))
                return SupportDiagnosticState.Disabled("Support diagnostics are disabled.");

            var json = File.ReadAllText(SessionPath, Encoding.UTF8);
            var session = JsonSerializer.Deserialize<SupportSession>(json, JsonOptions);
            // A JSON body of just null deserializes to null; the expiry is the round-trip "O"
            // string that Enable wrote.
            if (session is null || !DateTimeOffset.TryParse(session.ExpiresAtUtc, out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow)
            {
                Disable();
                return SupportDiagnosticState.Disabled("The support session expired and was disabled automatically.");
            }

            return SupportDiagnosticState.Enabled(expiresAt, $"Support diagnostics are enabled until {expiresAt.LocalDateTime:g}.");
        }
        catch
        {
            return SupportDiagnosticState.Disabled("Support diagnostics are disabled.");
        }
    }

    /// <summary>
    /// Overwrites any existing session, so calling it again restarts the full window; unlike
    /// GetState and Disable, file errors propagate to the caller.
    /// </summary>
    internal SupportDiagnosticState Enable()
    {
        Directory.CreateDirectory(DiagnosticDirectory);
        // EnabledAtUtc takes a second UtcNow reading, so it can differ slightly from the start of
        // this expiry.
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(SessionMinutes);
        var session = new SupportSession
        {
            EnabledAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            ExpiresAtUtc = expiresAt.ToString("O")
        };
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(session, JsonOptions), Encoding.UTF8);
        return SupportDiagnosticState.Enabled(expiresAt, $"Support diagnostics are enabled for {SessionMinutes} minutes.");
    }

    /// <summary>
    /// A failed delete is swallowed and the method still reports disabled, so the file may outlive
    /// this call.
    /// </summary>
    internal SupportDiagnosticState Disable()
    {
        try
        {
            if (File.Exists(SessionPath))
                File.Delete(SessionPath);
        }
        catch
        {
        }
        return SupportDiagnosticState.Disabled("Support diagnostics are disabled.");
    }

    /// <summary>
    /// Checks the session before the license, so an expired session wins when both fail.
    /// </summary>
    internal string BuildReviewPreview(CommercialLicenseStatus licenseStatus)
    {
        var state = GetState();
        if (!state.IsEnabled)
            throw new InvalidOperationException("Enable the time-limited support session first.");

        if (!licenseStatus.IsProActive)
            throw new InvalidOperationException("Support diagnostics require an activated Pro license.");

        // Only edition and runtime facts are gathered; the privacy lines are fixed text. The first
        // line is the header ExportBundle later checks for.
        var lines = new[]
        {
            "PC Storage Guard - Privacy-Safe Diagnostic Preview",
            $"Generated UTC: {DateTimeOffset.UtcNow:O}",
            $"Support session expires UTC: {state.ExpiresAtUtc:O}",
            "",
            "Application",
            "Edition: " + Redact(licenseStatus.Edition),
            "License active: Yes",
            "",
            "Runtime",
            "Operating system: " + Redact(RuntimeInformation.OSDescription),
            $"OS architecture: {RuntimeInformation.OSArchitecture}",
            $"Process architecture: {RuntimeInformation.ProcessArchitecture}",
            ".NET runtime: " + Redact(RuntimeInformation.FrameworkDescription),
            $"64-bit operating system: {Environment.Is64BitOperatingSystem}",
            $"64-bit process: {Environment.Is64BitProcess}",
            $"Processor count: {Environment.ProcessorCount}",
            "",
            "Privacy exclusions",
            "License key: Not collected",
            "Signed license payload: Not collected",
            "Device identifier: Not collected",
            "Email address: Not collected",
            "Windows username: Not collected",
            "Computer name: Not collected",
            "Scanned file names: Not collected",
            "Scanned file paths: Not collected",
            "File contents: Not collected",
            "Environment variables: Not collected",
            "",
            "Review this preview before exporting it."
        };

        return string.Join(Environment.NewLine, lines);
    }

    internal string ExportBundle(string reviewedPreview, CommercialLicenseStatus licenseStatus)
    {
        var state = GetState();
        if (!state.IsEnabled)
            throw new InvalidOperationException("The support session is disabled or expired.");

        if (!licenseStatus.IsProActive)
            throw new InvalidOperationException("Support diagnostics require an activated Pro license.");

        // Only the header prefix is checked, so the rest may have been edited; that is why the
        // whole text is redacted again when written.
        if (!reviewedPreview.StartsWith("PC Storage Guard - Privacy-Safe Diagnostic Preview", StringComparison.Ordinal))
            throw new InvalidOperationException("Generate and review the diagnostic preview before exporting.");

        Directory.CreateDirectory(DiagnosticDirectory);
        // Names resolve to the second, so two exports in the same second share a folder and zip
        // path.
        var bundleName = $"pcsg-diagnostic-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}";
        var bundleDirectory = Path.Combine(DiagnosticDirectory, bundleName);
        var zipPath = Path.Combine(DiagnosticDirectory, bundleName + ".zip");

        // CreateDirectory succeeds on an existing folder, so a leftover folder of the same name is
        // reused.
        Directory.CreateDirectory(bundleDirectory);
        try
        {
            File.WriteAllText(Path.Combine(bundleDirectory, "diagnostic-preview.txt"), Redact(reviewedPreview), Encoding.UTF8);
            var manifest = new
            {
                schema = "pcsg-support-diagnostic-v1",
                generatedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                sessionExpiresAtUtc = state.ExpiresAtUtc?.ToString("O"),
                privacy = new
                {
                    includedLicenseKey = false,
                    includedSignedLicensePayload = false,
                    includedDeviceIdentifier = false,
                    includedEmailAddress = false,
                    includedWindowsUsername = false,
                    includedComputerName = false,
                    includedScannedFileNames = false,
                    includedRawFilePaths = false,
                    includedFileContents = false,
                    includedEnvironmentVariables = false
                },
                files = new[] { "diagnostic-preview.txt", "manifest.json" }
            };
            File.WriteAllText(Path.Combine(bundleDirectory, "manifest.json"), JsonSerializer.Serialize(manifest, JsonOptions), Encoding.UTF8);

            // ZipFile.CreateFromDirectory fails if the target exists, so an earlier zip with this
            // name is replaced.
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            // Without the base directory the two files sit at the zip root.
            ZipFile.CreateFromDirectory(bundleDirectory, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            return zipPath;
        }
        finally
        {
            // Runs on success and failure alike, so only the zip survives a successful export.
            if (Directory.Exists(bundleDirectory))
                Directory.Delete(bundleDirectory, recursive: true);
        }
    }

    /// <summary>
    /// The count adds zips and leftover bundle folders together; a delete failure throws before any
    /// count is returned. The session file does not match either pattern and is kept.
    /// </summary>
    internal int DeleteGeneratedBundles()
    {
        if (!Directory.Exists(DiagnosticDirectory))
            return 0;

        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(DiagnosticDirectory, "pcsg-diagnostic-*.zip", SearchOption.TopDirectoryOnly))
        {
            File.Delete(file);
            deleted++;
        }

        foreach (var directory in Directory.EnumerateDirectories(DiagnosticDirectory, "pcsg-diagnostic-*", SearchOption.TopDirectoryOnly))
        {
            Directory.Delete(directory, recursive: true);
            deleted++;
        }

        return deleted;
    }

    /// <summary>
    /// Order matters: secrets are handled first so the key name survives, and emails before paths
    /// and long tokens so an address is not partly eaten by them. A 24-letter run like
    /// "abcdefghijklmnopqrstuvwx" becomes [REDACTED_TOKEN], while "123456789012345678901234" stays.
    /// </summary>
    internal static string Redact(string? value)
    {
        var text = value ?? string.Empty;
        text = SecretPattern.Replace(text, "$1=[REDACTED]");
        text = EmailPattern.Replace(text, "[REDACTED_EMAIL]");
        text = WindowsPathPattern.Replace(text, "[REDACTED_PATH]");
        text = LongTokenPattern.Replace(text, match => match.Value.All(char.IsDigit) ? match.Value : "[REDACTED_TOKEN]");
        // Plain substring replacement with no word boundary, so a short user or machine name is
        // also replaced inside unrelated words.
        if (!string.IsNullOrWhiteSpace(Environment.UserName))
            text = text.Replace(Environment.UserName, "[REDACTED_USER]", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(Environment.MachineName))
            text = text.Replace(Environment.MachineName, "[REDACTED_COMPUTER]", StringComparison.OrdinalIgnoreCase);
        return text;
    }

    /// <summary>
    /// Times are kept as "O"-format strings and parsed in GetState.
    /// </summary>
    private sealed class SupportSession
    {
        public string? EnabledAtUtc { get; set; }
        public string? ExpiresAtUtc { get; set; }
    }
}

/// <summary>
/// Disabled always carries a null expiry, and Enabled always carries the expiry it is given.
/// </summary>
internal sealed record SupportDiagnosticState(bool IsEnabled, DateTimeOffset? ExpiresAtUtc, string Message)
{
    internal static SupportDiagnosticState Disabled(string message) => new(false, null, message);
    internal static SupportDiagnosticState Enabled(DateTimeOffset expiresAtUtc, string message) => new(true, expiresAtUtc, message);
}
