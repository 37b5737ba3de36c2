/*
 * Runs one match in one of three modes: offline play against bots, online play through a relay
 * over a WebSocket transport, or playback of a recorded replay document. Each start method fills
 * Game, Setup and Config. Update then turns elapsed time into lockstep turns at Config.TurnRate.
 * Offline, every player's InputPipeline submits frames to a local TurnCoordinator, and its ready
 * turns are queued. Online, the local pipeline's frames are sent to the relay, and ready turns
 * arrive as "turn" messages in Handle. Any caught exception, transport error, or abort or error
 * message sets aborted, which ends Running and stops all further turns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Strategy.Core;

namespace Strategy.Client
{
    /// <summary>
    /// Update must be called every frame: it is the only place where transport messages are read
    /// and turns are applied. Dispose only releases the transport.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        public LockstepGame Game { get; private set; }
        public MatchSetup Setup { get; private set; }
        /// <summary>
        /// Starts as a default instance so that Interpolation can read TurnRate before any mode has
        /// started.
        /// </summary>
        public NetworkConfig Config { get; private set; } = new();
        public ReplayRecorder Recorder { get; private set; }
        public ReplayPlayer Replay { get; private set; }
        public int LocalPlayer { get; private set; }
        public bool Online { get; private set; }
        /// <summary>
        /// The status delegate is evaluated on every read, so closures such as the lobby one show
        /// the current RoomCode and LobbyPlayers.
        /// </summary>
        public string Status => status();
        public bool Paused;
        public bool Stalled { get; private set; }
        public int RttMilliseconds { get; private set; }
        /// <summary>
        /// Counts turns that have been received or produced but not yet applied by Update.
        /// </summary>
        public int BufferedTurns => turns.Count;
        public double LastTurnMilliseconds;
        public bool IsReplay => Replay != null;
        /// <summary>
        /// False before any game exists, once the simulation reports Finished, and after any abort.
        /// </summary>
        public bool Running => Game != null && !Game.Simulation.State.Finished && !aborted;
        /// <summary>
        /// Fraction of the next turn already accumulated, clamped to 1; for example, 0.05 s
        /// accumulated at TurnRate 10 gives 0.5.
        /// </summary>
        public double Interpolation => Math.Min(1, accumulator * Config.TurnRate);
        public event Action ChangedGame;
        public event Action BeforeTurn;
        public event Action<GameCommand> CommandQueued;
        public event Action<string> CommandFailed;
        /// <summary>
        /// Turns ready to apply, in order. TakeLocalTurns fills it offline and "turn" messages fill
        /// it online; Update dequeues one per applied turn.
        /// </summary>
        readonly Queue<TurnRecord> turns = new();
        /// <summary>
        /// Holds the last 15 round-trip times, which are used for the percentile sent in "metrics".
        /// </summary>
        readonly Queue<double> pingSamples = new();
        IGameTransport transport;
        NetworkMessage hello;
        /// <summary>
        /// helloSent makes the create or join message go out once, on the first Update after the
        /// transport connects. Nothing in this class clears aborted once it is set.
        /// </summary>
        bool helloSent, aborted;
        Func<string> status = () => "";
        TurnCoordinator localCoordinator;
        InputPipeline[] pipelines;
        InputPipeline localInput;
        /// <summary>
        /// Seconds of elapsed time not yet consumed by turns; Update caps it at 1 second.
        /// </summary>
        double accumulator;
        /// <summary>
        /// Real time of the last ping sent; it starts at 0, so the first ping goes out as soon as
        /// the transport is connected.
        /// </summary>
        double lastPing;
        public float ReplaySpeed = 1;

        /// <summary>
        /// Player 0 is the local player and every other seat is driven by SimpleBot. Each pipeline
        /// is first filled through turn DelayTurns - 1 (for example, turn 2 when DelayTurns is 3).
        /// Later frames are only produced after turns are applied, so without this prefill the
        /// coordinator would never have a complete first turn.
        /// </summary>
        public void StartOffline(MatchSetup setup, NetworkConfig config)
        {
            Setup = setup;
            Config = config.Copy();
            LocalPlayer = 0;
            Game = new LockstepGame(setup);
            Recorder = new ReplayRecorder(setup);
            localCoordinator = new TurnCoordinator(setup.Players.Count, Config);
            pipelines = new InputPipeline[setup.Players.Count];
            for (int i = 0; i < pipelines.Length; i++)
            {
                pipelines[i] = new InputPipeline(i);
                foreach (var frame in pipelines[i].FillThrough(Config.DelayTurns - 1)) localCoordinator.Submit(frame);
            }
            localInput = pipelines[0];
            // Moves the turns the prefill already completed into the queue, so the first Update
            // has something to apply.
            TakeLocalTurns();
            status = () => Localization.T("Lokální lockstep · botové");
            ChangedGame?.Invoke();
        }

        /// <summary>
        /// Only opens the transport and stores the hello message. Update sends it once the
        /// transport is connected, and the game itself is built when the relay sends "start". The
        /// map setup is included only when creating a room.
        /// </summary>
        public void Connect(string url, bool create, string room, string name, int count, Faction faction, NetworkConfig config, MatchSetup mapSetup = null)
        {
            Online = true;
            Config = config.Copy();
            transport = TransportFactory.WebSocket();
            hello = new NetworkMessage
            {
                Kind = create ? "create" : "join",
                Room = room,
                Name = name,
                PlayerCount = count,
                Faction = faction,
                Config = config.Copy(),
                Setup = create ? mapSetup : null
            };
            transport.Connect(url);
            status = () => Localization.T("Připojuji k relay…");
        }

        /// <summary>
        /// The ReplayPlayer owns the simulation, so Game is re-read from it after every step or
        /// seek. Config comes from the first recorded turn, or is a default when the document has
        /// no turns.
        /// </summary>
        public void StartReplay(ReplayDocument document)
        {
            Replay = new ReplayPlayer(document);
            Game = Replay.Game;
            Setup = document.Setup;
            Config = document.Turns.Count > 0 ? document.Turns[0].Config.Copy() : new NetworkConfig();
            status = () => "Replay";
            ChangedGame?.Invoke();
        }

        /// <summary>
        /// Commands are accepted only while running, outside replays, and once a local pipeline
        /// exists. Rejection is reported through CommandFailed rather than thrown, and a false
        /// return from the pipeline is reported as a full queue.
        /// </summary>
        public void Queue(GameCommand command)
        {
            if (Running && !IsReplay && localInput != null)
            {
                if (localInput.Queue(command)) CommandQueued?.Invoke(command);
                else CommandFailed?.Invoke(Localization.T("Fronta příkazů je plná."));
            }
            else
                CommandFailed?.Invoke(Localization.T("Teď nelze zadávat herní příkazy."));
        }

        /// <summary>
        /// Services the transport first (hello, inbound messages, error, and a ping every 2 seconds
        /// of real time), then advances turns. Pausing stops turns but not networking.
        /// </summary>
        public void Update(double elapsed)
        {
            if (transport != null)
            {
                if (transport.Connected && !helloSent) { Send(hello); helloSent = true; }
                // A message that fails to parse or handle aborts the session, but the loop keeps
                // draining the remaining received text in this call.
                while (transport.TryReceive(out string text))
                    try
                    {
                        Handle(JsonUtility.FromJson<NetworkMessage>(text));
                    }
                    catch (Exception e)
                    {
                        status = () => Localization.T(e.Message);
                        aborted = true;
                    }
                // Only a session that is not yet aborted takes the transport error as its status,
                // so the first failure message is kept.
                if (!aborted && !string.IsNullOrEmpty(transport.Error)) { status = () => transport.Error; aborted = true; }
                if (transport.Connected && Time.realtimeSinceStartupAsDouble - lastPing >= 2)
                {
                    lastPing = Time.realtimeSinceStartupAsDouble;
                    Send(new NetworkMessage { Kind = "ping", Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                }
            }
            // Because && binds tighter than ||, the replay-end condition applies only when a
            // replay is active.
            if (Game == null || aborted || Paused || IsReplay && (Replay.AtEnd || replayWasEnded)) return;
            // Replay time is scaled by ReplaySpeed. The 1-second cap limits how far turns can fall
            // behind after a long frame; at TurnRate 10 that is at most 10 turns of backlog.
            accumulator = Math.Min(accumulator + elapsed * (IsReplay ? ReplaySpeed : 1), 1);
            int appliedTurns = 0;
            Stalled = false;
            // Applies one turn per 1/TurnRate seconds of accumulated time. The post-increment
            // check allows at most 12 turns per call, and the loop stops once the simulation
            // finishes.
            while (accumulator >= 1.0 / Config.TurnRate && appliedTurns++ < 12 && !Game.Simulation.State.Finished)
            {
                // With no turn available, the accumulated time is kept so the session can catch up
                // when turns arrive, though still within the 1-second cap.
                if (!IsReplay && turns.Count == 0) { Stalled = true; return; }
                long started = Stopwatch.GetTimestamp();
                BeforeTurn?.Invoke();
                try
                {
                    if (IsReplay)
                    {
                        if (Replay.AtEnd) return;
                        // Config is read for Game.NextTurn before Step, because stepping advances
                        // NextTurn to the following turn.
                        Config = Replay.Document.Turns[Game.NextTurn].Config.Copy();
                        Replay.Step();
                        Game = Replay.Game;
                    }
                    else
                    {
                        var record = turns.Dequeue();
                        // Config follows each applied record, so a committed change takes effect
                        // from the turn that carries it.
                        Config = record.Config.Copy();
                        Game.Apply(record);
                        Recorder.Record(record, Game);
                        if (Online)
                        {
                            // A state hash is sent on every 20th turn (0, 20, 40, …) and on the
                            // final turn.
                            if (record.Turn % 20 == 0 || Game.Simulation.State.Finished)
                                Send(new NetworkMessage { Kind = "hash", Number = record.Turn, Hash = Game.Simulation.Hash() });
                            // Keeps local input DelayTurns ahead of the applied turn; for example,
                            // after turn 10 with DelayTurns 3, frames are produced through turn 13
                            // and each is sent.
                            foreach (var frame in localInput.FillThrough(record.Turn + Config.DelayTurns)) Send(new NetworkMessage { Kind = "frame", Frame = frame });
                        }
                        else
                        {
                            // Bots queue commands for every non-local player, then every pipeline
                            // fills to the same horizon. TakeLocalTurns collects any turns this
                            // completes.
                            for (int player = 0; player < pipelines.Length; player++)
                            {
                                if (player != LocalPlayer)
                                    foreach (var command in SimpleBot.Commands(Game.Simulation, player, record.Turn))
                                        pipelines[player].Queue(command);
                                foreach (var frame in pipelines[player].FillThrough(record.Turn + Config.DelayTurns))
                                    localCoordinator.Submit(frame);
                            }
                            TakeLocalTurns();
                        }
                    }
                    // Config may have been replaced above, so one turn's length can exceed what
                    // the loop check used; the floor keeps accumulator from going negative.
                    accumulator = Math.Max(0, accumulator - 1.0 / Config.TurnRate);
                    LastTurnMilliseconds = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                }
                catch (Exception e)
                {
                    status = () => Localization.T("Simulace zastavena: ") + Localization.T(e.Message);
                    aborted = true;
                    return;
                }
            }
        }
        /// <summary>
        /// Drains every turn the coordinator reports ready, in order, until it returns null.
        /// </summary>
        void TakeLocalTurns()
        {
            TurnRecord record;
            while ((record = localCoordinator.TakeReady()) != null) turns.Enqueue(record);
        }
        /// <summary>
        /// Valid only after Connect has created the transport; messages travel as JSON text.
        /// </summary>
        void Send(NetworkMessage message) => transport.Send(JsonUtility.ToJson(message));
        /// <summary>
        /// Dispatches on Kind and ignores unknown kinds. A null message throws, which the catch in
        /// Update turns into an abort.
        /// </summary>
        void Handle(NetworkMessage message)
        {
            if (message == null) throw new ArgumentException("Invalid relay response.");
            switch (message.Kind)
            {
                case "joined": LocalPlayer = message.PlayerId; RoomCode = message.Room; status = () => Localization.T("Místnost ") + RoomCode; break;
                case "lobby":
                    LobbyPlayers = message.Players;
                    status = () => Localization.T("Místnost ") + RoomCode + " · " + LobbyPlayers.Count + "/" + message.PlayerCount;
                    break;
                // Builds a fresh game, recorder and local pipeline from the relay's setup and
                // config, resets the accumulator, and sends the prefill frames through DelayTurns
                // - 1.
                case "start":
                    Setup = message.Setup;
                    Config = message.Config.Copy();
                    Game = new LockstepGame(Setup);
                    Recorder = new ReplayRecorder(Setup);
                    localInput = new InputPipeline(LocalPlayer);
                    accumulator = 0;
                    foreach (var frame in localInput.FillThrough(Config.DelayTurns - 1)) Send(new NetworkMessage { Kind = "frame", Frame = frame });
                    status = () => "Online lockstep · TCP/WebSocket relay";
                    ChangedGame?.Invoke();
                    break;
                case "turn":
                    // More than 256 unapplied turns throws, which aborts the session through the
                    // catch in Update.
                    if (turns.Count > 256) throw new InvalidOperationException("Excessive turn backlog.");
                    turns.Enqueue(message.Turn);
                    break;
                case "configProposal":
                    // An invalid proposal throws here and aborts the session; a valid one is
                    // acknowledged by its version.
                    message.Config.Validate();
                    Send(new NetworkMessage { Kind = "configAck", Number = message.Config.Version });
                    status = () => Localization.T("Potvrzuji změnu síťových parametrů…");
                    break;
                case "configCommit": status = () => Localization.T("Změna konfigurace od turnu ") + message.Number; break;
                case "pong":
                    // Measures round-trip time from the echoed send timestamp, floored at zero.
                    double rtt = Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - message.Timestamp);
                    pingSamples.Enqueue(rtt);
                    if (pingSamples.Count > 15) pingSamples.Dequeue();
                    var samples = pingSamples.ToArray();
                    Array.Sort(samples);
                    // Shows the latest sample, while the relay is sent the percentile below.
                    RttMilliseconds = (int)rtt;
                    // The index is min(n - 1, floor(n × 0.95)) into the sorted samples; for
                    // example, 15 samples give index 14, the largest.
                    Send(new NetworkMessage { Kind = "metrics", Number = (int)samples[Math.Min(samples.Length - 1, (int)(samples.Length * 0.95))] });
                    break;
                case "abort":
                // The relay's message becomes the status and the session stops.
                case "error": status = () => message.Error; aborted = true; break;
            }
        }
        /// <summary>
        /// Validation runs first and can throw to the caller even during a replay. Online, only
        /// player 0 sends the request. Offline, the proposal is acknowledged at once for every
        /// player, and the coordinator chooses the turn at which it applies.
        /// </summary>
        public void ChangeConfiguration(NetworkConfig config)
        {
            config.Validate();
            if (IsReplay || !Running) return;
            if (Online)
            { if (LocalPlayer == 0) Send(new NetworkMessage { Kind = "config", Config = config }); }
            else
            {
                try
                {
                    var proposal = localCoordinator.Propose(config);
                    for (int player = 0; player < pipelines.Length; player++)
                        localCoordinator.Acknowledge(player, proposal.Version);
                    status = () => Localization.T("Změna potvrzena; čekám na společný turn.");
                }
                catch (InvalidOperationException e) { status = () => Localization.T(e.Message); }
            }
        }
        public List<PlayerSetup> LobbyPlayers = new();
        bool replayWasEnded;
        public string RoomCode = "";
        /// <summary>
        /// Resets the accumulator and end flag after seeking. Config comes from the turn at the new
        /// position, except at the end, where the previous Config is kept.
        /// </summary>
        public void SeekReplay(int tick)
        {
            if (!IsReplay) return;
            Replay.Seek(tick); Game = Replay.Game; accumulator = 0; replayWasEnded = false;
            Config = Replay.AtEnd ? Config : Replay.Document.Turns[Game.NextTurn].Config.Copy();
            ChangedGame?.Invoke();
        }
        public void Dispose() => transport?.Dispose();
    }


    /// <summary>
    /// Moves text messages between the game thread and background tasks through concurrent queues.
    /// One task connects and receives, another sends, and the game polls TryReceive.
    /// </summary>
    public sealed class DesktopWebSocketTransport : IGameTransport, IDisposable
    {
        readonly System.Net.WebSockets.ClientWebSocket socket = new();
        readonly System.Threading.CancellationTokenSource cancellation = new();
        readonly System.Collections.Concurrent.ConcurrentQueue<string> received = new(), outgoing = new();
        readonly System.Threading.SemaphoreSlim signal = new(0);
        /// <summary>
        /// Volatile so the game thread sees values written by the background tasks.
        /// </summary>
        volatile bool connected;
        volatile string error;
        public bool Connected => connected;
        public string Error => error;
        /// <summary>
        /// Returns immediately; connecting and the receive loop run on a thread-pool task. Loopback
        /// addresses skip any proxy.
        /// </summary>
        public void Connect(string url)
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var uri = new Uri(url);
                    if (uri.IsLoopback) socket.Options.Proxy = null;
                    await socket.ConnectAsync(uri, cancellation.Token);
                    connected = true;
                    // The sender loop starts only after the connection succeeds.
                    _ = Sender();
                    var buffer = new byte[8192];
                    // Each iteration assembles the fragments of one message into a stream before
                    // decoding it as UTF-8 text.
                    while (!cancellation.IsCancellationRequested && socket.State == System.Net.WebSockets.WebSocketState.Open)
                    {
                        using var stream = new System.IO.MemoryStream();
                        System.Net.WebSockets.WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation.Token);
                            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) throw new InvalidOperationException("Relay connection closed.");
                            // A single message may not exceed 2 MiB (2097152 bytes); larger input
                            // ends the connection with an error.
                            if (stream.Length + result.Count > 2097152) throw new InvalidOperationException("Oversized server message.");
                            stream.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);
                        received.Enqueue(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
                        // More than 512 unread messages ends the connection.
                        if (received.Count > 512) throw new InvalidOperationException("Client receive backlog exceeded.");
                    }
                }
                catch (Exception e) { if (!cancellation.IsCancellationRequested) error = e.Message; }
                finally { connected = false; }
            });
        }
        /// <summary>
        /// The semaphore is released once per Send, and each wait sends at most one queued message
        /// as a single complete text frame, so messages go out one at a time in queue order.
        /// </summary>
        async System.Threading.Tasks.Task Sender()
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    await signal.WaitAsync(cancellation.Token);
                    if (outgoing.TryDequeue(out string message))
                    {
                        var data = System.Text.Encoding.UTF8.GetBytes(message);
                        await socket.SendAsync(new ArraySegment<byte>(data), System.Net.WebSockets.WebSocketMessageType.Text, true, cancellation.Token);
                    }
                }
            }
            catch (Exception e) { if (!cancellation.IsCancellationRequested) { error = e.Message; connected = false; } }
        }
        /// <summary>
        /// With more than 512 messages pending, the message is dropped and the transport reports an
        /// error and disconnects.
        /// </summary>
        public void Send(string message) { if (outgoing.Count > 512) { error = "Client send backlog exceeded."; connected = false; return; } outgoing.Enqueue(message); signal.Release(); }
        public bool TryReceive(out string message) => received.TryDequeue(out message);
        /// <summary>
        /// Cancels before aborting the socket, so the background tasks do not record the resulting
        /// exceptions as errors.
        /// </summary>
        public void Dispose() { connected = false; cancellation.Cancel(); socket.Abort(); socket.Dispose(); }
    }

    public sealed class BrowserWebSocketTransport : IGameTransport, IDisposable
    {
        public bool Connected { get; private set; }
        public string Error { get; private set; }
        readonly Queue<string> received = new();
        NetworkBridge bridge;
        public void Connect(string url)
        {
            bridge = new GameObject("StrategyNetworkBridge").AddComponent<NetworkBridge>();
            bridge.Transport = this;
            Error = "Browser transport is only available in a web build.";
        }
        public void Opened() => Connected = true;
        /// <summary>
        /// At 512 queued messages, the text is dropped and the transport is marked disconnected
        /// with an error.
        /// </summary>
        public void Received(string text) { if (received.Count >= 512) { Error = "Client receive backlog exceeded."; Connected = false; } else received.Enqueue(text); }
        public void Closed(string message) { Connected = false; Error = message; }
        public void Send(string message) { }
        public bool TryReceive(out string message) { if (received.Count == 0) { message = null; return false; } message = received.Dequeue(); return true; }
        public void Dispose() { Connected = false; if (bridge != null) UnityLifetime.Release(bridge.gameObject); }
    }

    public sealed class NetworkBridge : MonoBehaviour
    {
        public BrowserWebSocketTransport Transport;
        public void OnWebOpen(string unused) => Transport.Opened();
        public void OnWebMessage(string text) => Transport.Received(text);
        public void OnWebClose(string error) => Transport.Closed(error);
    }

    public static class TransportFactory
    {
        /// <summary>
        /// Returns the desktop transport.
        /// </summary>
        public static IGameTransport WebSocket() => new DesktopWebSocketTransport();
    }
}
