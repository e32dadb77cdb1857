/*
 * Checks the support diagnostic service: a session that ends after 60 minutes or on Disable, an
 * expired session file, the session and Pro checks before a preview, and export of a redacted zip
 * followed by deletion of generated bundles. Each test gets a temp data folder and deletes it in
 * Dispose.
 */
using System.IO.Compression;
using PCStorageGuard.App;

namespace PCStorageGuard.Tests;

/// <summary>
/// LocalApplicationData points at a new temporary folder for each test, so the real profile is never touched.
/// </summary>
public sealed class SupportDiagnosticTests : IDisposable
{
    private readonly TempFolder _profile = new();
    private readonly string _diagnosticDirectory;
    private readonly SupportDiagnosticService _service = new();

    public SupportDiagnosticTests()
    {
        // On Unix, LocalApplicationData comes from XDG_DATA_HOME. _service is created by its field
        // initializer before this line runs, so these tests reach the temp folder only if the
        // service looks the folder up when called.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _profile.Path);
        _diagnosticDirectory = Path.Combine(_profile.Path, "Fendetor", "PCStorageGuard", "SupportDiagnostics");
    }

    public void Dispose() => _profile.Dispose();

    [Fact]
    public void Enable_starts_a_60_minute_session_and_Disable_ends_it()
    {
        _service.Enable();
        var enabled = _service.GetState();
        _service.Disable();

        Assert.True(enabled.IsEnabled);
        // Allows a minute of slack between the service setting the expiry and this check.
        Assert.InRange(enabled.ExpiresAtUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromMinutes(60));
        Assert.False(_service.GetState().IsEnabled);
    }

    [Fact]
    public void An_expired_session_is_disabled_and_its_file_removed()
    {
        var sessionPath = Path.Combine(_diagnosticDirectory, "support-session.json");
        Directory.CreateDirectory(_diagnosticDirectory);
        // Writes a session file whose expiry is one minute in the past, in round-trip "O" format.
        File.WriteAllText(sessionPath, $$"""{ "expiresAtUtc": "{{DateTimeOffset.UtcNow.AddMinutes(-1):O}}" }""");

        var state = _service.GetState();

        Assert.False(state.IsEnabled);
        Assert.Equal("The support session expired and was disabled automatically.", state.Message);
        Assert.False(File.Exists(sessionPath));
    }

    [Fact]
    public void Preview_needs_a_session_and_Pro()
    {
        // With Pro but no session, the session message comes first. After Enable, a Free status
        // fails the licence check.
        var withoutSession = Assert.Throws<InvalidOperationException>(
            () => _service.BuildReviewPreview(CommercialLicenseStatus.Pro(null, "Pro")));
        _service.Enable();
        var withFree = Assert.Throws<InvalidOperationException>(
            () => _service.BuildReviewPreview(CommercialLicenseStatus.Free("Free")));

        Assert.Equal("Enable the time-limited support session first.", withoutSession.Message);
        Assert.Equal("Support diagnostics require an activated Pro license.", withFree.Message);
    }

    [Fact]
    public void Export_writes_a_redacted_zip_and_Delete_removes_the_bundles()
    {
        var pro = CommercialLicenseStatus.Pro(null, "Pro");
        _service.Enable();
        // Adds an email, a Windows user path and a token pair, so export's redaction can be
        // checked on each.
        var preview = _service.BuildReviewPreview(pro)
            + "\nContact: someone@example.com\nLog: C:\\Users\\someone\\log.txt\ntoken=abc123";

        var notPreview = Assert.Throws<InvalidOperationException>(() => _service.ExportBundle("edited", pro));
        var zipPath = _service.ExportBundle(preview, pro);

        Assert.Equal("Generate and review the diagnostic preview before exporting.", notPreview.Message);
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            Assert.Equal(["diagnostic-preview.txt", "manifest.json"], zip.Entries.Select(entry => entry.FullName).Order());
            using var reader = new StreamReader(zip.GetEntry("diagnostic-preview.txt")!.Open());
            var exported = reader.ReadToEnd();
            Assert.Contains("Contact: [REDACTED_EMAIL]", exported);
            Assert.Contains("Log: [REDACTED_PATH]", exported);
            Assert.Contains("token=[REDACTED]", exported);
        }

        Directory.CreateDirectory(Path.Combine(_diagnosticDirectory, "pcsg-diagnostic-leftover"));
        // The count of 2 is the exported zip plus the leftover folder that carries the
        // generated-bundle prefix.
        Assert.Equal(2, _service.DeleteGeneratedBundles());
        Assert.False(File.Exists(zipPath));
    }
}
