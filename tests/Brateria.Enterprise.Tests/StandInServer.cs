/*
 * Starts a server program with dotnet on a loopback port picked by the OS. It passes the server's
 * URL, its store folder under the given configuration section and any extra settings as arguments.
 * The constructor then blocks until the port accepts a TCP connection. Port, Url and StorePath
 * tell a test where to send requests and where the server wrote what it received. Dispose kills
 * the process if it is still running and releases it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// Starts one of the outside-server stand-ins (stubs/DossierManagerApi, SoevIngest, ElasticsearchLite, StufZknLite, ZgwLite) from its
/// build folder on a free localhost port, keeping what it receives under a folder of its own; stops it on Dispose.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly System.Diagnostics.Process _process;

    public StandInServer(string name, string section, params string[] settings)
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // the child process can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        StorePath = TestPdf.NewFolder();
        // Five levels up from the test output folder, the named project's Debug build output is
        // expected under stubs.
        var folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", name, "bin", "Debug", "net10.0"));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { name + ".dll", "--urls", Url, $"--{section}:StorePath={StorePath}" }.Concat(settings))
            start.ArgumentList.Add(argument);
        _process = System.Diagnostics.Process.Start(start)!;
        // Both streams are redirected and read asynchronously with empty handlers. Output is
        // drained and discarded, so the child does not block on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // A refused connection is retried every 100 ms until 30 seconds pass or the process
            // exits. After that the SocketException propagates out of the constructor; a
            // successful connect returns.
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public string Url => $"http://127.0.0.1:{Port}";

    public string StorePath { get; }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
            // Waits up to ten seconds for the killed process to exit before its handle is
            // released.
            _process.WaitForExit(10_000);
        }
        _process.Dispose();
    }
}
