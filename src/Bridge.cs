using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SoulstoneAP;

/// <summary>
/// Tiny loopback TCP bridge exposing the plugin's one-shot command handler to
/// local diagnostic clients only. Each connection sends one line and gets one
/// line back. There is no listener until Start() is called.
/// </summary>
internal static class Bridge
{
    /// <summary>
    /// Carries one request to the main thread; the socket thread blocks on Done until Pump has
    /// filled Response.
    /// </summary>
    private sealed class Job
    {
        public string Request;
        public string Response;
        public readonly ManualResetEventSlim Done = new(false);
    }

    private static TcpListener _listener;
    private static Thread _thread;
    private static volatile bool _running;

    static readonly ConcurrentQueue<Job> Jobs = new();

    // Invoked on the main thread by Pump(), never off-thread.
    public static Func<string, string> Handler;

    public static bool IsRunning => _running;

    public static void Start(int port)
    {
        if (_running) return;
        // Bound to the loopback address, so only clients on this machine can connect.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "SoulstoneAP-Bridge" };
        _thread.Start();
    }

    public static void Stop()
    {
        // Stopping the listener makes the blocked AcceptTcpClient throw, which ends Loop.
        _running = false;
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    // Main-thread pump: run queued requests through Handler.
    public static void Pump()
    {
        while (Jobs.TryDequeue(out var job))
        {
            try { job.Response = Handler?.Invoke(job.Request) ?? "ERR no handler"; }
            catch (Exception ex) { job.Response = "ERR " + ex.GetType().Name + ": " + ex.Message.Replace('\n', ' '); }
            // Set only after Response is written, so the waiting socket thread reads the finished
            // value.
            job.Done.Set();
        }
    }

    private static void Loop()
    {
        while (_running)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch { break; } // listener stopped
            try
            {
                using (client)
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true })
                {
                    // Clients are served one at a time; a client that sends nothing holds up the
                    // next for up to 10 s.
                    client.ReceiveTimeout = 10000;
                    var request = reader.ReadLine();
                    // A client that closes without sending a line gets no reply.
                    if (request == null) continue;
                    var job = new Job { Request = request };
                    Jobs.Enqueue(job);
                    // On timeout the job stays queued and may still run later, with its reply
                    // discarded.
                    var response = job.Done.Wait(15000) ? job.Response : "ERR main thread timeout";
                    writer.WriteLine(response);
                }
            }
            catch { } // client disconnected mid-line; keep serving
        }
    }
}
