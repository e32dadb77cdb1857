// Starts the refusing stand-in for the licence activation server; see RefusingLicenseServer.cs.
using PCStorageGuard.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var server = new RefusingLicenseServer(prefix);
Console.WriteLine($"Refusing license server listening on {prefix}; point PCSG_ACTIVATION_ENDPOINT at it. Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
