/*
 * Runs an HTTP listener on a free loopback port and answers each request from a route table. The
 * constructor picks the port and starts a background loop. For every request the loop records the
 * body, looks up the exact path and replies with the stored status and body, or with 404 and an
 * empty body. Routes are read on each request, so they can be added after construction. Dispose
 * stops the listener, and that ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuickPen.App.Tests.Support;

/// <summary>
/// A loopback HTTP listener for tests: answers each path with the status and body that the test set.
/// </summary>
public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keys are compared with AbsolutePath, so matching is case-sensitive and ignores any query
    /// string.
    /// </summary>
    private readonly Dictionary<string, (int Status, string Body)> _routes = new(StringComparer.Ordinal);

    public LoopbackHttpServer()
    {
        // Binding to port 0 lets the OS choose a free port. The probe is then stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The task is discarded, so the loop runs on its own until the listener stops.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<string> RequestBodies { get; } = new();

    public void Route(string path, int status, string body) => _routes[path] = (status, body);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream))
            {
                // The lock serializes these adds with any reader that locks the same list.
                lock (RequestBodies)
                {
                    RequestBodies.Add(reader.ReadToEnd());
                }
            }

            var (status, body) = _routes.TryGetValue(context.Request.Url!.AbsolutePath, out var route) ? route : (404, string.Empty);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            // Close sends the response and ends this request before the loop waits for the next
            // one.
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
