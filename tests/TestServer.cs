using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace WelbeVex.Tests;

/// <summary>
/// The update server for the tests: an HttpListener on 127.0.0.1 that serves the files a test sets
/// and records the file name of every request.
/// </summary>
internal sealed class TestServer
{
    private readonly HttpListener listener = new();

    public TestServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string Url { get; }
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();
    public ConcurrentQueue<string> Requests { get; } = new();
    /// <summary>When set, the launcher download waits for it, so a test can see the screen before the end.</summary>
    public ManualResetEventSlim? DownloadGate { get; set; }

    private void Serve()
    {
        while (true)
        {
            var context = listener.GetContext();
            var name = context.Request.Url.AbsolutePath.TrimStart('/');
            Requests.Enqueue(name);
            if (name.EndsWith(".exe")) DownloadGate?.Wait();
            if (Files.TryGetValue(name, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
