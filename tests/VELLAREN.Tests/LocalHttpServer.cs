/*
 * A small HTTP server for the tests, built on HttpListener at a free loopback port. A background
 * loop records each request's method, path and full body, then answers from Files by path, or with
 * DefaultStatus and an empty body. Tests fill Files and DefaultStatus before requests arrive, and
 * read Requests under its lock or through Received. Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VELLAREN.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 for the tests: answers each path from Files (else DefaultStatus with no body) and
/// keeps every request it received.
/// </summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly Dictionary<string, (int Status, string Body)> Files = new();
    public readonly List<(string Method, string Path, byte[] Body)> Requests = new();
    public int DefaultStatus = 404;
    public string Url { get; }

    public LocalHttpServer()
    {
        // A TcpListener on port 0 takes a free port from the OS; it is released, then HttpListener
        // takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // Serves one request at a time, until Close makes the pending GetContextAsync fail and
        // ends the loop.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = new MemoryStream();
                // The whole body is read before answering, so Requests always holds complete
                // bodies.
                await context.Request.InputStream.CopyToAsync(body);
                var path = context.Request.Url!.AbsolutePath;
                lock (Requests)
                    Requests.Add((context.Request.HttpMethod, path, body.ToArray()));
                // Unlisted paths get DefaultStatus, 404 unless a test changes it.
                var (status, answer) = Files.GetValueOrDefault(path, (DefaultStatus, ""));
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                context.Response.Close();
            }
        });
    }

    /// <summary>The first request received, waiting up to 10 s for it.</summary>
    public (string Method, string Path, byte[] Body) Received()
    {
        // 1000 polls 10 ms apart give about 10 s.
        for (int i = 0; i < 1000; i++)
        {
            lock (Requests)
                if (Requests.Count > 0)
                    return Requests[0];
            Thread.Sleep(10);
        }
        throw new TimeoutException("no request arrived");
    }

    public void Dispose() => listener.Close();
}
