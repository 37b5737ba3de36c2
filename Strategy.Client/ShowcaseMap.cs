/*
 * Builds a fixed 128×128 four-player map in code with no randomness: every value comes from tile
 * coordinates, sine wobble and ellipse tests. Create first paints terrain, elevation and ramps
 * tile by tile, then flattens each start and expansion site and lays its minerals and gas, then
 * places props. The local Place function checks the terrain, elevation, ramps, resources and props
 * written by the earlier steps, so the order of these phases decides which props are accepted.
 */
using System;
using Strategy.Core;

namespace Strategy.Client;

/// <summary>Ukázkový čtyřhráčský test mapy pro editor.</summary>
public static class ShowcaseMap
{
    public const string FileName = "world-showcase-128.map.json";

    public static MapDocument Create()
    {
        var map = MapDocument.Blank(4, 128, 128);

        map.DiagonalCliffs = true;
        map.Name = "World showcase · 128";
        map.Author = "Strategy";
        map.Type = "skirmish / showcase";
        map.Description =
            "Čtyři starty a osm expanzí. Všech 15 terénů včetně tří druhů trávy u jihozápadního startu" +
            " a 11 neutrálních objektů, minerály a geoplyn, tři výšková patra s rampami." +
            " Západní jezero s ostrovy, vyvýšené jezírko, jižní lávová kotlina a severovýchodní lávové terasy." +
            " Široké spojovací cesty. Testovací rozložení, zatím bez soutěžního vyvážení.";
        // Clearing the lists drops whatever Blank put there, so only the four corner starts, each
        // 14 tiles in from two edges, and the resources added by Site remain.
        map.Resources.Clear();
        map.Starts.Clear();
        map.Starts.Add(new MapStart { X = 14, Y = 14 });
        map.Starts.Add(new MapStart { X = 113, Y = 113 });
        map.Starts.Add(new MapStart { X = 113, Y = 14 });
        map.Starts.Add(new MapStart { X = 14, Y = 113 });

        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
            {
                var index = map.Index(x, y);
                // Sin stays within ±1, so the wobble shifts the band borders below by up to 3
                // tiles and makes them wavy instead of straight.
                var wobble = Sin(x * 0.17f + y * 0.21f) * 3.0f;
                // The first matching condition wins. For example, (10, 100) with wobble near zero
                // has y above 92 and x below 66, so it becomes DarkGrass before the Lava or Snow
                // tests are reached.
                var kind = y > 92f + wobble && x < 66 ? TerrainKind.DarkGrass
                    : x < 43f + wobble && y < 53 ? TerrainKind.Lava
                    : x < 42f + wobble && y > 47 ? TerrainKind.Snow
                    : x > 86f + wobble ? TerrainKind.Snow
                    : y > 91f + wobble ? TerrainKind.Soil
                    : x < 23f + wobble ? TerrainKind.Sand
                    : TerrainKind.MuddyGrass;
                // Each overlay below overwrites kind, so later shapes sit on top of earlier ones.
                // A threshold of 1 plus a small sine term moves the ellipse edge by up to that
                // fraction, here 10%.
                if (Ellipse(x, y, 31f, 57f, 12f, 9f)
                    < 1f + Sin(x * 0.4f + y * 0.6f) * 0.1f)
                    kind = TerrainKind.Stone;
                // The grass ring, sand shore and wobbly water at the same centre (32, 76) stack
                // into a lake, each smaller than the one before.
                if (Ellipse(x, y, 32f, 76f, 19f, 18f) < 1f)
                    kind = TerrainKind.Grass;
                if (Ellipse(x, y, 23f, 23f, 18f, 13f)
                    < 1f + Sin(x * 0.6f + y * 0.4f) * 0.06f)
                    kind = TerrainKind.Mud;
                if (Ellipse(x, y, 24f, 29f, 12f, 6f)
                    < 1f + Sin(x * 0.4f - y * 0.7f) * 0.1f)
                    kind = TerrainKind.DarkSoil;
                if (Ellipse(x, y, 33f, 23f, 8f, 5f)
                    < 1f + Sin(x * 0.8f + y * 0.3f) * 0.12f)
                    kind = TerrainKind.Clay;
                if (Ellipse(x, y, 41f, 39f, 10f, 7f) < 1f)
                    kind = TerrainKind.Grass;
                if (Ellipse(x, y, 32f, 76f, 16.8f, 15.8f) < 1f)
                    kind = TerrainKind.Sand;
                if (Ellipse(x, y, 32f, 76f, 15f, 14f)
                    < 1f + Sin(x * 0.9f + y * 0.7f) * 0.07f)
                    kind = TerrainKind.Water;
                // These two small ellipses become soil islands at elevation 1 inside the lake;
                // Create later puts non-blocking dead trees on their centres.
                if (Ellipse(x, y, 31f, 76f, 3.4f, 3.1f) < 1f
                    || Ellipse(x, y, 39f, 81f, 2.2f, 2.3f) < 1f)
                {
                    kind = TerrainKind.Soil;
                    map.Elevation[index] = 1;
                }
                if (Ellipse(x, y, 96f, 44f, 23f, 20f) < 1f)
                    kind = TerrainKind.Scorched;
                if (Ellipse(x, y, 96f, 44f, 15f, 11f)
                    < 1f + Sin(x * 0.7f - y) * 0.09f)
                    kind = TerrainKind.Ashes;
                // Tiles within Manhattan distance 20 of the centre form a raised diamond, and
                // those within 11 form its top level 2. At x = 63.5 the edges fall at y = 43.5 and
                // y = 52.5.
                if (Math.Abs(x - 63.5f) + Math.Abs(y - 63.5f) <= 20f)
                {
                    map.Elevation[index] = Math.Abs(x - 63.5f) + Math.Abs(y - 63.5f) <= 11f ? 2 : 1;
                    kind = TerrainKind.Soil;
                    if (Ellipse(x, y, 67f, 70f, 5.2f, 3.3f) < 1f)
                        kind = TerrainKind.Water;
                }
                // This rectangle is the south-east terrace: level 1, with level 2 in its corner
                // where x ≥ 99 and y ≥ 86, and two ash ellipses on top.
                if (x is >= 87 and <= 109 && y is >= 74 and <= 99)
                {
                    map.Elevation[index] = x >= 99 && y >= 86 ? 2 : 1;
                    kind = TerrainKind.Scorched;
                    if (Ellipse(x, y, 96f, 84f, 7f, 6f) < 1f
                        || Ellipse(x, y, 103f, 90f, 4f, 4f) < 1f)
                        kind = TerrainKind.Ashes;
                }
                // The two six-tile-wide roads cross the whole map as asphalt, but water and other
                // liquid tiles keep their kind. The ramp stretches 42–54 and 73–85 cover both
                // diamond edges on each arm, for example 43.5 and 52.5 on the north arm.
                if (x is >= 61 and <= 66 || y is >= 61 and <= 66)
                {
                    if (!MapTypes.Liquid((int)kind))
                        kind = TerrainKind.Asphalt;
                    if ((x is >= 61 and <= 66 && y is (>= 42 and <= 54 or >= 73 and <= 85))
                        || (y is >= 61 and <= 66 && x is (>= 42 and <= 54 or >= 73 and <= 85)))
                        map.Ramps[index] = true;
                }
                // Ramp patches at the terrace's north edge (y = 74) and at its upper step (x =
                // 99); non-liquid ramp tiles become soil.
                if ((x is >= 93 and <= 97 && y is >= 72 and <= 76)
                    || (x is >= 97 and <= 100 && y is >= 94 and <= 97))
                {
                    map.Ramps[index] = true;
                    if (!MapTypes.Liquid((int)kind))
                        kind = TerrainKind.Soil;
                }
                map.Terrain[index] = (int)kind;
            }

        // Sites run after the terrain pass so their flattening overrides the diamond, terrace and
        // liquid written above.
        foreach (var start in map.Starts)
            Site(start.X, start.Y, true);

        // ex and ey are read in pairs, so expansion i sits at (ex[i], ey[i]); Place also reads
        // them to keep props away.
        var ex = new[] { 32, 95, 104, 24, 32, 95, 115, 24 };
        var ey = new[] { 24, 103, 24, 96, 103, 24, 90, 32 };
        for (var i = 0; i < ex.Length; i++)
            Site(ex[i], ey[i], false);

        // Props are laid in rows of six, 6 tiles apart, rows 7 apart, rotation cycling 0–3; p = 7
        // gives (52, 35) with rotation 3. Place's result is ignored, so a prop that does not fit
        // is just left out.
        for (var p = 0; p < MapTypes.PropNames.Length; p++)
            Place((PropKind)p, 46 + (p % 6) * 6, 28 + (p / 6) * 7, p % 4, true);
        Place(PropKind.StoneRuins, 55, 99, 1, true);
        Place(PropKind.IndustrialRuins, 72, 80, 2, true);
        Place(PropKind.StoneRuins, 48, 70, 0, true);
        Place(PropKind.BrokenArch, 76, 49, 3, true);
        Place(PropKind.DeadTree, 31, 76, 0, false);
        Place(PropKind.DeadTree, 39, 81, 1, false);

        // Grid points every 6 tiles are kept only when (x·17 + y·31) mod 7 is 0–2 and they lie
        // outside the central band 57–70. For example, (20, 8) gives 588, which is 0 mod 7, so it
        // is kept, but Place rejects it because it is within 12 and 14 tiles of the start (14,
        // 14).
        for (var y = 8; y < 121; y += 6)
            for (var x = 8; x < 121; x += 6)
            {
                if ((x * 17 + y * 31) % 7 > 2
                    || x is >= 57 and <= 70 || y is >= 57 and <= 70)
                    continue;
                var terrain = (TerrainKind)map.Terrain[map.Index(x, y)];
                // Prop kind follows the terrain under the point; other terrains alternate Oak and
                // Boulder by (x + y) mod 3.
                var prop = terrain == TerrainKind.Scorched ? PropKind.DeadTree
                    : terrain == TerrainKind.DarkGrass ? PropKind.Birch
                    : terrain == TerrainKind.Soil ? PropKind.DeadTree
                    : terrain == TerrainKind.Sand ? PropKind.DeadTree
                    : terrain == TerrainKind.Snow ? PropKind.Pine
                    : (x + y) % 3 == 0 ? PropKind.Oak : PropKind.Boulder;
                Place(prop, x, y, (x + y) % 4, true);
            }

        return map;

        // Flattens a 17-wide, 29-tall rectangle around the site to level 0, removes its ramps and
        // turns liquid into MuddyGrass, skipping tiles outside the map.
        void Site(int cx, int cy, bool start)
        {
            // Ploché jádro pro základnu a neutrální plochu.
            for (var y = cy - 14; y <= cy + 14; y++)
            for (var x = cx - 8; x <= cx + 8; x++)
            {
                if (!map.Contains(x, y))
                    continue;
                var index = map.Index(x, y);
                map.Elevation[index] = 0;
                map.Ramps[index] = false;
                if (MapTypes.Liquid(map.Terrain[index]))
                    map.Terrain[index] = (int)TerrainKind.MuddyGrass;
            }
            // The mineral row lies 9 tiles toward the vertical middle: a site at y = 14 gets its
            // minerals at y = 23, one at y = 113 gets them at y = 104.
            var row = cy < 64 ? 9 : -9;
            // Starts get 7 mineral tiles of 6000 each, expansions 5 of 4500.
            var radius = start ? 3 : 2;
            for (var dx = -radius; dx <= radius; dx++)
                map.Resources.Add(new MapResource
                {
                    X = cx + dx,
                    Y = cy + row,
                    Amount = start ? 6000 : 4500,
                });
            // Gas sits 6 tiles east of the site centre, one row above the minerals.
            map.Resources.Add(new MapResource
            {
                Kind = ResourceKind.Gas,
                X = cx + 6,
                Y = cy + row - 1,
                Amount = 12000,
            });
        }

        // Adds the prop and returns true only when nothing blocks it; a refused prop leaves the
        // map unchanged. Start and expansion areas are refused first, by distance from their
        // centres.
        bool Place(PropKind kind, int cx, int cy, int rotation, bool blocking)
        {
            var prop = new MapProp
            {
                Kind = kind,
                X = cx,
                Y = cy,
                Rotation = rotation,
                Blocking = blocking,
            };
            MapTypes.Footprint(prop, out var width, out var height);
            var level = map.Elevation[map.Index(cx, cy)];
            // Start je čistý prostor vymezený zdroji a vstupy; dekorace a bloky ho necpou.
            foreach (var start in map.Starts)
                if (Math.Abs(cx - start.X) < 12 && Math.Abs(cy - start.Y) < 14)
                    return false;
            for (var i = 0; i < ex.Length; i++)
                if (Math.Abs(cx - ex[i]) < 8 && Math.Abs(cy - ey[i]) < 8)
                    return false;
            // The scan covers the footprint plus a one-tile border: for height 2 at cy = 30 it
            // runs y = 28..31. Every such tile must be in the map, dry, at the centre's elevation,
            // not a ramp, and free of props and resources.
            for (var y = cy - height / 2 - 1; y <= cy - height / 2 + height; y++)
                for (var x = cx - width / 2 - 1; x <= cx - width / 2 + width; x++)
                {
                    if (!map.Contains(x, y))
                        return false;
                    var index = map.Index(x, y);
                    if (MapTypes.Liquid(map.Terrain[index]) || map.Elevation[index] != level
                        || map.Ramps[index])
                        return false;
                    foreach (var other in map.Props)
                        if (MapTypes.Covers(other, x, y))
                            return false;
                    foreach (var resource in map.Resources)
                        if (resource.X == x && resource.Y == y)
                            return false;
                }
            map.Props.Add(prop);
            return true;
        }
    }

    /// <summary>
    /// Float wrapper over Math.Sin for the wobble terms.
    /// </summary>
    static float Sin(float value) => (float)Math.Sin(value);

    /// <summary>
    /// Squared normalized distance from the ellipse centre: below 1 is inside. For example, (43,
    /// 57) against centre (31, 57) with rx 12 gives exactly 1, so it lies on the edge and fails the
    /// strict test.
    /// </summary>
    static float Ellipse(float x, float y, float cx, float cy, float rx, float ry)
        => (x - cx) * (x - cx) / (rx * rx) + (y - cy) * (y - cy) / (ry * ry);
}
