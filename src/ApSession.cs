using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoulstoneAP;

/// <summary>
/// A long-lived websocket session to an Archipelago server. Runs on a background thread; the
/// game thread only interacts through the two thread-safe queues below.
/// </summary>
internal sealed class ApSession
{
    private readonly ConcurrentQueue<string> _incoming = new();
    private readonly ConcurrentQueue<string> _outgoing = new();

    // Plain fields rather than properties, so the game thread reads them directly.
    public volatile string Status = "Not connected";
    public volatile string Address = "";
    public volatile bool Connected;

    // When the next automatic reconnection will happen, as a UTC DateTime tick value; 0 while
    // connecting or disconnected for good. Plain long read with Interlocked so the game
    // thread's per-frame poll of the countdown is a direct managed call.
    private long _retryAtTicks;

    /// <summary>Whole seconds until the next automatic retry; 0 unless the sleep is underway.</summary>
    public int RetrySeconds
    {
        get
        {
            // Zero or below means no retry is scheduled, which covers connecting, connected and
            // stopped.
            var ticks = Interlocked.Read(ref _retryAtTicks);
            if (ticks <= 0) return 0;
            // Rounded up so the countdown never shows 0 while waiting: 4.2s left reads as 5. A
            // deadline already passed reads as 0.
            var left = new TimeSpan(ticks - DateTime.UtcNow.Ticks).TotalSeconds;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }
    }

    public ConcurrentQueue<string> Incoming => _incoming;
    public ConcurrentQueue<string> Outgoing => _outgoing;
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    private CancellationTokenSource? _cts;

    public void Start(string host, int port, string slot, string password)
    {
        // Cancels any earlier session's token first, so its loop winds down instead of sharing the
        // queues with the new one.
        Stop();
        // Kept in a local so the task keeps this session's token even after a later Start or Stop
        // replaces _cts.
        var cts = new CancellationTokenSource();
        _cts = cts;
        Connected = false;
        Address = $"{host}:{port}";
        Interlocked.Exchange(ref _retryAtTicks, 0);
        Status = $"Connecting to {host}:{port}...";

        // Fire and forget; the task publishes status and pushes messages into the queues.
        _ = Task.Run(() => RunAsync(host, port, slot, password, cts.Token));
    }

    public void Stop()
    {
        var cts = _cts;
        _cts = null;
        Connected = false;
        Interlocked.Exchange(ref _retryAtTicks, 0);
        // Exceptions from Cancel are swallowed so Stop always finishes resetting Status.
        try { cts?.Cancel(); } catch { /* ignore */ }
        Status = "Not connected";
    }

    public void Send(string json)
    {
        // Null messages are dropped; everything else is sent in queue order.
        if (json != null) _outgoing.Enqueue(json);
    }

    /// <summary>
    /// The scheme to try first for a host: plain ws:// for anything local-looking, since wss has
    /// no certificate there and the server just hangs up on the handshake. Public hosts go
    /// wss-first and fall back while the session is being found.
    /// </summary>
    private static string[] SchemesFor(string host)
    {
        // This is a plain prefix match on the entered text. A hostname that resolves to a local
        // address still goes wss-first.
        bool local = host == "localhost" || host == "127.0.0.1" || host == "::1" || host == "[::1]"
            || host.StartsWith("192.168.", StringComparison.Ordinal)
            || host.StartsWith("10.", StringComparison.Ordinal)
            || host.StartsWith("172.", StringComparison.Ordinal);
        return local ? new[] { "ws", "wss" } : new[] { "wss", "ws" };
    }

    private async Task RunAsync(string host, int port, string slot, string password, CancellationToken token)
    {
        // Outer loop reconnects forever with a fixed 5s backoff, so the connection can still
        // happen after the address was entered in the menu.
        while (!token.IsCancellationRequested)
        {
            foreach (var scheme in SchemesFor(host))
            {
                // Each scheme is tried with compression first and then without it.
                bool reached = false;
                // A new ClientWebSocket is made for each attempt, because one instance can only be
                // connected once.
                foreach (var compress in new[] { true, false })
                using (var socket = new ClientWebSocket())
                {
                    try
                    {
                        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                        if (compress)
                        {
                            socket.Options.DangerousDeflateOptions = new WebSocketDeflateOptions
                            {
                                ClientMaxWindowBits = 11,
                                ServerMaxWindowBits = 11,
                            };
                        }
                        Status = $"Connecting to {scheme}://{host}:{port}...";
                        await socket.ConnectAsync(new Uri($"{scheme}://{host}:{port}"), token).ConfigureAwait(false);
                        // Set only once the handshake succeeds. After that, no other scheme is
                        // tried, and the outer loop's 5s wait follows even if the session later
                        // fails.
                        reached = true;
                        Connected = true;
                        Status = "Connected, joining slot...";
                        // Sending runs alongside receiving. It stops on cancellation or as soon as
                        // the socket leaves the Open state.
                        var sender = Task.Run(() => SendLoopAsync(socket, token), token);
                        await ReceiveLoopAsync(socket, token).ConfigureAwait(false);
                        await sender.ConfigureAwait(false);
                        // After a session that ended without error, the no-compression attempt is
                        // skipped.
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        // Raced with the game quitting: propagate so the task ends cancelled
                        // rather than faulted, and the unobserved-exception path stays silent.
                        token.ThrowIfCancellationRequested();
                        // Reached only when the cancellation did not come from this session's
                        // token. The session then ends without retrying.
                        return;
                    }
                    catch (Exception e)
                    {
                        Status = $"Error ({scheme}{(compress ? " + compression" : "")}): {e.Message}";
                        // Only a compressed attempt that never connected falls through to the
                        // uncompressed one. A failure without compression moves on to the next
                        // scheme, and a session that was reached waits 5s in the outer loop.
                        if (compress && !reached) continue;   // retry the same scheme without compression
                        break;
                    }
                    finally
                    {
                        // Runs after every attempt, including a normal close, so Connected is true
                        // only while a socket is live.
                        Connected = false;
                    }
                }
                if (reached || token.IsCancellationRequested) break;
            }

            if (token.IsCancellationRequested) break;
            Status = "Disconnected - retrying in 5s";
            // The deadline is published before the sleep so RetrySeconds counts down 5..1 during
            // it.
            Interlocked.Exchange(ref _retryAtTicks, DateTime.UtcNow.AddSeconds(5).Ticks);
            try { await Task.Delay(5000, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Cleared on waking so the countdown reads 0 while the next connect is in progress.
            Interlocked.Exchange(ref _retryAtTicks, 0);
        }
        // A later Start owns the status and the deadline once it has replaced this token.
        if (_cts?.Token != token) return;
        Interlocked.Exchange(ref _retryAtTicks, 0);
        Status = "Not connected";
    }

    private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        // AP client messages are batches ("a packet is a list of commands"), one Send per message.
        try
        {
            while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // Each queued string goes out as one complete text frame. When the queue is empty,
                // the loop polls every 40ms.
                if (_outgoing.TryDequeue(out var json))
                {
                    var bytes = Encoding.UTF8.GetBytes(json);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
                }
                else
                {
                    await Task.Delay(40, token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception e) { Status = $"Send error: {e.Message}"; }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
    {
        // Messages can run to tens of KB, so the buffer is sized for that, not for small JSON.
        var buffer = new byte[65536];
        var builder = new StringBuilder();
        // The decoder is stateful, so a UTF-8 sequence split across two reads is completed on the
        // next read and flushed at end of message.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized with GetMaxCharCount so one full buffer, plus any bytes carried over from the
        // previous read, always fits.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
            // A close frame ends the session normally, and RunAsync then waits and reconnects.
            if (result.MessageType == WebSocketMessageType.Close) break;
            int count = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
            builder.Append(chars, 0, count);
            if (result.EndOfMessage)
            {
                // One queue entry per complete message, even when it spans several 64KB reads.
                _incoming.Enqueue(builder.ToString());
                builder.Clear();
            }
        }
    }
}
