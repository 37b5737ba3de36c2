using System;
using System.Collections.Generic;

namespace Strategy.Core
{
    [Serializable]
    public sealed class NetworkConfig
    {
        private static readonly int[] Rates = { 8, 12, 16, 20, 24, 30, 60 };
        /// <summary>Turns per second, and how many turns ahead input is scheduled.</summary>
        public int TurnRate = 20, DelayTurns = 2;
        public bool Automatic;
        /// <summary>The proposal number a coordinator gave this configuration.</summary>
        public int Version;
        public int DelayMilliseconds => DelayTurns * 1000 / TurnRate;
        public NetworkConfig Copy() => (NetworkConfig)MemberwiseClone();

        public void Validate()
        {
            if (Array.IndexOf(Rates, TurnRate) < 0 || DelayTurns < 1 || DelayTurns > 8) throw new ArgumentException("Neplatné síťové parametry.");
        }
    }

    /// <summary>One lockstep turn: its commands, then Steps ticks starting at TickStart.</summary>
    [Serializable]
    public sealed class TurnRecord
    {
        public int Turn, TickStart, Steps;
        public string StateHash;
        public NetworkConfig Config;
        public List<GameCommand> Commands = new List<GameCommand>();
    }

    /// <summary>One player's commands for one turn.</summary>
    [Serializable]
    public sealed class InputFrame
    {
        public int PlayerId, Turn;
        public List<GameCommand> Commands = new List<GameCommand>();
    }

    public sealed class LockstepGame
    {
        public Simulation Simulation { get; private set; }
        public int NextTurn { get; private set; }
        public event Action<GameCommand, bool> CommandApplied;

        public LockstepGame(MatchSetup setup) { Simulation = new Simulation(setup); }

        public LockstepGame(GameState snapshot, int nextTurn)
        {
            Simulation = new Simulation(snapshot);
            NextTurn = nextTurn;
        }

        public void Apply(TurnRecord record)
        {
            if (record == null || record.Turn != NextTurn) throw new InvalidOperationException("Turn out of order.");
            if (record.Commands != null)
                foreach (GameCommand command in record.Commands)
                {
                    bool accepted = Simulation.Apply(command);
                    CommandApplied?.Invoke(command, accepted);
                }
            for (int i = 0; i < record.Steps; i++) Simulation.Step();
            NextTurn++;
        }
    }

    /// <summary>Every message between a client and the relay; Kind says which fields are used.</summary>
    [Serializable]
    public sealed class NetworkMessage
    {
        public string Kind, Room, Name, Error, Hash;
        public string Version = Rules.Version, ContentHash = ContentSignature.Value;
        public int PlayerCount, PlayerId, Number;
        public long Timestamp;
        public Faction Faction;
        public NetworkConfig Config;
        public MatchSetup Setup;
        public List<PlayerSetup> Players;
        public InputFrame Frame;
        public TurnRecord Turn;
    }

    /// <summary>
    /// Gathers every player's frame for a turn into a TurnRecord, and switches network
    /// configurations at a turn all players agreed on.
    /// </summary>
    public sealed class TurnCoordinator
    {
        private readonly int players;
        private readonly Dictionary<int, InputFrame[]> frames = new Dictionary<int, InputFrame[]>();
        private readonly HashSet<int> acknowledged = new HashSet<int>();
        private NetworkConfig pending, scheduled;
        private int epochStart, tickStart, versions, window;
        public NetworkConfig Config { get; private set; }
        public int NextTurn { get; private set; }
        public int ProposedVersion => pending == null ? -1 : pending.Version;

        public TurnCoordinator(int players, NetworkConfig config)
        {
            config.Validate();
            this.players = players;
            Config = config.Copy();
            versions = Config.Version;
            window = Config.DelayTurns;
        }

        /// <summary>
        /// A client sends input up to DelayTurns past the last turn it applied, which is before
        /// NextTurn; the window keeps the largest delay in force so far, so frames sent before a
        /// shorter delay took effect still pass.
        /// </summary>
        public bool Submit(InputFrame frame)
        {
            if (frame == null || frame.PlayerId < 0 || frame.PlayerId >= players || frame.Turn < NextTurn || frame.Turn >= NextTurn + window) return false;
            if (!frames.TryGetValue(frame.Turn, out InputFrame[] turn)) frames[frame.Turn] = turn = new InputFrame[players];
            if (turn[frame.PlayerId] != null) return false;
            frame.Commands ??= new List<GameCommand>();
            foreach (GameCommand command in frame.Commands) if (command != null) command.PlayerId = frame.PlayerId;
            turn[frame.PlayerId] = frame;
            return true;
        }

        public TurnRecord TakeReady()
        {
            if (!frames.TryGetValue(NextTurn, out InputFrame[] turn) || Array.IndexOf(turn, null) >= 0) return null;
            if (scheduled != null) { Config = scheduled; scheduled = null; epochStart = NextTurn; }
            // Rates that do not divide 60 alternate step counts, e.g. 7 and 8 at 8 turns per second.
            int k = NextTurn - epochStart, steps = (k + 1) * Rules.TickRate / Config.TurnRate - k * Rules.TickRate / Config.TurnRate;
            TurnRecord record = new TurnRecord { Turn = NextTurn, TickStart = tickStart, Steps = steps, Config = Config.Copy() };
            foreach (InputFrame frame in turn) foreach (GameCommand command in frame.Commands) if (command != null) record.Commands.Add(command);
            frames.Remove(NextTurn);
            tickStart += steps;
            NextTurn++;
            return record;
        }

        public NetworkConfig Propose(NetworkConfig config)
        {
            if (pending != null) throw new InvalidOperationException("Jiná změna síťových parametrů čeká na potvrzení.");
            config.Validate();
            pending = config.Copy();
            pending.Version = ++versions;
            acknowledged.Clear();
            return pending.Copy();
        }

        /// <summary>
        /// Once every player acknowledged the pending configuration, it takes effect at the next
        /// turn handed out, which is returned; else -1.
        /// </summary>
        public int Acknowledge(int player, int version)
        {
            if (pending == null || version != pending.Version || player < 0 || player >= players) return -1;
            acknowledged.Add(player);
            if (acknowledged.Count < players) return -1;
            scheduled = pending; pending = null;
            window = Math.Max(window, scheduled.DelayTurns);
            return NextTurn;
        }
    }

    /// <summary>One player's outgoing input: commands queue up and leave in the next frame.</summary>
    public sealed class InputPipeline
    {
        private const int Capacity = 64;
        private readonly int player;
        private readonly List<GameCommand> queued = new List<GameCommand>();
        private int sequence, nextTurn;

        public InputPipeline(int player) { this.player = player; }

        public bool Queue(GameCommand command)
        {
            if (command == null || queued.Count >= Capacity) return false;
            command.PlayerId = player;
            command.Sequence = ++sequence;
            queued.Add(command);
            return true;
        }

        public IEnumerable<InputFrame> FillThrough(int turn)
        {
            List<InputFrame> result = new List<InputFrame>();
            for (; nextTurn <= turn; nextTurn++)
            {
                result.Add(new InputFrame { PlayerId = player, Turn = nextTurn, Commands = new List<GameCommand>(queued) });
                queued.Clear();
            }
            return result;
        }
    }
}
