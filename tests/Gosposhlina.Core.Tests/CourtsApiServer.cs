/*
 * An xUnit class fixture that runs the courts API program as a child dotnet process with the test
 * token, waits until it answers on its address, and kills the process tree on dispose. The
 * program's DLL path comes from the CourtsApiPath assembly metadata entry of the test assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Gosposhlina.Core.Tests;

/// <summary>
/// Starts the stand-in courts API (stubs/CourtsApi) on a free 127.0.0.1 port for the courts tests.
/// </summary>
public sealed class CourtsApiServer : IDisposable
{
    public const string Token = "test-token";
    private readonly Process _process;

    public CourtsApiServer()
    {
        Url = FreeLoopbackUrl();
        var dll = typeof(CourtsApiServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "CourtsApiPath").Value!;
        var start = new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", Url, "--Logging:LogLevel:Default=Warning" } };
        start.Environment["COURTS_API_TOKEN"] = Token;
        _process = Process.Start(start)!;

        using var http = new HttpClient();
        // Any HTTP answer ends the wait, including 401 from the token check. Connection failures
        // are retried every 200 ms. After 150 attempts (about 30 s), or once the process has
        // exited, the exception escapes and the fixture fails.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.GetAsync(Url).GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (attempt < 150 && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Url { get; }

    /// <summary>
    /// An address on 127.0.0.1 at a port that nothing listens on.
    /// </summary>
    public static string FreeLoopbackUrl()
    {
        // Port 0 lets the OS pick a free port. Stopping the listener at once leaves it unused,
        // though another process could still take it before the test does.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        return url;
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
