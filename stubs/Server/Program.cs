// Stand-in for the multiworld server: speaks the Archipelago WebSocket protocol (text messages holding a
// JSON array of packets) on loopback, answers from its seed file and keeps its state in memory.
// Standard input does the other players' part: send, found, goal, bounce, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class Program
{
    private sealed class Client { public WebSocket Socket; public bool Joined; }

    private static JsonObject _seed;
    private static int _slot;
    private static readonly List<JsonObject> Received = new List<JsonObject>();
    private static readonly HashSet<long> Checked = new HashSet<long>();
    private static readonly List<Client> Clients = new List<Client>();
    // One lock over the state and every send, so packets go out in order.
    private static readonly object Gate = new object();

    private static void Main(string[] args)
    {
        int port = 38281;
        string seedPath = "stubs/Server/seed.json";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--seed") seedPath = args[++i];
        }
        _seed = JsonNode.Parse(File.ReadAllText(seedPath), null,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
        _slot = (int)_seed["slot"];
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on ws://localhost:{port} (seed {_seed["seed_name"]}, slot {_slot} {PlayerName(_slot)})");
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient tcp = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(tcp));
            }
        });
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "quit") return;
            if (line.Length == 0) continue;
            try { lock (Gate) Console.WriteLine(Command(line)); }
            catch (FormatException) { Console.WriteLine("error: bad number in " + line); }
        }
        // End of input leaves the server running.
        Thread.Sleep(Timeout.Infinite);
    }

    private static async Task Serve(TcpClient tcp)
    {
        using (tcp)
        {
            NetworkStream stream = tcp.GetStream();
            string peer = tcp.Client.RemoteEndPoint.ToString();
            // Minimal HTTP upgrade: read the request head, answer 101 with the accept key.
            var head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0) return;
                head.Append((char)b);
            }
            string key = Regex.Match(head.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (key.Length == 0) return;
            // Any request carrying a key is upgraded; the real server's websockets library also
            // checks the method and the Upgrade, Connection and version headers.
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n"
                + "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            var client = new Client { Socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)) };
            lock (Gate)
            {
                Clients.Add(client);
                Console.WriteLine("open " + peer);
                // The real RoomInfo also carries permissions, hint cost, location check points and
                // data package checksums; none of them are sent here.
                Send(client, new JsonObject
                {
                    ["cmd"] = "RoomInfo",
                    ["version"] = Version(),
                    ["generator_version"] = Version(),
                    ["tags"] = new JsonArray("AP"),
                    ["password"] = ((string)_seed["password"] ?? "").Length > 0,
                    ["games"] = new JsonArray(_seed["players"].AsArray().Select(p => (JsonNode)(string)p["game"]).Where(g => g != null).ToArray()),
                    ["seed_name"] = (string)_seed["seed_name"],
                    ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                });
            }
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (client.Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    lock (Gate) Handle(client, text);
                }
            }
            catch (Exception e) when (e is WebSocketException || e is IOException) { }
            lock (Gate) Clients.Remove(client);
            Console.WriteLine("closed " + peer);
        }
    }

    private static void Handle(Client client, string text)
    {
        JsonArray packets;
        try { packets = JsonNode.Parse(text).AsArray(); }
        catch (Exception e) { Console.WriteLine("bad message: " + e.Message); return; }
        foreach (JsonNode node in packets)
        {
            JsonObject p = node.AsObject();
            string cmd = (string)p["cmd"];
            string shown = p.ToJsonString();
            Console.WriteLine("recv " + cmd + " " + (shown.Length > 200 ? shown.Substring(0, 200) + "..." : shown));
            switch (cmd)
            {
                case "Connect": OnConnect(client, p); break;
                case "LocationChecks":
                    foreach (JsonNode l in p["locations"].AsArray())
                    {
                        long location = (long)l;
                        // A location counts once, and ids outside the placements are recorded too;
                        // the real server ignores locations the slot lacks and answers new checks
                        // with a RoomUpdate of checked_locations, which never comes here.
                        if (!Checked.Add(location)) continue;
                        JsonNode place = _seed["placements"][location.ToString()];
                        if (place != null) Deliver((int)place["item"], location, _slot, (int)place["player"]);
                    }
                    break;
                case "Say":
                    Broadcast(new JsonObject
                    {
                        ["cmd"] = "PrintJSON", ["type"] = "Chat", ["team"] = 0, ["slot"] = _slot,
                        ["message"] = (string)p["text"], ["data"] = Parts(PlayerName(_slot) + ": " + (string)p["text"]),
                    });
                    // !hint answers with the first placement still unchecked, as a Hint print.
                    var hint = _seed["placements"].AsObject().FirstOrDefault(kv => !Checked.Contains(long.Parse(kv.Key)));
                    // Here !hint takes no argument and costs nothing; the real server's !hint with
                    // a name hints that item for hint points, and with no name lists the hints
                    // already known.
                    if (((string)p["text"]).StartsWith("!hint") && hint.Value != null)
                        Broadcast(new JsonObject
                        {
                            ["cmd"] = "PrintJSON", ["type"] = "Hint", ["receiving"] = (int)hint.Value["player"], ["found"] = false,
                            ["item"] = NetworkItem((int)hint.Value["item"], long.Parse(hint.Key), (int)hint.Value["player"]),
                            ["location"] = new JsonObject { ["name"] = (string)_seed["slot_data"]["location_info"][hint.Key]?["name"] ?? hint.Key, ["player"] = _slot },
                        });
                    break;
                case "Bounce":
                    var bounced = p.DeepClone().AsObject();
                    bounced["cmd"] = "Bounced";
                    // Goes to every joined client, the sender included; the real server sends
                    // Bounced only to clients matching the packet's games, slots or tags.
                    Broadcast(bounced);
                    break;
            }
        }
    }

    private static void OnConnect(Client client, JsonObject p)
    {
        string password = (string)_seed["password"] ?? "";
        // Only the slot name and password are checked; the real server also refuses a wrong game,
        // an incompatible version or bad items handling.
        string error = (string)p["name"] != PlayerName(_slot) ? "InvalidSlot"
            : password.Length > 0 && (string)p["password"] != password ? "InvalidPassword" : null;
        if (error != null)
        {
            Send(client, new JsonObject { ["cmd"] = "ConnectionRefused", ["errors"] = new JsonArray(error) });
            return;
        }
        client.Joined = true;
        var players = new JsonArray();
        var info = new JsonObject();
        foreach (JsonNode pl in _seed["players"].AsArray())
        {
            int s = (int)pl["slot"];
            string name = (string)pl["name"];
            players.Add(new JsonObject { ["team"] = 0, ["slot"] = s, ["alias"] = name, ["name"] = name });
            // Our slot's game is the one the client names.
            info[s.ToString()] = new JsonObject { ["name"] = name, ["game"] = (string)pl["game"] ?? (string)p["game"], ["type"] = 1 };
        }
        var ours = _seed["placements"].AsObject().Select(kv => long.Parse(kv.Key)).ToList();
        // The real Connected also carries hint_points, which this one lacks.
        Send(client, new JsonObject
        {
            ["cmd"] = "Connected", ["team"] = 0, ["slot"] = _slot, ["players"] = players, ["slot_info"] = info,
            ["slot_data"] = _seed["slot_data"].DeepClone(),
            ["checked_locations"] = new JsonArray(ours.Where(Checked.Contains).Select(l => (JsonNode)l).ToArray()),
            ["missing_locations"] = new JsonArray(ours.Where(l => !Checked.Contains(l)).Select(l => (JsonNode)l).ToArray()),
            ["seed_name"] = (string)_seed["seed_name"],
        });
        // Sent on every connect; the real server sends these items only when the client's
        // items_handling asks for remote items.
        Send(client, ReceivedItems(0, Received));
    }

    /// <summary>An item found at a location: ours as ReceivedItems, another slot's as an ItemSend print.</summary>
    private static void Deliver(int item, long location, int finder, int receiver)
    {
        JsonObject net = NetworkItem(item, location, finder);
        if (receiver != _slot)
        {
            Broadcast(ItemSend(net, receiver));
            return;
        }
        Received.Add(net);
        // Goes to every joined client; the real server sends ReceivedItems only to the receiving
        // slot's clients.
        Broadcast(ReceivedItems(Received.Count - 1, new List<JsonObject> { net }));
    }

    private static string Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (w[0])
        {
            case "send":
            {
                // Names hold spaces: the whole rest is the item unless the last word is the slot.
                string rest = string.Join(" ", w.Skip(1));
                int item = FindItem(rest), from = 2;
                if (item < 0 && w.Length > 2 && int.TryParse(w[^1], out from)) item = FindItem(string.Join(" ", w.Skip(1).SkipLast(1)));
                if (item < 0) return "error: unknown item " + rest;
                Deliver(item, 0, from, _slot);
                return $"sent {ItemName(item.ToString())} ({item}) from {PlayerName(from)} as index {Received.Count - 1}";
            }
            case "found":
            {
                if (w.Length < 4) return "error: found FROMSLOT TOSLOT NAME";
                int from = int.Parse(w[1]), to = int.Parse(w[2]);
                string name = string.Join(" ", w.Skip(3));
                // A name the seed does not know goes out as item 0 with that name.
                int item = FindItem(name);
                JsonObject net = NetworkItem(Math.Max(item, 0), 0, from);
                if (item < 0) net["name"] = name;
                Broadcast(ItemSend(net, to));
                return $"{PlayerName(from)} found {net["name"]} for {PlayerName(to)}";
            }
            case "goal":
            {
                if (w.Length < 2) return "error: goal SLOT";
                int slot = int.Parse(w[1]);
                Broadcast(new JsonObject
                {
                    ["cmd"] = "PrintJSON", ["type"] = "Goal", ["team"] = 0, ["slot"] = slot,
                    ["data"] = Parts(PlayerName(slot) + " has completed their goal."),
                });
                return PlayerName(slot) + " completed their goal";
            }
            case "bounce":
            {
                if (w.Length < 2 || (w[1] != "DeathLink" && w[1] != "KnockbackLink")) return "error: bounce DeathLink|KnockbackLink";
                // The source is the first player that is not us.
                string source = (string)_seed["players"].AsArray().First(pl => (int)pl["slot"] != _slot)["name"];
                Broadcast(new JsonObject
                {
                    ["cmd"] = "Bounced", ["tags"] = new JsonArray(w[1]),
                    ["data"] = new JsonObject
                    {
                        ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["source"] = source,
                        ["cause"] = w[1] == "DeathLink" ? source + " died" : source + " took a hit",
                    },
                });
                return "bounced " + w[1] + " from " + source;
            }
            default:
                return "error: unknown command " + w[0];
        }
    }

    private static JsonObject NetworkItem(int item, long location, int finder)
    {
        JsonNode known = _seed["items"][item.ToString()];
        return new JsonObject
        {
            ["item"] = item, ["location"] = location, ["player"] = finder,
            ["flags"] = known == null ? 0 : (int)known["flags"], ["name"] = known == null ? null : (string)known["name"],
        };
    }

    private static JsonObject ItemSend(JsonObject net, int receiver)
    {
        return new JsonObject
        {
            ["cmd"] = "PrintJSON", ["type"] = "ItemSend", ["receiving"] = receiver, ["item"] = net,
            ["data"] = Parts(PlayerName((int)net["player"]) + " sent " + (string)net["name"] + " to " + PlayerName(receiver)),
        };
    }

    private static JsonObject ReceivedItems(int index, List<JsonObject> items)
    {
        return new JsonObject
        {
            ["cmd"] = "ReceivedItems", ["index"] = index,
            ["items"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()),
        };
    }

    /// <summary>An item id from the seed, by id or by name (any case); -1 when unknown.</summary>
    private static int FindItem(string text)
    {
        foreach (KeyValuePair<string, JsonNode> kv in _seed["items"].AsObject())
            if (kv.Key == text || string.Equals((string)kv.Value["name"], text, StringComparison.OrdinalIgnoreCase))
                return int.Parse(kv.Key);
        return -1;
    }

    private static string ItemName(string key) => (string)_seed["items"][key]?["name"] ?? key;

    private static string PlayerName(int slot)
    {
        JsonNode p = _seed["players"].AsArray().FirstOrDefault(pl => (int)pl["slot"] == slot);
        return p == null ? "player " + slot : (string)p["name"];
    }

    private static JsonArray Parts(string text) => new JsonArray(new JsonObject { ["text"] = text });

    /// <summary>
    /// Always 0.6.0 here; the real server reports its own version.
    /// </summary>
    private static JsonObject Version() => new JsonObject { ["major"] = 0, ["minor"] = 6, ["build"] = 0, ["class"] = "Version" };

    private static void Broadcast(JsonObject packet)
    {
        foreach (Client c in Clients.Where(c => c.Joined).ToList()) Send(c, packet.DeepClone().AsObject());
    }

    private static void Send(Client client, JsonObject packet)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(new JsonArray(packet).ToJsonString());
        try { client.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException) { }
    }
}
