using System.Net;
using System.Net.Sockets;

namespace Provenance.Tests.Game;

/// <summary>An HTTP server on 127.0.0.1 that answers every request with <c>answer</c>.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();

    public Uri Url { get; }

    public List<string> Asked { get; } = [];

    public LocalHttp(Action<HttpListenerRequest, HttpListenerResponse> answer)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Url = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Url.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                lock (Asked) Asked.Add(context.Request.Url!.AbsolutePath);
                answer(context.Request, context.Response);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
