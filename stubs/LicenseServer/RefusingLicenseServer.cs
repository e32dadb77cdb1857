// Stand-in for the licence activation server, for local runs and tests only. It listens on a
// loopback prefix and refuses every activation; it never answers with a licence.
using System.Net;
using System.Text;

namespace PCStorageGuard.Stubs;

internal sealed class RefusingLicenseServer : IDisposable
{
    private static readonly byte[] RefusalBody = Encoding.UTF8.GetBytes("{\"error\": \"The license key was not accepted.\"}");

    private readonly HttpListener _listener = new();

    public RefusingLicenseServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        try
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                await context.Request.InputStream.CopyToAsync(Stream.Null);
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(RefusalBody);
                context.Response.Close();
            }
        }
        catch (Exception) when (!_listener.IsListening)
        {
            // Disposed: the listener stopped.
        }
    }

    public void Dispose() => _listener.Close();
}
