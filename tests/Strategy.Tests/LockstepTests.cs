/*
 * Checks the lockstep turn pipeline. InputPipelines put each player's queued commands into
 * per-turn InputFrames. A TurnCoordinator collects one frame per player per turn and releases a
 * TurnRecord only when every player has sent the next turn. LockstepGame applies each record to
 * its simulation. Before the first turn each pipeline fills turns up to DelayTurns - 1, and after
 * every record it fills through Turn + DelayTurns, so the next turn is always complete. Further
 * tests cover refused frames, config changes that commit at a later turn, and bot matches
 * scheduled the same way.
 */
using Strategy.Core;
using Xunit;

namespace Strategy.Tests;

public class LockstepTests
{
    /// <summary>
    /// Targets 20 * 256 on both axes, the same scale as the 256 multiples used for entity positions
    /// below.
    /// </summary>
    static GameCommand Move(int entity) => new() { Kind = CommandKind.Move, EntityIds = [entity], X = 20 * 256, Y = 20 * 256 };

    [Fact]
    public void PipelinesThroughOneCoordinatorKeepTwoGamesInStep()
    {
        var config = new NetworkConfig { TurnRate = 8, DelayTurns = 3 };
        var coordinator = new TurnCoordinator(2, config);
        var inputs = new[] { new InputPipeline(0), new InputPipeline(1) };
        var games = new[] { new LockstepGame(MatchSetup.Demo(2, Faction.Frontier)), new LockstepGame(MatchSetup.Demo(2, Faction.Frontier)) };
        // Preloads turns 0 to 2 with empty frames, so the first three records are ready before any
        // command exists.
        foreach (var input in inputs) foreach (var frame in input.FillThrough(config.DelayTurns - 1)) Assert.True(coordinator.Submit(frame));
        // These commands go into the next frame each pipeline fills, which is turn 3, after record
        // 0 is taken.
        Assert.True(inputs[1].Queue(Move(13)));
        Assert.True(inputs[0].Queue(Move(3)));
        Assert.True(inputs[0].Queue(Move(4)));
        var records = new List<TurnRecord>();
        for (int turn = 0; turn < 40; turn++)
        {
            var record = coordinator.TakeReady();
            Assert.NotNull(record);
            records.Add(record);
            foreach (var game in games) game.Apply(record);
            // After taking turn t, each pipeline fills through t + 3, which keeps three turns
            // submitted ahead.
            foreach (var input in inputs) foreach (var frame in input.FillThrough(record.Turn + config.DelayTurns)) Assert.True(coordinator.Submit(frame));
        }
        var commands = records[3].Commands;
        // Within a record, commands are ordered by player id and then by each player's sequence,
        // not by the order they were queued across players.
        Assert.Equal([0, 0, 1], commands.Select(c => c.PlayerId));
        Assert.Equal([3, 4, 13], commands.Select(c => c.EntityIds[0]));
        Assert.True(commands[1].Sequence > commands[0].Sequence);
        // At 8 turns and 60 ticks per second a turn covers 7.5 ticks. This is split as alternating
        // 7 and 8, so 40 turns reach exactly 300 ticks.
        Assert.Equal([7, 8, 7, 8], records.Take(4).Select(r => r.Steps));
        Assert.Equal(records[5].TickStart + records[5].Steps, records[6].TickStart);
        Assert.Equal(40 * 60 / 8, games[0].Simulation.State.Tick);
        // Both games applied the same records, so their hashes must match.
        Assert.Equal(games[0].Simulation.Hash(), games[1].Simulation.Hash());
        // Entity 3 has left its starting cell centre, which shows the move command was applied.
        Assert.NotEqual(3 * 256 + 128, games[0].Simulation.Find(3).X);
    }

    [Fact]
    public void CoordinatorRefusesDuplicateTakenForeignAndLateFrames()
    {
        var coordinator = new TurnCoordinator(2, new NetworkConfig { DelayTurns = 2 });
        Assert.True(coordinator.Submit(new InputFrame { PlayerId = 0, Turn = 0 }));
        // A second frame for the same player and turn is refused.
        Assert.False(coordinator.Submit(new InputFrame { PlayerId = 0, Turn = 0 }));
        // Player ids must lie in 0..1 for two players.
        Assert.False(coordinator.Submit(new InputFrame { PlayerId = 2, Turn = 0 }));
        Assert.False(coordinator.Submit(new InputFrame { PlayerId = -1, Turn = 1 }));
        // Before any turn is taken, only turns below DelayTurns are accepted, so turn 2 is too far
        // ahead.
        Assert.False(coordinator.Submit(new InputFrame { PlayerId = 1, Turn = 2 }));
        Assert.True(coordinator.Submit(new InputFrame { PlayerId = 1, Turn = 1 }));
        // Player 1 has not yet sent turn 0, so nothing is ready.
        Assert.Null(coordinator.TakeReady());
        Assert.True(coordinator.Submit(new InputFrame { PlayerId = 1, Turn = 0, Commands = [new GameCommand { PlayerId = 0 }] }));
        var record = coordinator.TakeReady();
        // The command claims player 0, but it arrived in player 1's frame, and the record carries
        // player 1.
        Assert.Equal(1, record.Commands.Single().PlayerId);
        // Turn 0 has already been taken, so a late frame for it is refused.
        Assert.False(coordinator.Submit(new InputFrame { PlayerId = 0, Turn = 0 }));
    }

    [Fact]
    public void ConfigChangeTakesEffectAtTheCommitTurn()
    {
        var coordinator = new TurnCoordinator(2, new NetworkConfig { TurnRate = 20, DelayTurns = 2 });
        void Feed(int turn) { coordinator.Submit(new InputFrame { PlayerId = 0, Turn = turn }); coordinator.Submit(new InputFrame { PlayerId = 1, Turn = turn }); }
        Feed(0); Feed(1);
        // At 20 turns per second, each turn is 60 / 20 = 3 ticks.
        Assert.Equal(3, coordinator.TakeReady().Steps);
        // A turn rate of 7 is rejected as an argument.
        Assert.Throws<ArgumentException>(() => coordinator.Propose(new NetworkConfig { TurnRate = 7 }));
        var proposal = coordinator.Propose(new NetworkConfig { TurnRate = 12, DelayTurns = 6 });
        Assert.Equal(proposal.Version, coordinator.ProposedVersion);
        // A second proposal while one is pending is refused.
        Assert.Throws<InvalidOperationException>(() => coordinator.Propose(new NetworkConfig()));
        // -1 means no commit yet. Player 0's acknowledgement alone does not commit, and player 1's
        // stale version is ignored.
        Assert.Equal(-1, coordinator.Acknowledge(0, proposal.Version));
        Assert.Equal(-1, coordinator.Acknowledge(1, proposal.Version - 1));
        int commit = coordinator.Acknowledge(1, proposal.Version);
        Assert.Equal(1, commit);
        Assert.Equal(-1, coordinator.ProposedVersion);
        var switched = coordinator.TakeReady();
        // The new config starts at the commit turn 1 with 60 / 12 = 5 steps. That turn begins at
        // tick 3, right after turn 0's three ticks.
        Assert.Equal((commit, 12, 6, 5, 3), (switched.Turn, switched.Config.TurnRate, switched.Config.DelayTurns, switched.Steps, switched.TickStart));
        // Frames sent with the longer delay now fit the window.
        for (int turn = 2; turn <= switched.Turn + 6; turn++) Feed(turn);
        Assert.NotNull(coordinator.TakeReady());
        // After turn 2 is taken, the window reaches 2 + 6 = 8, so turn 9 is refused.
        Assert.False(coordinator.Submit(new InputFrame { PlayerId = 0, Turn = 9 }));
    }

    /// <summary>An offline match of bots only, scheduled as GameSession does.</summary>
    static List<GameState> PlayBots(bool noAttacks, int seconds)
    {
        var setup = MatchSetup.Demo(2, Faction.Frontier);
        foreach (var player in setup.Players) { player.IsBot = true; player.NoAttacks = noAttacks; }
        var config = new NetworkConfig();
        var game = new LockstepGame(setup);
        var coordinator = new TurnCoordinator(2, config);
        var pipelines = new[] { new InputPipeline(0), new InputPipeline(1) };
        foreach (var pipeline in pipelines) foreach (var frame in pipeline.FillThrough(config.DelayTurns - 1)) coordinator.Submit(frame);
        var states = new List<GameState>();
        TurnRecord record;
        // The loop ends when no record is ready or when the tick reaches seconds × 60.
        while ((record = coordinator.TakeReady()) != null && game.Simulation.State.Tick < seconds * 60)
        {
            game.Apply(record);
            for (int player = 0; player < 2; player++)
            {
                // Bots decide from the state after this turn, and their commands land in the frame
                // DelayTurns ahead.
                foreach (var command in SimpleBot.Commands(game.Simulation, player, record.Turn)) pipelines[player].Queue(command);
                foreach (var frame in pipelines[player].FillThrough(record.Turn + config.DelayTurns)) coordinator.Submit(frame);
            }
            // A copy every 20 turns, plus the final state, gives the tests a timeline to check.
            if (record.Turn % 20 == 0) states.Add(game.Simulation.State.Copy());
        }
        states.Add(game.Simulation.State.Copy());
        return states;
    }

    [Fact]
    public void BotsGatherTrainBuildAndAttackOnlyAfterTwoMinutes()
    {
        var states = PlayBots(false, 180);
        var end = states[^1];
        foreach (var player in end.Players)
        {
            Assert.True(player.Gathered > 0);
            Assert.True(player.UnitsCreated > 0);
            Assert.True(player.BuildingsCreated > 0);
        }
        Assert.Contains(end.Entities, e => e.Owner >= 0 && Catalog.Get(e.DefinitionId).Role == EntityRole.Soldier);
        // 7200 ticks is two minutes at 60 ticks per second. No owned unit may be attack-moving
        // before then.
        foreach (var state in states) Assert.DoesNotContain(state.Entities, e => e.Owner >= 0 && e.Order == OrderKind.AttackMove && state.Tick < 7200);
        Assert.Contains(states, s => s.Entities.Any(e => e.Order == OrderKind.AttackMove || e.LastAttackTick >= 7200));
    }

    [Fact]
    public void PassiveBotsNeverAttack()
    {
        var end = PlayBots(true, 180)[^1];
        Assert.True(end.Players.All(p => p.AttacksDisabled && p.UnitsCreated > 0));
        // A LastAttackTick of 0 or more marks an entity that has attacked.
        Assert.DoesNotContain(end.Entities, e => e.Owner >= 0 && (e.LastAttackTick >= 0 || e.Order == OrderKind.AttackMove));
    }
}
