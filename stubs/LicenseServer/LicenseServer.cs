// Stands in for the online licence server's trial endpoint (api/trial.php), which cannot be
// reached here. Binds http://127.0.0.1:<free port>/ only and answers every request with a
// refusal {"ok":false,"error":Refusal} (HTTP 403); it never issues or signs a licence.
// Point TrialService at it through its environment variable (the value of Url).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DordaNia.Stubs;

public sealed class LicenseServer : IDisposable
{
    public const string Refusal = "Esta computadora ya utilizó su prueba gratuita.";

    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    /// <summary>Trial endpoint of this server.</summary>
    public string Url { get; }

    public LicenseServer()
    {
        int port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"http://127.0.0.1:{port}/api/trial.php";
        _loop = Task.Run(ServeAsync);
    }

    /// <summary>A loopback port that nothing listens on at the time of the call.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { ok = false, error = Refusal }));
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream)) await reader.ReadToEndAsync();
            ctx.Response.StatusCode = 403;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = body.Length;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _loop.Wait(TimeSpan.FromSeconds(5));
    }
}
