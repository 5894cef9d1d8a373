// A plain stand-in for the remote-control relay, on loopback only. The real relay is a hosted
// service that can't be had here. This one accepts the desktop agent's WebSocket at /agent,
// answers its Hello with a Welcome, and passes frames from controller connections (/controller)
// to the agent, and the agent's replies and events back to every controller. Each WebSocket
// message holds one length-delimited Frame, as Fenrania.Remote's Framing writes it.
using System.Net;
using System.Net.WebSockets;
using Fenrania.Protocol;
using Google.Protobuf;

namespace Fenrania.Stubs.Relay;

/// <summary>Loopback relay: one agent, any number of controllers.</summary>
public sealed class RelayStandIn : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<WebSocket> _controllers = new();
    private readonly SemaphoreSlim _agentSend = new(1, 1);
    private WebSocket? _agent;

    public int Port { get; }
    public Uri AgentUri => new($"ws://127.0.0.1:{Port}/agent");
    public Uri ControllerUri => new($"ws://127.0.0.1:{Port}/controller");

    public RelayStandIn(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    /// <summary>Closes the agent's socket, as a relay restart would: without waiting for the agent's answer. The agent is expected to reconnect.</summary>
    public async Task DropAgentAsync()
    {
        var agent = _agent;
        _agent = null;
        if (agent is { State: WebSocketState.Open })
            try { await agent.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "relay restart", CancellationToken.None); }
            catch (WebSocketException) { /* the agent left first */ }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            var socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            _ = ctx.Request.Url!.AbsolutePath == "/agent" ? ServeAgentAsync(socket) : ServeControllerAsync(socket);
        }
    }

    private async Task ServeAgentAsync(WebSocket socket)
    {
        try
        {
            var hello = await ReceiveAsync(socket);
            if (hello?.PayloadCase != Frame.PayloadOneofCase.Hello) { socket.Abort(); return; }
            _agent = socket;
            await SendAsync(socket, new Frame { InReplyTo = hello.Seq, Welcome = new Welcome { ProtocolVersion = hello.Hello.ProtocolVersion } }, _agentSend);
            // Everything the agent sends after the handshake goes to the controllers.
            while (await ReceiveAsync(socket) is { } frame)
            {
                WebSocket[] controllers;
                lock (_controllers) controllers = _controllers.ToArray();
                foreach (var c in controllers)
                    try { await SendAsync(c, frame, null); } catch { }
            }
        }
        catch { }
        finally { if (_agent == socket) _agent = null; }
    }

    private async Task ServeControllerAsync(WebSocket socket)
    {
        lock (_controllers) _controllers.Add(socket);
        try
        {
            while (await ReceiveAsync(socket) is { } frame)
            {
                var agent = _agent;
                if (agent is null)
                    await SendAsync(socket, new Frame { InReplyTo = frame.Seq, Error = new Error { Code = ErrorCode.AgentOffline, Message = "No agent connected." } }, null);
                else
                    await SendAsync(agent, frame, _agentSend);
            }
        }
        catch { }
        finally { lock (_controllers) _controllers.Remove(socket); }
    }

    /// <summary>Receives one WebSocket message as a Frame (null on close): the relay's wire, for its clients too.</summary>
    public static async Task<Frame?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) break;
        }
        ms.Position = 0;
        return Frame.Parser.ParseDelimitedFrom(ms);
    }

    /// <summary>Sends one Frame as one WebSocket message, behind <paramref name="gate"/> when the socket has several senders.</summary>
    public static async Task SendAsync(WebSocket socket, Frame frame, SemaphoreSlim? gate)
    {
        using var ms = new MemoryStream();
        frame.WriteDelimitedTo(ms);
        if (gate is not null) await gate.WaitAsync();
        try { await socket.SendAsync(ms.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None); }
        finally { gate?.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        await DropAgentAsync();
        _listener.Close();
    }
}
