/*
 * Keeps this player's state and the other players' states in step with a server over UDP. The game
 * thread hands in its latest SyncPacket through UpdateLocalState, and a send thread serializes it
 * to JSON every interval. A receive thread parses each datagram either as a relayed voice frame or
 * as a JSON snapshot that replaces the cached remote players and scene counts. The game thread
 * then reads those caches, Start must run before anything is sent, and Dispose stops both loops,
 * sends a leave packet and closes the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace RF4MultiplayerMod
{

    // ---------------------------------------------------------------------
    // Wire protocol (JSON over UDP)
    // ---------------------------------------------------------------------

    internal sealed class SyncPacket
    {
        /// <summary>
        /// Each JsonPropertyName is a wire key shared with the server, so renaming one changes the
        /// protocol for both ends. Id and Name are overwritten by UpdateLocalState.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("scene")] public string Scene { get; set; } = "";
        [JsonPropertyName("x")] public float X { get; set; }
        [JsonPropertyName("y")] public float Y { get; set; }
        [JsonPropertyName("z")] public float Z { get; set; }
        [JsonPropertyName("yaw")] public float Yaw { get; set; }
        [JsonPropertyName("pitch")] public float Pitch { get; set; }
        [JsonPropertyName("speed")] public float Speed { get; set; }
        [JsonPropertyName("state")] public int State { get; set; }
        [JsonPropertyName("leave")] public bool Leave { get; set; }

        // Animator (short keys — fewer bytes per packet)
        [JsonPropertyName("ha")] public bool HasAnim { get; set; }
        [JsonPropertyName("ab")] public int AnimBools { get; set; }
        [JsonPropertyName("it")] public int ItemType { get; set; }
        [JsonPropertyName("bp")] public int BoatPose { get; set; }
        [JsonPropertyName("tm")] public int ThrowMode { get; set; }
        [JsonPropertyName("ms")] public float MoveSpeed { get; set; }
        [JsonPropertyName("ifw")] public float InputFwd { get; set; }
        [JsonPropertyName("irt")] public float InputRight { get; set; }
        [JsonPropertyName("st")] public float SpinOrTele { get; set; }
        [JsonPropertyName("ss")] public float SitOrStand { get; set; }
        [JsonPropertyName("ff")] public float FishingFinal { get; set; }
        [JsonPropertyName("tsm")] public float ThrowSpeedMult { get; set; }
        [JsonPropertyName("ip")] public float ItemPower { get; set; }
        [JsonPropertyName("rod")] public bool RodVisible { get; set; }

        // Mesh + rod + bone skin (base64)
        [JsonPropertyName("bn")] public string BonesB64 { get; set; }
        [JsonPropertyName("rp")] public string RodPtsB64 { get; set; }
        [JsonPropertyName("lp")] public string LinePtsB64 { get; set; }
        [JsonPropertyName("rs")] public int RodStyle { get; set; }
        [JsonPropertyName("rc")] public int RodColor { get; set; }
        [JsonPropertyName("hr")] public bool HasReel { get; set; }

        // Hands visual extras
        [JsonPropertyName("fn")] public string FishName { get; set; }
        [JsonPropertyName("bt")] public string BaitName { get; set; }
        [JsonPropertyName("bdi")] public string BoatDriverId { get; set; }
        [JsonPropertyName("bi")] public string BoatInviteTo { get; set; }
        [JsonPropertyName("spk")] public bool Speaking { get; set; }
        [JsonPropertyName("bba")] public bool BaitBoatActive { get; set; }
        [JsonPropertyName("bbx")] public float BaitBoatX { get; set; }
        [JsonPropertyName("bby")] public float BaitBoatY { get; set; }
        [JsonPropertyName("bbz")] public float BaitBoatZ { get; set; }
        [JsonPropertyName("bbyw")] public float BaitBoatYaw { get; set; }
        [JsonPropertyName("bbd")] public bool BaitBoatDrop { get; set; }
        [JsonPropertyName("bbdx")] public float BaitBoatDropX { get; set; }
        [JsonPropertyName("bbdy")] public float BaitBoatDropY { get; set; }
        [JsonPropertyName("bbdz")] public float BaitBoatDropZ { get; set; }
        [JsonPropertyName("blk")] public bool BoatLocked { get; set; }
        [JsonPropertyName("brq")] public string BoatRequestTo { get; set; }
        [JsonPropertyName("bkick")] public string BoatKickId { get; set; }
        [JsonPropertyName("psit")] public bool PassengerSeated { get; set; }
        [JsonPropertyName("atv")] public bool InAtv { get; set; }
        [JsonPropertyName("ba")] public int BiteAlarm { get; set; }

        /// <summary>
        /// Multi-rod hands visual.
        /// </summary>
        [JsonPropertyName("brods")] public string BoatRods { get; set; }

        [JsonPropertyName("bk")] public string BoatKey { get; set; }
        [JsonPropertyName("blen")] public float BoatLength { get; set; }
        [JsonPropertyName("bx")] public float BoatPosX { get; set; }
        [JsonPropertyName("by")] public float BoatPosY { get; set; }
        [JsonPropertyName("bz")] public float BoatPosZ { get; set; }
    }

    internal sealed class SyncResponse
    {
        [JsonPropertyName("players")] public List<SyncPacket> Players { get; set; }
        [JsonPropertyName("scene_counts")] public Dictionary<string, int> SceneCounts { get; set; }
        [JsonPropertyName("total_online")] public int TotalOnline { get; set; }
    }

    /// <summary>
    /// Background UDP loops: send and snapshot receive.
    /// Separate threads so UDP never blocks the Unity main thread.
    /// </summary>
    internal sealed class MultiplayerClient : IDisposable
    {
        private readonly string _playerId;
        private readonly string _playerName;
        private readonly string _serverHost;
        private readonly int _serverPort;
        private readonly int _intervalMs;
        private readonly object _localLock = new object();
        /// <summary>
        /// Keyed by player id; each value pairs the last packet seen with its UTC arrival time. The
        /// receive thread writes it and the game thread reads and prunes it, hence the concurrent
        /// dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, (SyncPacket Packet, DateTime Received)> _remotePlayers
            = new ConcurrentDictionary<string, (SyncPacket, DateTime)>();

        // Incoming voice frames; invoked from the receive thread so the handler
        // must enqueue and return quickly.
        public event Action<string, float, byte[]> OnVoiceReceived;

        private SyncPacket _localState;
        private bool _hasLocalState;

        private readonly object _countsLock = new object();
        private Dictionary<string, int> _sceneCounts = new Dictionary<string, int>();
        private int _totalOnline;

        private UdpClient _udp;
        private IPEndPoint _endpoint;
        private volatile bool _running;
        private Thread _sendThread;
        private Thread _recvThread;

        public bool IsConnected { get; private set; }
        public string PlayerId => _playerId;
        public string PlayerName => _playerName;
        /// <summary>
        /// Reports at least 1: before the first snapshot _totalOnline is 0, and this returns 1.
        /// </summary>
        public int TotalOnline => Math.Max(1, _totalOnline);

        /// <summary>Name as last seen in a multiplayer snapshot (same id = same player).</summary>
        public bool TryGetRemotePlayerName(string id, out string name)
        {
            if (!string.IsNullOrEmpty(id) && _remotePlayers.TryGetValue(id, out var v) && !string.IsNullOrEmpty(v.Packet.Name))
            {
                name = v.Packet.Name;
                return true;
            }
            name = "";
            return false;
        }

        // Copy so callers don't iterate the live dictionary
        // (which gets replaced on every snapshot).
        public Dictionary<string, int> GetSceneCountsSnapshot()
        {
            // The receive thread assigns a new dictionary instead of mutating this one, so a copy
            // taken under the lock stays consistent and is unaffected by later snapshots.
            lock (_countsLock)
                return new Dictionary<string, int>(_sceneCounts);
        }

        /// <summary>Send one mic frame (mu-law PCMU) over UDP to the server room.</summary>
        public void SendVoiceFrame(byte[] mulawAudio, int length)
        {
            try
            {
                // Drops the frame when not running or when length is outside 1 to 4000. mulawAudio
                // must hold at least length bytes, otherwise the copy throws and the empty catch
                // swallows it.
                if (!_running || _udp == null || _endpoint == null || length <= 0 || length > 4000) return;
                byte[] idBytes = Encoding.UTF8.GetBytes(_playerId);
                // The id length must fit the single length byte and the receiver's 64-byte limit;
                // the 12-character hex id from the constructor encodes to 12 bytes.
                if (idBytes.Length == 0 || idBytes.Length > 64) return;
                // Layout: "VOIC", one id-length byte, the id, one codec byte, then the audio. A
                // 12-byte id with 160 bytes of audio gives 6 + 12 + 160 = 178 bytes.
                byte[] pkt = new byte[6 + idBytes.Length + length];
                pkt[0] = (byte)'V'; pkt[1] = (byte)'O'; pkt[2] = (byte)'I'; pkt[3] = (byte)'C';
                pkt[4] = (byte)idBytes.Length;
                Buffer.BlockCopy(idBytes, 0, pkt, 5, idBytes.Length);
                pkt[5 + idBytes.Length] = 0; // codec 0 = mu-law PCMU
                Buffer.BlockCopy(mulawAudio, 0, pkt, 6 + idBytes.Length, length);
                _udp.Send(pkt, pkt.Length, _endpoint);
            }
            catch { }
        }

        public MultiplayerClient(ModConfig config)
        {
            // The first 12 hex digits of a fresh GUID, so every constructed client has a new id
            // and a restarted one appears to others as a different player.
            _playerId = Guid.NewGuid().ToString("N").Substring(0, 12);
            _playerName = config.ResolvePlayerName();
            _serverHost = config.ServerHost;
            _serverPort = config.ServerPort;
            // Keeps the send interval between 20 and 500 ms: a configured 5 becomes 20, and 1000
            // becomes 500.
            _intervalMs = Math.Clamp(config.SendIntervalMs, 20, 500);
        }

        public void Start()
        {
            if (_running) return;
            // Set before the socket exists; a failed start clears it again, so a later Start call
            // tries once more.
            _running = true;

            try
            {
                IPAddress addr;
                if (!IPAddress.TryParse(_serverHost, out addr))
                {
                    var resolved = Dns.GetHostAddresses(_serverHost);
                    // Prefer IPv4.
                    addr = resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                           ?? resolved.FirstOrDefault();
                }
                if (addr == null)
                {
                    ModLog.Error("Could not resolve server host: " + _serverHost);
                    _running = false;
                    return;
                }

                _endpoint = new IPEndPoint(addr, _serverPort);
                // The socket's address family follows the chosen address, so an IPv6-only host
                // gets an IPv6 socket.
                _udp = new UdpClient(addr.AddressFamily);
                // Receive waits at most 500 ms and then throws a SocketException, which
                // ReceiveLoop catches. This lets the loop re-check _running instead of blocking
                // indefinitely.
                _udp.Client.ReceiveTimeout = 500;

                _recvThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "RF4MP_Recv" };
                _sendThread = new Thread(SendLoop) { IsBackground = true, Name = "RF4MP_Send" };
                _recvThread.Start();
                _sendThread.Start();

                ModLog.Info($"MultiplayerClient started -> {_endpoint} (id={_playerId}, name={_playerName})");
            }
            catch (Exception e)
            {
                ModLog.Error("Failed to start MultiplayerClient", e);
                _running = false;
            }
        }

        /// <summary>Update local state from the game thread.</summary>
        public void UpdateLocalState(SyncPacket packet)
        {
            // Stamps identity onto the caller's packet and keeps that same object, not a copy. The
            // send thread serializes it every interval, so edits made after this call can go out
            // half-applied.
            packet.Id = _playerId;
            packet.Name = _playerName;
            packet.Leave = false;
            lock (_localLock)
            {
                _localState = packet;
                _hasLocalState = true;
            }
        }

        public void ClearLocalState()
        {
            // Clearing the flag stops the send loop from sending without closing the socket; the
            // remote cache is emptied as well.
            lock (_localLock)
                _hasLocalState = false;

            _remotePlayers.Clear();
        }

        public List<SyncPacket> GetRemotePlayersSnapshot()
        {
            // Entries not refreshed for six seconds are removed while listing. A packet received
            // at 10.0 s is still returned at 15.9 s and dropped at 16.1 s. ConcurrentDictionary
            // permits TryRemove during this enumeration.
            const double staleSec = 6.0;
            var cutoff = DateTime.UtcNow.AddSeconds(-staleSec);
            var list = new List<SyncPacket>(_remotePlayers.Count);

            foreach (var kv in _remotePlayers)
            {
                if (kv.Value.Received < cutoff)
                {
                    _remotePlayers.TryRemove(kv.Key, out _);
                    continue;
                }
                list.Add(kv.Value.Packet);
            }

            return list;
        }

        private void SendLoop()
        {
            // Resends the latest local packet every interval even when unchanged, so a lost
            // datagram is replaced on the next tick. Nothing is sent before UpdateLocalState or
            // after ClearLocalState.
            while (_running)
            {
                try
                {
                    SyncPacket pkt = null;
                    lock (_localLock)
                    {
                        if (_hasLocalState)
                            pkt = _localState;
                    }

                    if (pkt != null && _udp != null && _endpoint != null)
                    {
                        var data = JsonSerializer.SerializeToUtf8Bytes(pkt);
                        _udp.Send(data, data.Length, _endpoint);
                    }
                }
                catch { }

                Thread.Sleep(_intervalMs);
            }
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                try
                {
                    // _udp is null before Start creates the socket and after Dispose. The sleep
                    // avoids spinning, and the while check ends the thread once _running is false.
                    if (_udp == null)
                    {
                        Thread.Sleep(200);
                        continue;
                    }

                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var data = _udp.Receive(ref remote);
                    if (data == null || data.Length == 0) continue;

                    IsConnected = true;

                    // Voice frame relayed from another player: "VOIC" + idLen + id + codec + payload
                    if (data.Length >= 8 && data[0] == (byte)'V' && data[1] == (byte)'O' && data[2] == (byte)'I' && data[3] == (byte)'C')
                    {
                        // The 8-byte minimum is the 4-byte tag, the length byte, one id byte, the
                        // codec byte and one payload byte. The check against 6 + idLen likewise
                        // demands at least one payload byte.
                        int idLen = data[4];
                        if (idLen > 0 && idLen <= 64 && data.Length > 6 + idLen)
                        {
                            string vid = Encoding.UTF8.GetString(data, 5, idLen);
                            float vcodec = data[5 + idLen];
                            int plen = data.Length - (6 + idLen);
                            byte[] payload = new byte[plen];
                            Buffer.BlockCopy(data, 6 + idLen, payload, 0, plen);
                            try { OnVoiceReceived?.Invoke(vid, vcodec, payload); } catch { }
                        }
                        continue;
                    }

                    // Anything not tagged VOIC is treated as a JSON snapshot. Malformed JSON
                    // throws into the final catch, which drops only that datagram.
                    var resp = JsonSerializer.Deserialize<SyncResponse>(data);
                    if (resp?.Players == null) continue;

                    if (resp.SceneCounts != null)
                    {
                        lock (_countsLock)
                        {
                            // Counts change only when the response carries scene_counts, and a
                            // copy is stored rather than the deserialized instance.
                            _sceneCounts = new Dictionary<string, int>(resp.SceneCounts);
                            _totalOnline = resp.TotalOnline;
                        }
                    }

                    var now = DateTime.UtcNow;
                    var seen = new HashSet<string>(resp.Players.Count);

                    foreach (var p in resp.Players)
                    {
                        // Entries without an id and this client's own echo are skipped, so the
                        // local player never enters the remote cache.
                        if (string.IsNullOrEmpty(p.Id) || p.Id == _playerId)
                            continue;

                        seen.Add(p.Id);
                        _remotePlayers[p.Id] = (p, now);
                    }

                    // Anyone not in the latest snapshot left the room.
                    foreach (var id in _remotePlayers.Keys.ToList())
                    {
                        // Each snapshot is the full room list, so ids absent from it are removed;
                        // a response with an empty players array clears every remote player.
                        // ToList copies the keys before any removal.
                        if (!seen.Contains(id))
                            _remotePlayers.TryRemove(id, out _);
                    }
                }
                catch (SocketException)
                {
                    // Timeout or connection refused — keep looping.
                }
                catch (ObjectDisposedException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// The leave packet carries only the id and Leave = true, with every other field at its
        /// default. Errors are ignored because Dispose also calls this.
        /// </summary>
        public void SendLeave()
        {
            try
            {
                if (_udp != null && _endpoint != null)
                {
                    var pkt = new SyncPacket
                    {
                        Id = _playerId,
                        Leave = true
                    };
                    var data = JsonSerializer.SerializeToUtf8Bytes(pkt);
                    _udp.Send(data, data.Length, _endpoint);
                }
            }
            catch { }
        }

        public void Dispose()
        {
            // _running is cleared first so both loops wind down. SendLeave runs before the socket
            // closes because it still needs _udp. After closing, the receive loop exits on
            // ObjectDisposedException or on its next _running check.
            _running = false;
            SendLeave();
            try { _udp?.Close(); } catch { }
            try { _udp?.Dispose(); } catch { }
            _udp = null;
        }
    }
}
