/*
 * Gives tests a real HTTP endpoint on 127.0.0.1. The constructor picks a free port, starts an
 * HttpListener and launches a background loop. The loop reads each request, records it in Requests
 * and answers with the Reply from the handler, which by default refuses every route the way the
 * licence server does.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZENRATOR.Tests;

/// <summary>One request as the loopback server received it.</summary>
public sealed record RecordedRequest(string Method, string Path, NameValueCollection Headers, string Body);

/// <summary>The loopback server's answer.</summary>
public sealed record Reply(int Status, string Body = "", string? RetryAfter = null);

/// <summary>An HTTP server on 127.0.0.1 that records each request and answers through a handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    /// <summary>Answers as the licence server stand-in does: every route refused.</summary>
    public const string RefusalMessage = "This licence server refuses every request.";

    private readonly HttpListener _listener = new();
    private readonly Func<RecordedRequest, Reply> _handler;

    public LoopbackServer(Func<RecordedRequest, Reply>? handler = null)
    {
        _handler = handler ?? Refuse;
        // A TcpListener on port 0 is assigned a free port by the system. It is stopped at once so
        // the HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseAddress { get; }

    public ConcurrentQueue<RecordedRequest> Requests { get; } = new();

    /// <summary>
    /// The enrollment route gets ENROLL_QLM_SEAT_REQUIRED, and every other path gets
    /// LICENSE_REFUSED with RefusalMessage, which tests compare against client error messages.
    /// </summary>
    public static Reply Refuse(RecordedRequest request) => request.Path.EndsWith("/handshakes/enroll", StringComparison.Ordinal)
        ? new Reply(403, """{"code":"ENROLL_QLM_SEAT_REQUIRED","message":"Activate this machine in QLM first."}""")
        : new Reply(403, $$"""{"code":"LICENSE_REFUSED","message":"{{RefusalMessage}}"}""");

    private async Task ServeAsync()
    {
        // Requests are served one at a time in arrival order, so handlers holding a flag see calls
        // in sequence. Dispose closes the listener, which makes GetContextAsync throw and ends the
        // loop.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            // The body is read in full before the request is recorded, so tests can inspect Body
            // once the client's call has returned.
            var request = new RecordedRequest(
                context.Request.HttpMethod,
                context.Request.Url!.AbsolutePath,
                context.Request.Headers,
                await reader.ReadToEndAsync());
            Requests.Enqueue(request);
            var reply = _handler(request);
            context.Response.StatusCode = reply.Status;
            if (reply.RetryAfter is not null)
            {
                context.Response.Headers["Retry-After"] = reply.RetryAfter;
            }

            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
