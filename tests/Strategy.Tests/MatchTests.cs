/*
 * Tests the match rules through a lockstep game. Each turn record is stamped with the game's next
 * turn number and current tick, so it has to be built right before it is applied. Run advances
 * time only through empty 60-step turns. One test plays a whole match from gathering to surrender.
 * The others check that every map generator yields a playable start, that each build placement
 * refusal gives its own reason, and that paths reach higher ground only by ramps.
 */
using Strategy.Core;
using Xunit;

namespace Strategy.Tests;

public class MatchTests
{
    /// <summary>
    /// Turn and TickStart are read from the game at call time, so a record built earlier and
    /// applied after other turns would carry stale numbers.
    /// </summary>
    internal static TurnRecord Turn(LockstepGame game, int steps, params GameCommand[] commands) =>
        new() { Turn = game.NextTurn, TickStart = game.Simulation.State.Tick, Steps = steps, Config = new NetworkConfig(), Commands = commands.ToList() };

    /// <summary>
    /// Time advances in whole 60-step turns, so a count that is not a multiple of 60 rounds up:
    /// 1900 ticks run 32 turns (1920 ticks), while 1200, 900 and 120 run 20, 15 and 2 turns
    /// exactly.
    /// </summary>
    internal static void Run(LockstepGame game, int ticks) { for (int t = 0; t < ticks; t += 60) game.Apply(Turn(game, 60)); }

    [Fact]
    public void WorkersGatherTrainBuildFightAndSurrender()
    {
        var game = new LockstepGame(MatchSetup.Demo(2, Faction.Frontier));
        var sim = game.Simulation;
        var rejected = new List<GameCommand>();
        // Collects only the refused commands, so the assertion after the first turn proves all
        // three orders were accepted.
        game.CommandApplied += (command, ok) => { if (!ok) rejected.Add(command); };
        // Positions use 256 units per tile, as the later e.X / 256 check assumes, so 13 * 256 +
        // 128 is the centre of tile column 13 and the barracks is placed at tile (13, 11).
        game.Apply(Turn(game, 3,
            new GameCommand { PlayerId = 0, Kind = CommandKind.Gather, EntityIds = [3, 4, 5], TargetId = 7 },
            new GameCommand { PlayerId = 0, Kind = CommandKind.Train, EntityIds = [1], DefinitionId = 0 },
            new GameCommand { PlayerId = 0, Kind = CommandKind.Build, EntityIds = [6], DefinitionId = 4, X = 13 * 256 + 128, Y = 11 * 256 + 128 }));
        Assert.Empty(rejected);
        Run(game, 1900);
        var player = sim.Player(0);
        // The bound 250 - 50 - 150 works out to 50, so the player must end with more than 50
        // resources as well as a nonzero gathered total.
        Assert.True(player.Gathered > 0 && player.Resources > 250 - 50 - 150, "minerals rise");
        Assert.Equal(5, sim.State.Entities.Count(e => e.Owner == 0 && e.DefinitionId == 0));
        // Single finds the barracks by its tile column, and it throws if zero or several buildings
        // of definition 4 sit in column 13.
        var barracks = sim.State.Entities.Single(e => e.Owner == 0 && e.DefinitionId == 4 && e.X / 256 == 13);
        // A ConstructionTicks of 0 is taken to mean the building finished within the 1920 ticks
        // run.
        Assert.Equal(0, barracks.ConstructionTicks);

        game.Apply(Turn(game, 3,
            new GameCommand { PlayerId = 0, Kind = CommandKind.Train, EntityIds = [barracks.Id], DefinitionId = 1 },
            new GameCommand { PlayerId = 1, Kind = CommandKind.Move, EntityIds = [13], X = 16 * 256, Y = 14 * 256 }));
        Run(game, 1200);
        var soldier = sim.State.Entities.Single(e => e.Owner == 0 && e.DefinitionId == 1);
        // Entity 13 must still exist before the attack order, so its removal afterwards can be
        // credited to the soldier.
        Assert.NotNull(sim.Find(13));
        game.Apply(Turn(game, 3, new GameCommand { PlayerId = 0, Kind = CommandKind.Attack, EntityIds = [soldier.Id], TargetId = 13 }));
        Run(game, 900);
        Assert.Null(sim.Find(13));
        Assert.Equal(1, sim.Player(0).Kills);

        game.Apply(Turn(game, 1, new GameCommand { PlayerId = 1, Kind = CommandKind.Surrender }));
        Assert.True(sim.State.Finished);
        Assert.Equal(0, sim.State.Winner);
        // Once the match is finished, applying a further turn must throw rather than advance the
        // simulation.
        Assert.Throws<InvalidOperationException>(() => game.Apply(new TurnRecord { Turn = game.NextTurn + 1, Steps = 1 }));
    }

    [Fact]
    public void EveryMapGeneratorStartsAValidMatch()
    {
        var blank = MapDocument.Blank(2);
        var custom = MatchSetup.Demo(2, Faction.Mire);
        // The custom setup copies its size and height levels from the blank map, so the setup and
        // its map agree.
        custom.MapId = "custom"; custom.CustomMap = blank; custom.Width = blank.Width; custom.Height = blank.Height; custom.HeightLevels = blank.HeightLevels;
        foreach (var setup in new[] { MatchSetup.Demo(2, Faction.Aegis), MapGenerator.FourFrontiers(2, Faction.Frontier), custom })
        {
            var game = new LockstepGame(setup);
            Run(game, 120);
            // Two 60-step turns must not end any of the three matches.
            Assert.False(game.Simulation.State.Finished);
            foreach (var player in game.Simulation.State.Players)
                Assert.Contains(game.Simulation.State.Entities, e => e.Owner == player.Id && Catalog.Get(e.DefinitionId).Role == EntityRole.Headquarters);
            Assert.Contains(game.Simulation.State.Entities, e => e.DefinitionId == 101);
        }
        // Four Frontiers: high ground along every edge, not only in the corners; the centre is low.
        var frontiers = MapGenerator.Generate(MapGenerator.FourFrontiers(2, Faction.Frontier));
        // Cells are read with Index(x, y): the left edge (0, 32) and the edge cell (32, 63) are
        // level 2, (32, 18) between edge and centre is level 1, and the centre (32, 32) is level
        // 0.
        Assert.Equal(new[] { 2, 2, 1, 0 }, new[] { frontiers.Index(0, 32), frontiers.Index(32, 63), frontiers.Index(32, 18), frontiers.Index(32, 32) }.Select(i => frontiers.Elevation[i]));
    }

    [Fact]
    public void CheckBuildPlacementNamesEachReason()
    {
        // A bare Simulation is used so the map can be edited directly before placement is checked.
        var sim = new Simulation(MatchSetup.Demo(2, Faction.Frontier));
        var map = sim.State.Map;
        // Water and the boulder both set Impassable, yet the test expects different reasons, so
        // the reason follows the terrain kind and the prop list, not the flag.
        map.Terrain[map.Index(14, 5)] = (int)TerrainKind.Water; map.Impassable[map.Index(14, 5)] = true;
        map.Props.Add(new MapProp { Kind = PropKind.Boulder, X = 14, Y = 3 }); map.Impassable[map.Index(14, 3)] = true;
        map.Elevation[map.Index(4, 3)] = 1;
        // Arguments are player, definition, then tile x and y, and tile (4, 5) is clear for player
        // 0.
        Assert.True(sim.CheckBuildPlacement(0, 4, 4, 5).Allowed);
        // Tile (30, 30) is expected to be hidden from player 0 at the start of the demo map.
        Assert.Equal(BuildBlock.Unseen, sim.CheckBuildPlacement(0, 4, 30, 30).Reason);
        Assert.Equal(BuildBlock.Water, sim.CheckBuildPlacement(0, 4, 14, 5).Reason);
        Assert.Equal(BuildBlock.Prop, sim.CheckBuildPlacement(0, 4, 14, 3).Reason);
        Assert.Equal(BuildBlock.Resource, sim.CheckBuildPlacement(0, 4, 6, 13).Reason);
        Assert.Equal(BuildBlock.Building, sim.CheckBuildPlacement(0, 4, 7, 7).Reason);
        Assert.Equal(BuildBlock.Height, sim.CheckBuildPlacement(0, 4, 4, 3).Reason);
        // Definition 14 is expected to be rejected as a building before any tile is checked.
        Assert.Equal(BuildBlock.InvalidDefinition, sim.CheckBuildPlacement(0, 14, 4, 4).Reason);
    }

    [Fact]
    public void PathsClimbRampsButNotCliffs()
    {
        // A 6 by 3 map has 18 cells, which matches the lengths of the elevation, ramp and blocked
        // arrays.
        var map = new MapState { Width = 6, Height = 3, HeightLevels = 3, Elevation = new int[18], Ramps = new bool[18] };
        // Columns 3 to 5 are raised to level 1, which leaves a cliff along the whole boundary
        // between columns 2 and 3.
        for (int y = 0; y < 3; y++) for (int x = 3; x < 6; x++) map.Elevation[map.Index(x, y)] = 1;
        var blocked = new bool[18];
        var pathing = new GridPathfinder(map);
        // An unreachable goal gives an empty path, not null.
        Assert.Empty(pathing.Find(0, 1, 5, 1, blocked));
        map.Ramps[map.Index(3, 2)] = true;
        var path = pathing.Find(0, 1, 5, 1, blocked);
        // The path ends on the goal cell's index, and the ramp cell must lie on the route.
        Assert.Equal(map.Index(5, 1), path[^1]);
        Assert.Contains(map.Index(3, 2), path);
        // With the ramp raised to level 2, it stands two levels above column 2 and the route is
        // expected to fail again.
        map.Elevation[map.Index(3, 2)] = 2;
        Assert.Empty(pathing.Find(0, 1, 5, 1, blocked));
    }
}
