/*
 * Covers map documents and replays from the core library. It tests MapDocument validation and
 * format upgrade, and exporting a running simulation back to a map. It also tests the gzip file
 * codec and its size limit, and recording a match into a replay. ReplayPlayer steps through that
 * replay, seeks in it and checks it against stored hashes. Turns come from MatchTests.Turn and
 * LockstepGame, so the recorded states match an ordinary lockstep run.
 */
using Strategy.Core;
using Xunit;

namespace Strategy.Tests;

public class MapAndReplayTests
{
    [Fact]
    public void ValidateAcceptsBlankAndRefusesBrokenMaps()
    {
        // A four-start 80 by 64 map passes when Validate is given 4.
        MapDocument.Blank(4, 80, 64).Validate(true, 4);
        // In order, the cases set the width to 20, use an unknown format version, put a bad
        // terrain code in cell 5, move a start to x 1, duplicate a resource, place a giant prop at
        // the corner, drop a start, remove all gas, and block the whole of row 32.
        var cases = new Action<MapDocument>[]
        {
            m => m.Width = 20,
            m => m.FormatVersion = 9,
            m => m.Terrain[5] = 99,
            m => m.Starts[0].X = 1,
            m => m.Resources.Add(m.Resources[0].Copy()),
            m => m.Props.Add(new MapProp { Kind = PropKind.GiantSkeleton, X = 0, Y = 0 }),
            m => m.Starts.RemoveAt(1),
            m => m.Resources.RemoveAll(r => r.Kind == ResourceKind.Gas),
            m => { for (int x = 0; x < m.Width; x++) m.Blocked[m.Index(x, 32)] = true; },
        };
        // Each case starts from a fresh valid two-start map and changes one thing, so the
        // exception comes from that change alone.
        foreach (var broken in cases)
        {
            var map = MapDocument.Blank(2);
            broken(map);
            Assert.Throws<ArgumentException>(() => map.Validate(true, 2));
        }
    }

    [Fact]
    public void UpgradeFillsFormatZeroAndExportRoundTrips()
    {
        var old = new MapDocument { FormatVersion = 0, Elevation = new int[64 * 64], Name = null };
        old.Upgrade();
        Assert.Equal(MapDocument.CurrentFormat, old.FormatVersion);
        // Upgrade fills missing terrain with grass, sizes Blocked from the 64 × 64 elevation, and
        // replaces the null name with an empty one.
        Assert.All(old.Terrain, t => Assert.Equal((int)TerrainKind.Grass, t));
        Assert.Equal(64 * 64, old.Blocked.Length);
        Assert.Equal("", old.Name);

        var map = MapDocument.Blank(2);
        map.Props.Add(new MapProp { Kind = PropKind.StoneRuins, X = 30, Y = 30, Rotation = 1 });
        // The blank map is played through a custom MatchSetup, so Export reads it back from a live
        // simulation.
        var setup = new MatchSetup { MapId = "custom", CustomMap = map, Width = 64, Height = 64, HeightLevels = map.HeightLevels, Players = MatchSetup.Demo(2, Faction.Frontier).Players };
        var exported = MapDocument.Export(new Simulation(setup), "export");
        exported.Validate(true, 2);
        var state = exported.CreateState();
        Assert.Equal(map.Starts.Count, exported.Starts.Count);
        Assert.Equal(map.Resources.Count, exported.Resources.Count);
        // The ruins prop makes its cell impassable without marking it BaseBlocked.
        Assert.True(state.Impassable[state.Index(30, 30)]);
        Assert.False(state.BaseBlocked[state.Index(30, 30)]);
    }

    [Fact]
    public void MapFilesRoundTripAndRefuseOversizedOrTruncated()
    {
        string json = System.Text.Json.JsonSerializer.Serialize(MapDocument.Blank(2), new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        Assert.Equal(json, MapFileCodec.Decode(MapFileCodec.Encode(json, false)));
        // By default Encode gzips the text, and gzip output starts with the 0x1f header byte.
        // Decode reads both this form and the one made with false.
        byte[] packed = MapFileCodec.Encode(json);
        Assert.Equal(0x1f, packed[0]);
        Assert.Equal(json, MapFileCodec.Decode(packed));
        // An upload carries the packed bytes as base64 after UploadPrefix.
        Assert.Equal(json, MapFileCodec.DecodeUpload(MapFileCodec.UploadPrefix + Convert.ToBase64String(packed)));
        // Dropping the last six bytes cuts into the gzip trailer, so decoding must fail.
        Assert.ThrowsAny<Exception>(() => MapFileCodec.Decode(packed[..(packed.Length - 6)]));
        // Text one byte over MaximumBytes is refused when encoding.
        Assert.Throws<InvalidDataException>(() => MapFileCodec.Encode(new string('x', MapFileCodec.MaximumBytes + 1)));
        // A small gzip that unpacks past MaximumBytes is refused, so the limit applies to the
        // unpacked size.
        Assert.Throws<InvalidDataException>(() => MapFileCodec.Decode(Zip(new string(' ', MapFileCodec.MaximumBytes + 10))));
        // FileName drops the directory and uses the .map.gz ending when packing.
        Assert.Equal("arena.map.gz", MapFileCodec.FileName("dir/arena.map.json", true));
    }

    static byte[] Zip(string text)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, and disposing
        // it first writes the gzip trailer that ToArray then includes.
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Fastest, true)) gzip.Write(System.Text.Encoding.UTF8.GetBytes(text));
        return output.ToArray();
    }

    [Fact]
    public void RecordedReplayPlaysBackSeeksAndRefusesTampering()
    {
        var setup = MatchSetup.Demo(2, Faction.Frontier);
        var game = new LockstepGame(setup);
        var recorder = new ReplayRecorder(setup);
        // 450 turns of 3 steps reach 1350 ticks; a gather order is added at turn 1.
        for (int turn = 0; turn < 450; turn++)
        {
            var record = MatchTests.Turn(game, 3);
            if (turn == 1) record.Commands.Add(new GameCommand { PlayerId = 0, Kind = CommandKind.Gather, EntityIds = [3, 4], TargetId = 8 });
            game.Apply(record);
            recorder.Record(record, game);
        }
        var document = recorder.Document;
        Assert.Equal(2, document.Checkpoints.Count);

        var player = new ReplayPlayer(document);
        while (player.Step()) Assert.Equal(document.Turns[player.Game.NextTurn - 1].StateHash, player.Game.Simulation.Hash());
        Assert.Equal(document.FinalHash, player.Game.Simulation.Hash());

        // 699 is a turn boundary (233 turns of 3 ticks), so the seek lands exactly there.
        player.Seek(699);
        Assert.Equal(699, player.Game.Simulation.State.Tick);
        Assert.Equal(document.Turns[player.Game.NextTurn - 1].StateHash, player.Game.Simulation.Hash());
        // Seeking past the end stops at the last turn.
        player.Seek(int.MaxValue);
        Assert.True(player.AtEnd);
        Assert.Equal(document.FinalHash, player.Game.Simulation.Hash());

        document.Checkpoints[0].State.Players[0].Resources += 1000;
        // A seek to tick 650 needs the altered first checkpoint, so it throws.
        Assert.Throws<InvalidOperationException>(() => player.Seek(650));
        // The refused checkpoint leaves the game where it was.
        Assert.Equal(document.FinalHash, player.Game.Simulation.Hash());
        document.ContentHash = "0000000000000000";
        // A changed ContentHash no longer matches the document, so the constructor refuses it.
        Assert.Throws<ArgumentException>(() => new ReplayPlayer(document));
    }
}
