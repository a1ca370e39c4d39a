// Stands in for the game server's UDP sync relay (port 9342) that the mod's MultiplayerClient
// talks to. It keeps each client's latest packet and address, answers every packet with the
// others' latest packets and the per-scene counts, and passes voice datagrams on to the other
// clients with the sender-to-receiver distance written into them.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RF4ServerStub;

internal sealed class SyncRelay : IDisposable
{
    private sealed class Client
    {
        public IPEndPoint EndPoint;
        public JsonElement Packet;
        public string Scene;
        public double X, Y, Z;
        public DateTime LastSeen;
    }

    // A client that has sent nothing for this long is dropped from the room.
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(5);

    private readonly UdpClient _udp;
    private readonly Dictionary<string, Client> _clients = new();

    public SyncRelay(IPEndPoint listenOn)
    {
        _udp = new UdpClient(listenOn);
    }

    public void Start()
    {
        new Thread(ReceiveLoop) { IsBackground = true, Name = "SyncRelay" }.Start();
    }

    private void ReceiveLoop()
    {
        while (true)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                byte[] data = _udp.Receive(ref remote);
                DateTime now = DateTime.UtcNow;
                foreach (string id in _clients.Where(c => now - c.Value.LastSeen > SilenceLimit).Select(c => c.Key).ToList())
                {
                    _clients.Remove(id);
                }

                if (data.Length >= 4 && Encoding.ASCII.GetString(data, 0, 4) == "VOIC")
                {
                    RelayVoice(data);
                }
                else
                {
                    HandlePacket(data, remote, now);
                }
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A vanished client can make the next receive fail; the relay keeps going.
            }
            catch (JsonException)
            {
            }
            catch (InvalidOperationException)
            {
                // A packet whose fields have the wrong JSON types.
            }
        }
    }

    private void HandlePacket(byte[] data, IPEndPoint remote, DateTime now)
    {
        using JsonDocument doc = JsonDocument.Parse(data);
        JsonElement packet = doc.RootElement.Clone();
        string id = packet.TryGetProperty("id", out JsonElement idEl) ? idEl.GetString() : null;
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        if (packet.TryGetProperty("leave", out JsonElement leave) && leave.ValueKind == JsonValueKind.True)
        {
            _clients.Remove(id);
            return;
        }

        _clients[id] = new Client
        {
            EndPoint = remote,
            Packet = packet,
            Scene = packet.TryGetProperty("scene", out JsonElement scene) ? scene.GetString() ?? "" : "",
            X = Number(packet, "x"),
            Y = Number(packet, "y"),
            Z = Number(packet, "z"),
            LastSeen = now,
        };

        var reply = new Dictionary<string, object>
        {
            ["players"] = _clients.Where(c => c.Key != id).Select(c => c.Value.Packet).ToList(),
            ["scene_counts"] = _clients.Values.GroupBy(c => c.Scene).ToDictionary(g => g.Key, g => g.Count()),
            ["total_online"] = _clients.Count,
        };
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        _udp.Send(bytes, bytes.Length, remote);
    }

    private static double Number(JsonElement packet, string name)
    {
        return packet.TryGetProperty(name, out JsonElement el) ? el.GetDouble() : 0;
    }

    /// <summary>
    /// Layout: "VOIC", 1 byte id length, the UTF-8 id, 1 byte, audio. The byte after the id goes
    /// out as the distance in metres between sender and receiver, rounded and clamped to 0..255.
    /// </summary>
    private void RelayVoice(byte[] data)
    {
        int idLength = data[4];
        if (idLength == 0 || data.Length <= 6 + idLength)
        {
            return;
        }

        string senderId = Encoding.UTF8.GetString(data, 5, idLength);
        if (!_clients.TryGetValue(senderId, out Client sender))
        {
            return;
        }

        foreach (KeyValuePair<string, Client> kv in _clients)
        {
            if (kv.Key == senderId)
            {
                continue;
            }

            Client to = kv.Value;
            double dx = to.X - sender.X, dy = to.Y - sender.Y, dz = to.Z - sender.Z;
            double metres = Math.Round(Math.Sqrt(dx * dx + dy * dy + dz * dz));
            data[5 + idLength] = (byte)Math.Clamp(metres, 0, 255);
            _udp.Send(data, data.Length, to.EndPoint);
        }
    }

    public void Dispose()
    {
        _udp.Dispose();
    }
}
