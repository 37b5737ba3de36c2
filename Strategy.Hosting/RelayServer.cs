/*
 * Relays a lockstep multiplayer game between WebSocket clients grouped into rooms. Each connection
 * starts a send loop and reads a hello message. It then checks the version and content hash,
 * creates or joins a room, and feeds every later message into that room until the socket closes, a
 * receive times out or an error ends it. Room keeps all of its state behind one lock. It assigns
 * player ids, starts a TurnCoordinator once the lobby is full, broadcasts ready turns, compares
 * checksums and tunes network settings from reported round-trip times. Cleanup runs in a fixed
 * order: leave the room, drop it if empty, flush the queue, cancel, then close.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Strategy.Core;

namespace Strategy.Hosting;

public sealed class RelayServer
{
    /// <summary>
    /// Rooms keyed by their six-character upper-case code; concurrent because each connection runs
    /// its own Handle task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Room> rooms = new();
    /// <summary>
    /// IncludeFields lets public fields of the message types be serialized; property names must
    /// match in case.
    /// </summary>
    private readonly JsonSerializerOptions json = new() { IncludeFields = true, PropertyNameCaseInsensitive = false };
    public int RoomCount => rooms.Count;

    public void Map(WebApplication app) => app.Map("/ws", Handle);

    private async Task Handle(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        // Cancelled when the client aborts the request, and again in finally to stop the send
        // loop.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        Peer peer = new(socket, json, lifetime.Token);
        // The send loop starts before the hello is read, so error replies can reach the client.
        Task sender = peer.SendLoop();
        Room? room = null;
        try
        {
            NetworkMessage? hello = await peer.Receive(TimeSpan.FromSeconds(15));
            // A null hello means the client sent a close frame; it is rejected like a version or
            // content mismatch.
            if (hello is null || hello.Version != Rules.Version || hello.ContentHash != ContentSignature.Value)
            {
                peer.Send(new NetworkMessage { Kind = "error", Error = "Incompatible game version or content." });
                return;
            }
            if (hello.Kind == "create")
            {
                // Any ArgumentException or InvalidOperationException thrown here or by Room is
                // caught below and sent to the client as its message.
                if (hello.PlayerCount is < 2 or > 4) throw new ArgumentException("Prototype rooms support 2–4 players.");
                NetworkConfig config = hello.Config ?? new();
                config.Validate();
                do
                {
                    // The code is the first six hex digits of a GUID, upper-cased; a collision
                    // just draws a new code until TryAdd succeeds.
                    string code = Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
                    room = new Room(code, hello.PlayerCount, config, hello.Setup);
                } while (!rooms.TryAdd(room.Code, room));
            }
            else if (hello.Kind == "join" && hello.Room is not null && rooms.TryGetValue(hello.Room.Trim().ToUpperInvariant(), out Room? found)) room = found;
            else throw new ArgumentException("Room not found. Create a room first.");
            // Join throws if the room is full, started or ended, or the faction is out of range.
            room.Join(peer, hello);

            while (socket.State == WebSocketState.Open && !lifetime.IsCancellationRequested)
            {
                // Ninety seconds without a message raises OperationCanceledException, reported as
                // a timeout.
                NetworkMessage? message = await peer.Receive(TimeSpan.FromSeconds(90));
                if (message is null) break;
                room.Handle(peer, message);
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or JsonException or WebSocketException or OperationCanceledException)
        {
            // No error is sent once the request was aborted, because the socket is already gone.
            if (!lifetime.IsCancellationRequested) peer.Send(new NetworkMessage { Kind = "error", Error = error is OperationCanceledException ? "Connection timed out." : error.Message });
        }
        finally
        {
            room?.Leave(peer);
            // A room with no peers is dropped from the table so its code can be drawn again.
            if (room is not null && room.Empty) rooms.TryRemove(room.Code, out _);
            peer.Complete();
            // Gives the send loop up to two seconds to flush queued replies such as an abort or
            // error; any failure is ignored.
            try { await sender.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            lifetime.Cancel();
            if (socket.State == WebSocketState.Open)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Disconnected", CancellationToken.None); } catch { }
            }
        }
    }
}

internal sealed class Peer(WebSocket socket, JsonSerializerOptions json, CancellationToken token)
{
    /// <summary>
    /// Send never blocks: TryWrite fails when 512 messages are waiting, and the slow client's
    /// socket is then aborted instead of stalling the room lock.
    /// </summary>
    private readonly Channel<string> outgoing = Channel.CreateBounded<string>(new BoundedChannelOptions(512) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// Set by Room.Join; no room code reads it before that.
    /// </summary>
    public PlayerSetup Player = null!;

    public void Send(NetworkMessage message)
    {
        string text = JsonSerializer.Serialize(message, json);
        if (!outgoing.Writer.TryWrite(text))
        {
            outgoing.Writer.TryComplete();
            socket.Abort();
        }
    }
    public void Complete() => outgoing.Writer.TryComplete();
    public async Task SendLoop()
    {
        // The only reader; ends once the writer is completed and drained, or the token is
        // cancelled.
        await foreach (string text in outgoing.Reader.ReadAllAsync(token))
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token);
    }
    public async Task<NetworkMessage?> Receive(TimeSpan timeout)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each receive has its own deadline: 15 s for the hello and 90 s between later messages.
        // When it expires, an OperationCanceledException is raised; only the wait is cancelled,
        // not the receive, since cancelling a receive aborts the socket before the timeout error
        // is sent.
        deadline.CancelAfter(timeout);
        using MemoryStream stream = new();
        // Fragments arrive in 8 KiB chunks and are joined until EndOfMessage; a message over 2 MiB
        // in total, or one that is not text, is rejected.
        byte[] buffer = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).WaitAsync(deadline.Token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType != WebSocketMessageType.Text || stream.Length + result.Count > 2 * 1024 * 1024)
                throw new ArgumentException("Invalid or oversized message.");
            stream.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        // A JSON literal null deserializes to null and is treated as an error.
        return JsonSerializer.Deserialize<NetworkMessage>(stream.ToArray(), json) ?? throw new ArgumentException("Empty message.");
    }
}

internal sealed class Room
{
    /// <summary>
    /// Guards every field below; Handle, Join and Leave are called from the tasks of different
    /// connections.
    /// </summary>
    private readonly object gate = new();
    private readonly int capacity;
    private readonly NetworkConfig initial;
    private readonly List<Peer> peers = [];
    private readonly MatchSetup mapSetup;
    /// <summary>
    /// Turn number, then player id, then that player's reported state hash.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, string>> hashes = [];
    /// <summary>
    /// Latest round-trip time per player id, in milliseconds.
    /// </summary>
    private readonly Dictionary<int, double> rtts = [];
    private TurnCoordinator? coordinator;
    private DateTime lastAdjustment = DateTime.UtcNow;
    private bool ended;

    public string Code { get; }
    public bool Empty { get { lock (gate) return peers.Count == 0; } }

    public Room(string code, int capacity, NetworkConfig initial, MatchSetup? requested)
    {
        Code = code; this.capacity = capacity; this.initial = initial.Copy();
        mapSetup = requested ?? MapGenerator.FourFrontiers(capacity, Faction.Frontier);
        Simulation.ValidateSetup(mapSetup);
        if (mapSetup.Players.Count != capacity) throw new ArgumentException("Map player count mismatch.");
        // The stored map keeps no player list; players are filled in from the lobby at start.
        mapSetup = new MatchSetup { MapId = mapSetup.MapId, Width = mapSetup.Width, Height = mapSetup.Height, HeightLevels = mapSetup.HeightLevels, Seed = mapSetup.Seed, CustomMap = mapSetup.CustomMap?.Copy() };
    }

    public void Join(Peer peer, NetworkMessage hello)
    {
        lock (gate)
        {
            // Nobody can join after the match starts or the room ends.
            if (ended || coordinator is not null || peers.Count >= capacity) throw new ArgumentException("Room is full or already started.");
            if (hello.Faction < 0 || hello.Faction > Faction.Mire) throw new ArgumentException("Invalid faction.");
            // A blank name becomes "Player N", where N is the joiner's position; longer names are
            // cut to 32 characters.
            string name = string.IsNullOrWhiteSpace(hello.Name) ? "Player " + (peers.Count + 1) : hello.Name.Trim();
            if (name.Length > 32) name = name[..32];
            peer.Player = new PlayerSetup { Id = peers.Count, Name = name, Faction = hello.Faction };
            peers.Add(peer);
            peer.Send(new NetworkMessage { Kind = "joined", Room = Code, PlayerId = peer.Player.Id, PlayerCount = capacity });
            Broadcast(new NetworkMessage { Kind = "lobby", Room = Code, PlayerCount = capacity, Players = peers.Select(p => p.Player).ToList() });
            // When the last seat fills, players are listed in join order, so each player's Id
            // matches their index.
            if (peers.Count == capacity)
            {
                MatchSetup setup = new()
                {
                    Seed = mapSetup.Seed,
                    MapId = mapSetup.MapId,
                    Width = mapSetup.Width,
                    Height = mapSetup.Height,
                    HeightLevels = mapSetup.HeightLevels,
                    CustomMap = mapSetup.CustomMap?.Copy(),
                    Players = peers.Select(p => p.Player).ToList()
                };
                coordinator = new TurnCoordinator(capacity, initial);
                Broadcast(new NetworkMessage { Kind = "start", Setup = setup, Config = initial.Copy() });
            }
        }
    }

    public void Handle(Peer peer, NetworkMessage message)
    {
        lock (gate)
        {
            // Pings are answered at any time, including in the lobby and after the match has
            // ended.
            if (message.Kind == "ping") { peer.Send(new NetworkMessage { Kind = "pong", Timestamp = message.Timestamp }); return; }
            // Before the start or after an end, all other messages are dropped silently.
            if (coordinator is null || ended) return;
            if (message.Kind == "frame")
            {
                if (message.Frame is null || message.Frame.PlayerId != peer.Player.Id) throw new ArgumentException("Frame ownership mismatch.");
                if (!coordinator.Submit(message.Frame)) throw new ArgumentException("Duplicate, expired or invalid input frame.");
                TurnRecord? record;
                while ((record = coordinator.TakeReady()) is not null) Broadcast(new NetworkMessage { Kind = "turn", Turn = record });
                return;
            }
            if (message.Kind == "config")
            {
                if (peer.Player.Id != 0) throw new ArgumentException("Only the room creator can request a network configuration.");
                Propose(message.Config ?? throw new ArgumentException("Configuration missing."));
                return;
            }
            if (message.Kind == "configAck")
            {
                // A negative result means no configuration was committed by this acknowledgement.
                int accepted = coordinator.Acknowledge(peer.Player.Id, message.Number);
                if (accepted >= 0) Broadcast(new NetworkMessage { Kind = "configCommit", Number = accepted });
                return;
            }
            if (message.Kind == "hash")
            {
                // The checksum must be for a turn from 0 to NextTurn and be exactly 16 characters
                // long.
                if (message.Number < 0 || message.Number > coordinator.NextTurn || message.Hash is not { Length: 16 }) throw new ArgumentException("Invalid checksum.");
                if (!hashes.TryGetValue(message.Number, out Dictionary<int, string>? byPlayer)) hashes[message.Number] = byPlayer = [];
                byPlayer[peer.Player.Id] = message.Hash;
                // Only once every player has reported a turn are the values compared; any
                // difference ends the match for all.
                if (byPlayer.Count == capacity)
                {
                    string? first = null; bool mismatch = false;
                    foreach (string value in byPlayer.Values) { first ??= value; if (first != value) mismatch = true; }
                    if (mismatch) { ended = true; Broadcast(new NetworkMessage { Kind = "abort", Error = "Desync detected at turn " + message.Number + ". Save the replay for diagnosis." }); }
                    hashes.Remove(message.Number);
                }
                // Drops entries more than 100 turns behind NextTurn or more than one turn ahead of
                // it.
                foreach (int stale in hashes.Keys.Where(t => t < coordinator.NextTurn - 100 || t > coordinator.NextTurn + 1).ToArray()) hashes.Remove(stale);
                return;
            }
            if (message.Kind == "metrics")
            {
                rtts[peer.Player.Id] = Math.Clamp(message.Number, 0, 5000);
                // Automatic tuning runs only with every player's RTT known, no proposal pending,
                // and at least 15 s since the last check.
                if (coordinator.Config.Automatic && rtts.Count == capacity && coordinator.ProposedVersion < 0 && DateTime.UtcNow - lastAdjustment > TimeSpan.FromSeconds(15))
                {
                    // Example: a worst RTT of 150 ms gives 185. At 24 turns per second, ceil(4.44)
                    // = 5 is over 4; at 20, ceil(3.7) = 4, so TurnRate is 20 and DelayTurns is 4.
                    double worst = rtts.Values.Max() + 35;
                    NetworkConfig next = coordinator.Config.Copy();
                    next.DelayTurns = Math.Clamp((int)Math.Ceiling(worst * next.TurnRate / 1000), 2, 8);
                    int[] rates = [24, 20, 16, 12, 8];
                    // Picks the fastest rate whose delay fits in 4 turns, falling back to 8 if
                    // none does.
                    next.TurnRate = rates.FirstOrDefault(rate => Math.Ceiling(worst * rate / 1000) <= 4, 8);
                    next.DelayTurns = Math.Clamp((int)Math.Ceiling(worst * next.TurnRate / 1000), 2, 8);
                    if (next.TurnRate != coordinator.Config.TurnRate || next.DelayTurns != coordinator.Config.DelayTurns)
                    {
                        // A rejected proposal is ignored, but lastAdjustment still advances, so
                        // the next try waits another 15 s.
                        try { Propose(next); } catch (InvalidOperationException) { }
                    }
                    lastAdjustment = DateTime.UtcNow;
                }
                return;
            }
            // "finished" is accepted without any effect; any other unknown kind is an error.
            if (message.Kind != "finished") throw new ArgumentException("Unknown game message.");
            return;
        }
    }

    private void Propose(NetworkConfig config)
    {
        // Clients get the coordinator's normalized version and answer with configAck.
        NetworkConfig normalized = coordinator!.Propose(config);
        Broadcast(new NetworkMessage { Kind = "configProposal", Config = normalized });
    }

    public void Leave(Peer peer)
    {
        lock (gate)
        {
            // A peer that never joined, or was already removed, changes nothing.
            if (!peers.Remove(peer)) return;
            // An empty room closes, so no one joins it while its code is being removed.
            if (peers.Count == 0) ended = true;
            // During a match, any departure aborts it for the remaining players.
            if (coordinator is not null && !ended)
            {
                ended = true;
                Broadcast(new NetworkMessage { Kind = "abort", Error = peer.Player.Name + " disconnected. Match stopped; replay remains available." });
            }
            else if (coordinator is null)
            {
                // In the lobby, ids are renumbered to stay contiguous from 0, and each peer is
                // told its new id.
                for (int index = 0; index < peers.Count; index++)
                {
                    peers[index].Player.Id = index;
                    peers[index].Send(new NetworkMessage { Kind = "joined", Room = Code, PlayerId = index, PlayerCount = capacity });
                }
                Broadcast(new NetworkMessage { Kind = "lobby", Room = Code, PlayerCount = capacity, Players = peers.Select(p => p.Player).ToList() });
            }
        }
    }

    /// <summary>
    /// Callers hold gate; Send only queues, so broadcasting under the lock never waits on a socket.
    /// </summary>
    private void Broadcast(NetworkMessage message) { foreach (Peer peer in peers) peer.Send(message); }
}
