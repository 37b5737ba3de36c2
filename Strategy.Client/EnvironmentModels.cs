/*
 * Builds procedural Unity meshes for map resources and scenery props from simple primitives, with
 * no imported assets. Resource and Prop each pick a layout for the requested kind, feed rocks,
 * tubes, boxes and foliage cards into a fresh Builder, then call Finish to get the Mesh. Builder
 * keeps flat lists of vertex data plus six index lists, one per submesh, chosen by each
 * primitive's surface argument. Its seeded random generator makes rock jitter repeatable, so the
 * same call sequence always yields the same mesh.
 */
using System.Collections.Generic;
using Strategy.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Strategy.Client
{
    public static class EnvironmentModels
    {
        /// <summary>
        /// Minerals get a rock bed plus crystal prisms. Every other ResourceKind falls through to
        /// the vent layout: a dark rock ring, a flat central slab and three short vents.
        /// </summary>
        public static Mesh Resource(ResourceKind kind)
        {
            var b = new Builder();
            var rock = new Color(.55f, .54f, .51f);
            if (kind == ResourceKind.Minerals)
            {
                // Stepping 2.4 radians per rock goes round the circle about 2.7 times over 7
                // rocks, so consecutive rocks land far apart rather than side by side.
                for (var i = 0; i < 7; i++)
                {
                    var a = i * 2.4f;
                    b.Rock(new Vector3(Mathf.Cos(a) * .38f, .18f, Mathf.Sin(a) * .38f), new Vector3(.35f, .26f, .31f), rock, 0, 14, 23, .13f);
                }
            }
            if (kind == ResourceKind.Minerals)
            {
                for (var i = 0; i < 9; i++)
                {
                    var a = i * 2.4f;
                    // Radius cycles .06, .23, .40 and height cycles .34, .46, .58, .70, so the
                    // nine crystals mix positions and lengths. For example, i = 5 gives radius .40
                    // and height .46.
                    var radius = .06f + i % 3 * .17f;
                    var h = .34f + i % 4 * .12f;
                    var start = new Vector3(Mathf.Cos(a) * radius, .22f, Mathf.Sin(a) * radius);
                    var end = start + new Vector3(Mathf.Cos(a) * .1f, h, Mathf.Sin(a) * .1f);
                    // Both prism parts go to submesh 5 with six sides. The second tube ends at
                    // radius 0, closing the prism into a pointed tip.
                    b.Tube(start, end, .11f, .065f, new Color(.32f, .66f, .71f), 5, 6);
                    b.Tube(end, end + Vector3.up * .14f, .065f, 0, new Color(.48f, .75f, .78f), 5, 6);
                }
            }
            else
            {
                // Here the eight rocks sit at even 45-degree steps, unlike the 2.4-radian scatter
                // used elsewhere.
                for (var i = 0; i < 8; i++)
                {
                    var a = i * Mathf.PI * 2 / 8;
                    b.Rock(new Vector3(Mathf.Cos(a) * .46f, .105f, Mathf.Sin(a) * .46f), new Vector3(.18f, .13f, .16f), rock * .72f, 0, 14, 23, .13f);
                }

                b.Rock(new Vector3(0, .16f, 0), new Vector3(.34f, .07f, .34f), new Color(.64f, .52f, .19f), 0, 14, 23, .13f);
                for (var i = 0; i < 3; i++)
                {
                    var a = i * 2.1f;
                    var start = new Vector3(Mathf.Cos(a) * .18f, .17f, Mathf.Sin(a) * .18f);
                    // Vent heights are .14, .175 and .21. They use submesh 3 and eight sides.
                    b.Tube(start, start + Vector3.up * (.14f + i * .035f), .075f, .04f, new Color(.86f, .78f, .44f), 3, 8);
                }
            }
            return b.Finish(kind == ResourceKind.Minerals ? "Mineral vein · fractured host rock and crystal prisms" : "Geothermal vent · basalt ring");
        }

        /// <summary>
        /// Kinds ordered up to AlienTree build trees, and a few named kinds get their own layout.
        /// Every remaining kind becomes a walled ruin, with BrokenArch adding an arch instead of
        /// the plain back walls.
        /// </summary>
        public static Mesh Prop(PropKind kind)
        {
            var b = new Builder();
            var rock = new Color(.55f, .55f, .51f);
            var wood = new Color(.36f, .28f, .19f);
            var parchment = new Color(.66f, .62f, .5f);
            // Relies on the tree kinds being ordered at or below AlienTree in PropKind.
            if (kind <= PropKind.AlienTree)
            {
                var birch = kind == PropKind.Birch;
                var deadTree = kind == PropKind.DeadTree;
                var pine = kind == PropKind.Pine;
                var alienTree = kind == PropKind.AlienTree;
                // Birch is tallest at 3.4, pine 2.9, all other trees 2.5.
                var trunkHeight = birch ? 3.4f : pine ? 2.9f : 2.5f;
                var trunkTop = kind == PropKind.Oak ? .22f : .13f;
                if (pine) wood = new Color(.74f, .72f, .63f);
                if (alienTree) wood = new Color(.37f, .37f, .29f);
                // The trunk leans .08 sideways at the top. Because the tube starts at the ground,
                // trunkTop is actually the radius at the base, tapering to .035.
                b.Tube(Vector3.zero, new Vector3(.08f, trunkHeight, 0), trunkTop, .035f, wood);
                // Five roots, each 1.256 radians apart (about one full turn in total), run from a
                // .45 circle on the ground up into the trunk at height .34.
                for (var r = 0; r < 5; r++)
                {
                    var a = r * 1.256f;
                    b.Tube(new Vector3(Mathf.Cos(a) * .45f, 0, Mathf.Sin(a) * .45f), new Vector3(0, .34f, 0), .05f, .11f, wood);
                }

                // Thirteen branches spiral up the trunk from height .7 to 2.38, each rising .38 as
                // it reaches out.
                for (var ring = 0; ring < 13; ring++)
                {
                    var az = ring * 2.4f;
                    var h = .7f + ring * .14f;
                    // Birch reach shrinks with height, from 0.975 at the lowest branch (h = .7)
                    // to about 0.6 at the top (h = 2.38), giving a drooping outline.
                    var reach = birch ? 1.15f - h * .25f : alienTree ? .72f : .6f;
                    var p0 = new Vector3(0, h, 0);
                    var p1 = new Vector3(Mathf.Cos(az) * reach, h + .38f, Mathf.Sin(az) * reach);
                    b.Tube(p0, p1, .065f, .015f, wood);
                    // Dead trees keep only the bare branches and get no leaf cards.
                    if (deadTree) continue;
                    var bloom = alienTree ? new Color(.72f, .88f, .83f) : Color.white;
                    // Each branch tip gets four clusters of two crossed cards, 80 degrees apart.
                    // The last Foliage argument picks the atlas quadrant: 1 for birch, 2 for pine,
                    // 0 for every other tree.
                    for (var k = 0; k < 4; k++)
                    {
                        var spread = az + k * .9f;
                        var centre = p1 + new Vector3(Mathf.Cos(spread) * .22f, k * .12f - .1f, Mathf.Sin(spread) * .22f);
                        b.Foliage(centre, birch ? 1.15f : 1.04f, spread * Mathf.Rad2Deg, bloom, birch ? 1 : pine ? 2 : 0);
                        b.Foliage(centre, .9f, spread * Mathf.Rad2Deg + 80, bloom, birch ? 1 : pine ? 2 : 0);
                    }
                }
            }
            else if (kind == PropKind.Boulder || kind == PropKind.RockCluster)
            {
                var count = kind == PropKind.Boulder ? 4 : 10;
                for (var i = 0; i < count; i++)
                {
                    var a = i * 2.4f;
                    // Rock 0 is the large centre stone (s = .68). The others cycle .30, .42, .18
                    // on an ellipse of .55 by .5. Centring at s*.53 against a vertical radius of
                    // s*.82 sinks each rock about .29s into the ground.
                    var s = i == 0 ? .68f : .18f + i % 3 * .12f;
                    b.Rock(new Vector3(Mathf.Cos(a) * (i == 0 ? 0 : .55f), s * .53f, Mathf.Sin(a) * (i == 0 ? 0 : .5f)), new Vector3(s, s * .82f, s * .79f), rock, 0, 10, 17, .22f);
                }
            }
            else if (kind == PropKind.GiantSkeleton)
            {
                // The twelve vertebrae run along x from -1.6 to 1.37, bobbing with a sine.
                for (var i = 0; i < 12; i++)
                {
                    var x = -1.6f + i * .27f;
                    var y = .36f + Mathf.Sin(i * .28f) * .16f;
                    b.Rock(new Vector3(x, y, 0), new Vector3(.18f, .17f, .20f), parchment, 3, 5, 8, .08f);
                    for (var side = -1; side <= 1; side += 2)
                    {
                        var last = new Vector3(x, y, side * .13f);
                        // Each rib is a chain of seven tubes with t from π/8 to 7π/8, arching up
                        // and outward. Rib height shrinks by .02 per vertebra, from .58 at i = 0
                        // down to .36 at i = 11.
                        for (var s = 1; s <= 7; s++)
                        {
                            var t = s * Mathf.PI / 8;
                            var next = new Vector3(x - .10f * Mathf.Sin(t), y + Mathf.Sin(t) * (.58f - i * .02f), side * (.13f + Mathf.Sin(t * .8f) * .79f));
                            b.Tube(last, next, .05f, .04f, parchment, 3, 7);
                            last = next;
                        }
                    }
                }

                // Skull at the -x end, with a tapering horn pair and a low jaw pair mirrored
                // across z.
                b.Rock(new Vector3(-2.06f, .35f, 0), new Vector3(.42f, .29f, .34f), parchment, 3, 8, 12, .12f);
                for (var side = -1; side <= 1; side += 2)
                {
                    b.Tube(new Vector3(-2, .4f, side * .17f), new Vector3(-2.12f, .89f, side * .49f), .12f, .012f, parchment, 3, 9);
                    b.Tube(new Vector3(-2.15f, .17f, side * .22f), new Vector3(-2.6f, .15f, side * .16f), .06f, .015f, parchment, 3, 9);
                }

                // Five small tail stones continue past the last vertebra from x = 1.45 to 2.09.
                for (var i = 0; i < 5; i++) b.Rock(new Vector3(1.45f + i * .16f, .22f, 0), new Vector3(.13f, .12f, .13f), parchment, 3, 4, 7, .07f);
            }
            else if (kind == PropKind.IndustrialRuins)
            {
                // The wall, pipes and rubble use submesh 4, while the floor slab stays on submesh
                // 0.
                b.Box(new Vector3(0, .08f, 0), new Vector3(2.2f, .16f, 2.1f), rock);
                b.Box(new Vector3(-.7f, .6f, 0), new Vector3(.17f, 1.1f, 1.4f), new Color(.37f, .32f, .26f), 4);
                for (var i = 0; i < 5; i++) b.Tube(new Vector3(i * .3f - .5f, .12f, .7f), new Vector3(i * .3f - .6f, .65f, -.5f), .065f, .065f, new Color(.30f, .29f, .26f), 4);
                b.Rock(new Vector3(.55f, .38f, -.35f), new Vector3(.55f, .31f, .31f), new Color(.39f, .34f, .28f), 4, 14, 23, .13f);
            }
            else
            {
                // Foundation blocks form a 6 by 3 grid. Every third block is .55 tall, the rest
                // .21, and each is centred at half its height so it rests on y = 0.
                for (var i = 0; i < 18; i++)
                {
                    var x = i % 6 * .35f - .9f;
                    var z = i / 6 * .36f - .55f;
                    var h = i % 3 == 0 ? .55f : .21f;
                    b.Box(new Vector3(x, h / 2, z), new Vector3(.33f, h, .32f), rock);
                }

                if (kind == PropKind.BrokenArch)
                {
                    for (var side = -1; side <= 1; side += 2)
                        for (var i = 0; i < 5; i++) b.Box(new Vector3(side * .75f, .24f + i * .4f, 0), new Vector3(.43f, .37f, .5f), rock);
                    for (var i = 0; i < 7; i++)
                    {
                        // The angle runs from .15 to about 2.51 radians, less than π. The arc of
                        // stones therefore starts over the right pillar but stops short above the
                        // left one.
                        var a = i * Mathf.PI / 8 + .15f;
                        var c = new Vector3(Mathf.Cos(a) * .8f, 1.87f + Mathf.Sin(a) * .7f, 0);
                        b.Rock(c, new Vector3(.25f, .23f, .29f), rock, 0, 4, 7, .13f);
                    }
                }
                else
                {
                    for (var side = -1; side <= 1; side += 2)
                        for (var i = 0; i < 4; i++) b.Box(new Vector3(side * .85f, .22f + i * .39f, .65f), new Vector3(.43f, .37f, .46f), rock);
                }

                // Twelve rubble stones are scattered on an ellipse of 1.0 by .85.
                for (var i = 0; i < 12; i++) b.Rock(new Vector3(Mathf.Cos(i * 2.4f) * 1.0f, .12f, Mathf.Sin(i * 2.4f) * .85f), new Vector3(.18f, .15f, .17f), rock, 0, 4, 7, .22f);
            }

            return b.Finish("Original environment · " + kind);
        }

        /// <summary>
        /// Accumulates unshared vertex data for every primitive added, until Finish turns it into a
        /// Mesh.
        /// </summary>
        public sealed class Builder
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<Color> colors = new List<Color>();
            /// <summary>
            /// The index is the submesh, passed as surface. Rocks and boxes default to 0, tubes to
            /// 1, and foliage always uses 2. A surface outside 0 to 5 throws.
            /// </summary>
            private readonly List<int>[] triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };
            private int seed = 173;
            /// <summary>
            /// Linear congruential step with wraparound, scaled to 0..1. Each Builder restarts from
            /// 173, so adding or removing an earlier rock changes the jitter of every later one.
            /// </summary>
            private float Random() { seed = unchecked(seed * 1664525 + 1013904223); return (uint)seed / (float)uint.MaxValue; }
            /// <summary>
            /// Every triangle gets three new vertices with the flat face normal, so shading stays
            /// faceted unless a caller smooths it afterwards.
            /// </summary>
            public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color, int surface = 0, Vector3? na = null, Vector3? nb = null, Vector3? nc = null)
            {
                var start = vertices.Count;
                var n = Vector3.Cross(b - a, c - a).normalized;
                void Vertex(Vector3 v)
                {
                    vertices.Add(v); normals.Add(n);
                    // Planar UV projection by dominant normal axis. Normals with |y| above .65 map
                    // from xz, mostly-x faces from zy, and the rest from xy. A normal of (0, .7,
                    // .7) therefore maps from xz.
                    uv.Add(Mathf.Abs(n.y) > .65f ? new Vector2(v.x, v.z) : Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector2(v.z, v.y) : new Vector2(v.x, v.y));
                    colors.Add(color);
                }
                Vertex(a); Vertex(b); Vertex(c);
                triangles[surface].Add(start); triangles[surface].Add(start + 1); triangles[surface].Add(start + 2);
                // Optional per-vertex normals replace the face normal, but only after the UVs were
                // chosen from it. When na is given, nb and nc must be given too.
                if (na.HasValue) { normals[start] = na.Value; normals[start + 1] = nb.Value; normals[start + 2] = nc.Value; }
            }

            /// <summary>
            /// Builds a jittered ellipsoid as a latitude and longitude grid: rings + 1 rows of
            /// segment points, scaled per axis by radius.
            /// </summary>
            public void Rock(Vector3 center, Vector3 radius, Color color, int surface = 0, int rings = 14, int segments = 23, float rough = .13f)
            {
                Vector3 Key(Vector3 s) => new Vector3(Mathf.Round(s.x * 10000), Mathf.Round(s.y * 10000), Mathf.Round(s.z * 10000));
                int start = vertices.Count;
                var rows = new Vector3[rings + 1, segments];
                for (var r = 0; r <= rings; r++)
                    for (var c = 0; c < segments; c++)
                    {
                        var az = c * Mathf.PI * 2 / segments;
                        var incl = r * Mathf.PI / rings;
                        // Pole rows get no jitter. Otherwise each column's pole point would move
                        // differently and the pole would split. With rough .13, other points are
                        // scaled between .87 and 1.13.
                        var jitter = r == 0 || r == rings ? 1 : 1 + rough * (Random() * 2 - 1);
                        rows[r, c] = center + Vector3.Scale(new Vector3(Mathf.Sin(incl) * Mathf.Cos(az), Mathf.Cos(incl), Mathf.Sin(incl) * Mathf.Sin(az)) * jitter, radius);
                    }
                for (var r = 0; r < rings; r++)
                    for (var c = 0; c < segments; c++)
                    {
                        // Wrapping the last column to 0 closes the seam without a duplicate
                        // column.
                        var right = (c + 1) % segments;
                        Triangle(rows[r, c], rows[r + 1, right], rows[r + 1, c], color, surface);
                        Triangle(rows[r, c], rows[r, right], rows[r + 1, right], color, surface);
                    }
                // Faceted normals are averaged over vertices sharing a position, rounded to
                // 1/10000, but only among this rock's vertices, which smooths the rock. Degenerate
                // triangles at the poles have a zero normal and add nothing.
                var sums = new Dictionary<Vector3, Vector3>();
                for (var i = start; i < vertices.Count; i++) { var k = Key(vertices[i]); sums.TryGetValue(k, out var s); sums[k] = s + normals[i]; }
                for (var i = start; i < vertices.Count; i++) normals[i] = sums[Key(vertices[i])].normalized;
            }

            /// <summary>
            /// Adds a double-sided square card of the given size, tilted 15 degrees and turned by
            /// angle degrees about y.
            /// </summary>
            public void Foliage(Vector3 center, float size, float angle, Color color, int kind)
            {
                var rot = Quaternion.Euler(15, angle, 0);
                var right = rot * Vector3.right * size * .5f;
                var up = rot * Vector3.up * size * .5f;
                var normal = rot * Vector3.forward;
                var p = new[] { center - right - up, center + right - up, center + right + up, center - right + up };
                // Kind picks a quarter of the texture: 0 top-left, 1 top-right, 2 bottom-left, 3
                // bottom-right. UVs sit .005 inside the quarter so sampling does not pick up the
                // neighbouring one.
                var u = kind % 2 * .5f; var vv = kind < 2 ? .5f : 0;
                var uvs = new[] { new Vector2(u + .005f, vv + .005f), new Vector2(u + .495f, vv + .005f), new Vector2(u + .495f, vv + .495f), new Vector2(u + .005f, vv + .495f) };
                // The back face reverses the winding and the normal, so both sides show and are
                // lit from their own side.
                for (var side = 0; side < 2; side++)
                {
                    var start = vertices.Count;
                    for (var i = 0; i < 4; i++) { vertices.Add(p[i]); normals.Add(side == 0 ? normal : -normal); uv.Add(uvs[i]); colors.Add(color); }
                    foreach (var t in side == 0 ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 }) triangles[2].Add(start + t);
                }
            }

            /// <summary>
            /// Builds a faceted tapered cylinder from a (radius r1) to b (radius r2) with flat
            /// caps. An r2 of 0 yields a cone, and a equal to b leaves no direction for the ring.
            /// </summary>
            public void Tube(Vector3 a, Vector3 b, float r1, float r2, Color color, int surface = 1, int segments = 9)
            {
                var dir = (b - a).normalized;
                var up = dir;
                // Crossing with up would degenerate when the tube is nearly vertical, so right is
                // used once |y| exceeds .9.
                var side = Vector3.Cross(up, Mathf.Abs(up.y) > .9f ? Vector3.right : Vector3.up).normalized;
                var forward = Vector3.Cross(dir, side);
                for (var i = 0; i < segments; i++)
                {
                    var a0 = i * Mathf.PI * 2 / segments;
                    var a1 = (i + 1) * Mathf.PI * 2 / segments;
                    var d0 = side * Mathf.Cos(a0) + forward * Mathf.Sin(a0);
                    var d1 = side * Mathf.Cos(a1) + forward * Mathf.Sin(a1);
                    Triangle(a + d0 * r1, b + d1 * r2, b + d0 * r2, color, surface);
                    Triangle(a + d0 * r1, a + d1 * r1, b + d1 * r2, color, surface);
                    // The last two triangles fan the end caps from the centre points a and b.
                    Triangle(a, a + d1 * r1, a + d0 * r1, color, surface);
                    Triangle(b, b + d0 * r2, b + d1 * r2, color, surface);
                }
            }

            public void Box(Vector3 c, Vector3 size, Color color, int surface = 0)
            {
                var v = new Vector3[8];
                // The bits of i choose the corner signs: bit 0 for x, bit 1 for y, bit 2 for z.
                // For example, i = 6 gives (-.5, +.5, +.5) times size.
                for (var i = 0; i < 8; i++) v[i] = c + Vector3.Scale(new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -.5f : .5f, (i & 4) == 0 ? -.5f : .5f), size);
                // Each group of four indices is one face, split into triangles (0,1,2) and
                // (0,2,3).
                var faces = new[] { 0, 2, 3, 1, 4, 5, 7, 6, 0, 4, 6, 2, 1, 3, 7, 5, 2, 6, 7, 3, 0, 1, 5, 4 };
                for (var i = 0; i < faces.Length; i += 4) { Triangle(v[faces[i]], v[faces[i + 1]], v[faces[i + 2]], color, surface); Triangle(v[faces[i]], v[faces[i + 2]], v[faces[i + 3]], color, surface); }
            }

            /// <summary>
            /// The lists are not cleared, so a later Finish on the same Builder includes all
            /// earlier geometry again.
            /// </summary>
            public Mesh Finish(string name)
            {
                // 32-bit indices allow more than the 65535 vertices the 16-bit default can
                // address.
                var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.subMeshCount = 6;
                // All six submeshes are set even when empty, so the submesh count always stays at
                // six.
                for (var i = 0; i < 6; i++) mesh.SetTriangles(triangles[i], i);
                // Tangents are derived from the normals and UVs already set, so this must follow
                // SetNormals and SetUVs.
                mesh.RecalculateTangents(); mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
