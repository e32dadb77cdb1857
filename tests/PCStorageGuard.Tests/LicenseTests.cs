/*
 * Checks the licence service's Free outcomes: no saved licence, a saved licence that fails
 * verification, a key the activation server refuses, and a blank key. Each test gets its own temp
 * profile from the constructor and deletes it in Dispose. The refusal test runs a local server
 * that rejects every key and points the activation endpoint at it.
 */
using System.Net;
using System.Net.Sockets;
using PCStorageGuard.App;
using PCStorageGuard.Stubs;

namespace PCStorageGuard.Tests;

/// <summary>
/// ApplicationData points at a new temporary folder for each test, so the real profile is never touched.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    private readonly TempFolder _profile = new();
    private readonly string _licensePath;

    public LicenseTests()
    {
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME. It is set here, before any
        // service is created, so every service built in these tests reads and writes under the
        // temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile.Path);
        _licensePath = Path.Combine(_profile.Path, "Fendetor", "PCStorageGuard", "commercial-license.json");
    }

    public void Dispose()
    {
        // Clears the endpoint override so that later tests use the service's default again.
        Environment.SetEnvironmentVariable("PCSG_ACTIVATION_ENDPOINT", null);
        _profile.Dispose();
    }

    [Fact]
    public void Status_is_Free_without_a_saved_license_and_with_one_that_does_not_verify()
    {
        var service = new CommercialLicenseService();
        var unlicensed = service.GetStatus();

        Directory.CreateDirectory(Path.GetDirectoryName(_licensePath)!);
        // A saved file with a signature that does not verify must still leave the edition Free,
        // with the reason in the message.
        File.WriteAllText(_licensePath, """{ "signedPayload": "eyJlZGl0aW9uIjoicHJvIn0=", "signature": "AAAA" }""");
        var saved = service.GetStatus();

        Assert.False(unlicensed.IsProActive);
        Assert.Equal("Free edition. Pro is available after paid activation.", unlicensed.Message);
        Assert.False(saved.IsProActive);
        Assert.Equal("Free", saved.Edition);
        Assert.StartsWith("Saved license is not valid: ", saved.Message);
    }

    [Fact]
    public async Task Activation_refused_by_the_server_stays_Free_and_saves_nothing()
    {
        // Binding to port 0 makes the OS pick a free port. The probe is then stopped so the local
        // server can listen on that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new RefusingLicenseServer($"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("PCSG_ACTIVATION_ENDPOINT", $"http://127.0.0.1:{port}/api/activate");
        var service = new CommercialLicenseService();

        var refused = await service.ActivateAsync("abcd-1234 efgh");
        // A whitespace-only key gets its own prompt instead of an activation failure.
        var blank = await service.ActivateAsync("   ");

        Assert.False(refused.IsProActive);
        Assert.Equal("Activation failed: The license key was not accepted.", refused.Message);
        Assert.False(File.Exists(_licensePath));
        Assert.Equal("Enter a license key to activate Pro.", blank.Message);
    }
}
