/*
 * Runs the relay program as a child process and checks its HTTP and WebSocket behaviour.
 * RelayProcess finds a free loopback port, starts the relay DLL on it and polls /health until the
 * relay answers. As an xUnit class fixture, one relay is shared by every test in RelayTests.
 * Client sends each message as one JSON text frame and reads messages back with a timeout.
 * StartRoom takes a host and a guest from creating a two-seat room to the start message, and the
 * tests build on that for turns, hashes, config negotiation, refusals and leaving.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Strategy.Core;
using Xunit;

namespace Strategy.Tests;

/// <summary>Starts the relay program on a free loopback port for the tests of this class.</summary>
public sealed class RelayProcess : IDisposable
{
    readonly Process process;
    public readonly string Http;
    public RelayProcess() : this("") { }
    internal RelayProcess(string arguments)
    {
        // Binding port 0 lets the OS choose a free port, and the listener is stopped at once so
        // the relay can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        Http = "http://127.0.0.1:" + port;
        // The relay DLL is expected beside the test assembly. Its path is quoted so spaces
        // survive, and the extra arguments follow the --urls option.
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Strategy.Relay.dll")}\" --urls {Http} {arguments}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Standard output is redirected and drained asynchronously so the child process cannot
        // stall on a full output pipe.
        process.OutputDataReceived += (_, _) => { }; process.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls /health every 100 ms for up to 30 seconds. Wait wraps a failed request in
        // AggregateException, which is swallowed so the poll retries.
        for (var start = DateTime.UtcNow; DateTime.UtcNow - start < TimeSpan.FromSeconds(30); Thread.Sleep(100))
            try { http.GetStringAsync(Http + "/health").Wait(); return; } catch (AggregateException) { }
        throw new TimeoutException("Relay did not start.");
    }
    /// <summary>
    /// Kill(true) ends the whole process tree, so no relay outlives the fixture.
    /// </summary>
    public void Dispose() { process.Kill(true); process.Dispose(); }
}

/// <summary>
/// The primary constructor receives the shared fixture, so every test here talks to the same relay
/// process.
/// </summary>
public class RelayTests(RelayProcess relay) : IClassFixture<RelayProcess>
{
    [Fact]
    public async Task WebRootAnswersTheRootWithItsIndex()
    {
        string root = Directory.CreateTempSubdirectory("strategy-web-").FullName;
        File.WriteAllText(Path.Combine(root, "index.html"), "<p>client</p>");
        // A second relay serves the temporary directory, and afterwards the shared relay, which
        // has no web root, is expected to answer / with its text banner.
        using var web = new RelayProcess($"--web-root \"{root}\"");
        using var http = new HttpClient();
        Assert.Equal("<p>client</p>", await http.GetStringAsync(web.Http + "/"));
        Assert.StartsWith("Strategy lockstep relay", await http.GetStringAsync(relay.Http + "/"));
    }

    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties, and both directions must
    /// use the same options.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    sealed class Client : IDisposable
    {
        readonly ClientWebSocket socket = new();
        public static async Task<Client> Open(string http) { var c = new Client(); await c.socket.ConnectAsync(new Uri(http.Replace("http", "ws") + "/ws"), CancellationToken.None); return c; }
        public Task Send(NetworkMessage message) => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text, true, CancellationToken.None);
        /// <summary>The next message; null once the relay closed the connection.</summary>
        public async Task<NetworkMessage?> Next()
        {
            // If nothing arrives within 10 seconds, ReceiveAsync is cancelled and throws, so a
            // missing message fails the test rather than hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Fragments are appended at the current length into a 1 MiB buffer until EndOfMessage.
            var buffer = new byte[1 << 20]; int length = 0; WebSocketReceiveResult result;
            do { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), timeout.Token); length += result.Count; } while (!result.EndOfMessage);
            return result.MessageType == WebSocketMessageType.Close ? null : JsonSerializer.Deserialize<NetworkMessage>(Encoding.UTF8.GetString(buffer, 0, length), Json);
        }
        public async Task<NetworkMessage> Expect(string kind) { var m = await Next(); Assert.True(m?.Kind == kind, $"expected {kind}, got {m?.Kind} {m?.Error}"); return m!; }
        /// <summary>
        /// Sends a close frame without waiting for the relay's reply, so the relay sees this seat
        /// leave.
        /// </summary>
        public Task Close() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        public void Dispose() => socket.Dispose();
    }

    /// <summary>
    /// The returned clients belong to the caller, which must dispose them.
    /// </summary>
    async Task<(Client, Client, string)> StartRoom()
    {
        var host = await Client.Open(relay.Http);
        await host.Send(new NetworkMessage { Kind = "create", PlayerCount = 2, Name = "Host" });
        var joined = await host.Expect("joined");
        await host.Expect("lobby");
        var guest = await Client.Open(relay.Http);
        // The room code is sent in lower case, so the relay must match codes without regard to
        // case.
        await guest.Send(new NetworkMessage { Kind = "join", Room = joined.Room.ToLowerInvariant(), Name = "Guest", Faction = Faction.Mire });
        Assert.Equal(1, (await guest.Expect("joined")).PlayerId);
        Assert.Equal(2, (await host.Expect("lobby")).Players.Count);
        await guest.Expect("lobby");
        var start = await host.Expect("start");
        var guestStart = await guest.Expect("start");
        // Both seats must get identical setups, which lockstep needs, and constructing a
        // Simulation from the setup checks that it is usable.
        Assert.Equal(JsonSerializer.Serialize(start.Setup, Json), JsonSerializer.Serialize(guestStart.Setup, Json));
        Assert.Equal(["Host", "Guest"], start.Setup.Players.Select(p => p.Name));
        Assert.Equal(Faction.Mire, start.Setup.Players[1].Faction);
        new Simulation(start.Setup);
        return (host, guest, joined.Room);
    }

    static NetworkMessage Frame(int player, int turn, params GameCommand[] commands) => new() { Kind = "frame", Frame = new InputFrame { PlayerId = player, Turn = turn, Commands = commands.ToList() } };

    [Fact]
    public async Task RoomStartsAndRelaysTurnsHashesAndConfig()
    {
        var (host, guest, _) = await StartRoom();
        using var h = host; using var g = guest;
        await host.Send(new NetworkMessage { Kind = "ping", Timestamp = 1234 });
        Assert.Equal(1234, (await host.Expect("pong")).Timestamp);

        // The guest sends its turn-1 frame before its turn-0 frame. No turn is expected until both
        // seats have sent turn 0, and turn 1 comes only after the host's turn-1 frame.
        await host.Send(Frame(0, 0, new GameCommand { Kind = CommandKind.Stop, EntityIds = [3] }));
        await guest.Send(Frame(1, 1));
        await guest.Send(Frame(1, 0));
        var turn0 = (await host.Expect("turn")).Turn;
        Assert.Equal((0, 0), (turn0.Turn, turn0.Commands.Single().PlayerId));
        Assert.Equal(0, (await guest.Expect("turn")).Turn.Turn);
        await host.Send(Frame(0, 1));
        Assert.Equal(1, (await host.Expect("turn")).Turn.Turn);
        Assert.Equal(1, (await guest.Expect("turn")).Turn.Turn);

        // Matching hashes produce no message, because the next thing each client expects is the
        // config proposal.
        await host.Send(new NetworkMessage { Kind = "hash", Number = 0, Hash = "0123456789abcdef" });
        await guest.Send(new NetworkMessage { Kind = "hash", Number = 0, Hash = "0123456789abcdef" });
        await host.Send(new NetworkMessage { Kind = "config", Config = new NetworkConfig { TurnRate = 12, DelayTurns = 4 } });
        var proposal = (await host.Expect("configProposal")).Config;
        Assert.Equal((12, 4), (proposal.TurnRate, proposal.DelayTurns));
        Assert.Equal(proposal.Version, (await guest.Expect("configProposal")).Config.Version);
        // The commit is expected only after both seats acknowledge the proposal's version, and it
        // carries Number 2.
        await host.Send(new NetworkMessage { Kind = "configAck", Number = proposal.Version });
        await guest.Send(new NetworkMessage { Kind = "configAck", Number = proposal.Version });
        Assert.Equal(2, (await host.Expect("configCommit")).Number);
        await guest.Expect("configCommit");

        await host.Send(new NetworkMessage { Kind = "hash", Number = 1, Hash = "0123456789abcdef" });
        // Different hashes for the same number make the relay abort the room for both seats.
        await guest.Send(new NetworkMessage { Kind = "hash", Number = 1, Hash = "fedcba9876543210" });
        await host.Expect("abort");
        await guest.Expect("abort");
    }

    [Fact]
    public async Task RelayRefusesBadClientsAndMessages()
    {
        // Each refusal uses a fresh connection whose first message must be answered with an error.
        async Task Refused(NetworkMessage hello)
        {
            using var client = await Client.Open(relay.Http);
            await client.Send(hello);
            Assert.Equal("error", (await client.Next())!.Kind);
        }
        await Refused(new NetworkMessage { Kind = "create", PlayerCount = 2, Version = "0.3.2" });
        await Refused(new NetworkMessage { Kind = "create", PlayerCount = 2, ContentHash = "0000000000000000" });
        await Refused(new NetworkMessage { Kind = "join", Room = "NOROOM" });
        await Refused(new NetworkMessage { Kind = "create", PlayerCount = 5 });

        var (host, guest, room) = await StartRoom();
        // The room has already started, so a third join is refused.
        await Refused(new NetworkMessage { Kind = "join", Room = room });
        // A config request from the guest gets an error for the guest and an abort for the host.
        await guest.Send(new NetworkMessage { Kind = "config", Config = new NetworkConfig() });
        await guest.Expect("error");
        await host.Expect("abort");
        // The clients are disposed by hand because the variables are reassigned for the next room.
        host.Dispose(); guest.Dispose();

        (host, guest, _) = await StartRoom();
        // The guest sends a frame that claims seat 0, which is not its own seat.
        await guest.Send(Frame(0, 0));
        await guest.Expect("error");
        await host.Expect("abort");
        host.Dispose(); guest.Dispose();

        (host, guest, _) = await StartRoom();
        await host.Send(new NetworkMessage { Kind = "config", Config = new NetworkConfig { TurnRate = 30 } });
        await host.Expect("configProposal");
        // A second proposal while one is still pending is refused, and the room is aborted.
        await host.Send(new NetworkMessage { Kind = "config", Config = new NetworkConfig { TurnRate = 12 } });
        await host.Expect("error");
        await guest.Expect("configProposal");
        await guest.Expect("abort");
        host.Dispose(); guest.Dispose();
    }

    [Fact]
    public async Task LeavingRenumbersSeatsBeforeTheStartAbortsAfterAndHealthCountsRooms()
    {
        using var first = await Client.Open(relay.Http);
        // Three seats keep the room in the lobby while only two clients have joined.
        await first.Send(new NetworkMessage { Kind = "create", PlayerCount = 3 });
        string room = (await first.Expect("joined")).Room;
        await first.Expect("lobby");
        using var second = await Client.Open(relay.Http);
        await second.Send(new NetworkMessage { Kind = "join", Room = room });
        Assert.Equal(1, (await second.Expect("joined")).PlayerId);
        await second.Expect("lobby");
        using var http = new HttpClient();
        var health = JsonDocument.Parse(await http.GetStringAsync(relay.Http + "/health")).RootElement;
        Assert.Equal(("ok", Rules.Version), (health.GetProperty("status").GetString(), health.GetProperty("version").GetString()));
        // The relay is shared with other tests, so only a lower bound on the room count is
        // checked.
        Assert.True(health.GetProperty("rooms").GetInt32() >= 1);
        await first.Close();
        // Leaving before the start moves the remaining client down to seat 0 and shrinks the lobby
        // to one player.
        Assert.Equal(0, (await second.Expect("joined")).PlayerId);
        Assert.Single((await second.Expect("lobby")).Players);

        var (host, guest, _) = await StartRoom();
        using var g = guest;
        await host.Close();
        // Leaving after the start aborts the room for the client that stays.
        await guest.Expect("abort");
    }
}
