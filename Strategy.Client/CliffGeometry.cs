/*
 * Builds the render mesh for one terrain cell whose corners may be cut down to a lower level.
 * Build clips each cut corner out of the cell's square and lays a flat floor triangle at the lower
 * height in the cut. BuildWall then raises a noisy wall along the cut's diagonal, and the
 * remaining polygon is fanned as the flat top at the cell's own height. Height answers the same
 * question for a single point, using the same Manhattan-distance test, so queried heights match
 * the drawn surfaces. A cut mask keeps one bit per corner, numbered around the cell as Corner
 * numbers them.
 */
using System;
using System.Collections.Generic;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public static class CliffGeometry
    {
        /// <summary>
        /// WallSegments splits a wall along its length and WallBands up its height, so each wall is
        /// 48 quads, or 96 triangles.
        /// </summary>
        public const int WallSegments = 8, WallBands = 6;
        /// <summary>
        /// Corners run 0 at (x,y), 1 at (x+1,y), 2 at (x+1,y+1) and 3 at (x,y+1); bit n of a cut
        /// mask refers to corner n.
        /// </summary>
        static Vector2 Corner(int x, int y, int corner) { return new Vector2(x + (corner == 1 || corner == 2 ? 1 : 0), y + (corner >= 2 ? 1 : 0)); }
        public static float Height(MapState map, int x, int y, float px, float py, int cuts)
        {
            var size = CliffLayout.CutSize(cuts);
            for (var corner = 0; corner < 4; corner++) if ((cuts & (1 << corner)) != 0)
            {
                var tip = Corner(x, y, corner);
                // The small epsilon keeps points lying exactly on the cut diagonal at the upper
                // level. Example: with size 1 at corner 0 of cell (2,3), point (2.4,3.3) is 0.7
                // from the tip, so it gets the lower height.
                if (Mathf.Abs(px - tip.x) + Mathf.Abs(py - tip.y) < size - .00001f) return CliffLayout.Lower(map, x, y, corner) * TerrainWorld.LevelHeight;
            }
            return map.Elevation[map.Index(x, y)] * TerrainWorld.LevelHeight;
        }
        /// <summary>
        /// Only size-1 cuts count, because such a cut reaches both neighbouring corners and so
        /// covers the two sides meeting at its tip. Example: cuts 2 (corner 1 only) gives true for
        /// sides 2 and 1 and false for sides 0 and 3.
        /// </summary>
        public static bool ReplacesSide(int cuts, int side) { if (CliffLayout.CutSize(cuts) != 1) return false; switch (side) { case 2: return (cuts & 3) != 0; case 1: return (cuts & 6) != 0; case 0: return (cuts & 9) != 0; default: return (cuts & 12) != 0; } }
        public static void BuildWall(EnvironmentModels.Builder mesh, Vector2 start, Vector2 end, Vector2 outward, Func<float, float> lower, Func<float, float> upper)
        {
            // Maps y along start to end and z from bottom to top onto a world point, pushed along
            // outward by noise. The sin(z·π) factor and the end taper keep the top, bottom and
            // both ends on the straight outline, so the wall meets its neighbours without gaps.
            // The push also shrinks for walls under one height unit.
            Vector3 Point(float y, float z)
            {
                var point = Vector2.Lerp(start, end, y);
                var low = lower(y);
                var high = Mathf.Max(low, upper(y));
                var height = Mathf.Lerp(low, high, z);
                // Rises from 0 at either end to full strength once y is 1/7 away from that end.
                var endTaper = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(y, 1 - y) * 7));
                var carving = Mathf.PerlinNoise(point.x * 4.3f + height * 1.8f, point.y * 4.3f - height * 2.1f) - .5f;
                var seam = Mathf.Sin(height * 15 + point.x * 1.7f + point.y * 2.3f) * .025f;
                var protrusion = (carving * .20f + seam) * Mathf.Sin(z * Mathf.PI) * endTaper * Mathf.Clamp01(high - low);
                point += outward * protrusion;
                return new Vector3(point.x, height, point.y);
            }
            // Estimates the normal by central differences, clamped at the wall's edges, then flips
            // it toward outward. A degenerate surface, such as a zero-height wall, falls back to
            // the flat outward direction.
            Vector3 Normal(float x, float z)
            {
                var horizontal = Point(Mathf.Min(1, x + .001f), z) - Point(Mathf.Max(0, x - .001f), z);
                var vertical = Point(x, Mathf.Min(1, z + .001f)) - Point(x, Mathf.Max(0, z - .001f));
                var normal = Vector3.Cross(horizontal, vertical).normalized;
                if (normal.sqrMagnitude < .01f) return new Vector3(outward.x, 0, outward.y);
                return Vector3.Dot(normal, new Vector3(outward.x, 0, outward.y)) < 0 ? -normal : normal;
            }
            var profile = new Color(.48f, .46f, .42f, .09f);
            for (var segment = 0; segment < WallSegments; segment++) for (var band = 0; band < WallBands; band++)
            {
                var x0 = (float)segment / WallSegments; var x1 = (segment + 1f) / WallSegments;
                var z0 = (float)band / WallBands; var z1 = (band + 1f) / WallBands;
                var a = Point(x0, z0); var b = Point(x1, z0); var c = Point(x1, z1); var d = Point(x0, z1);
                var na = Normal(x0, z0); var nb = Normal(x1, z0); var nc = Normal(x1, z1); var nd = Normal(x0, z1);
                // Winding is chosen per quad so the face points outward whichever way start to end
                // runs, and the vertex normals are reordered to match.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), new Vector3(outward.x, 0, outward.y)) >= 0)
                { mesh.Triangle(a, b, c, profile, 0, na, nb, nc); mesh.Triangle(a, c, d, profile, 0, na, nc, nd); }
                else
                { mesh.Triangle(a, c, b, profile, 0, na, nc, nb); mesh.Triangle(a, d, c, profile, 0, na, nd, nc); }
            }
        }
        public static void Build(EnvironmentModels.Builder mesh, MapState map, int x, int y, int cuts)
        {
            Vector3 V(Vector2 v, float h) { return new Vector3(v.x, h, v.y); }
            var height = map.Elevation[map.Index(x, y)] * TerrainWorld.LevelHeight;
            var size = CliffLayout.CutSize(cuts);
            var cell = new List<Vector2>
            {
                new Vector2(x, y), new Vector2(x, y + 1),
                new Vector2(x + 1, y + 1), new Vector2(x + 1, y)
            };
            // Each cut clips the running polygon, so cuts at several corners combine.
            for (var corner = 0; corner < 4; corner++) if ((cuts & (1 << corner)) != 0)
            {
                var tip = Corner(x, y, corner);
                // Negative inside the cut's diamond and zero on its diagonal; vertices at zero or
                // above are kept.
                float Inside(Vector2 p) { return Mathf.Abs(p.x - tip.x) + Mathf.Abs(p.y - tip.y) - size; }
                var clipped = new List<Vector2>();
                for (var i = 0; i < cell.Count; i++)
                {
                    var a = cell[i]; var b = cell[(i + 1) % cell.Count];
                    var ai = Inside(a); var bi = Inside(b);
                    if (ai >= 0) clipped.Add(a);
                    // Where an edge crosses the diagonal, the crossing point is added; ai/(ai-bi)
                    // is where the linear distance reaches zero, so values of -0.5 and 0.5 give
                    // the edge's midpoint.
                    if ((ai >= 0) != (bi >= 0)) clipped.Add(Vector2.Lerp(a, b, ai / (ai - bi)));
                }
                cell = clipped;
                // second and third are the two ends of the diagonal, each size away from the tip
                // along one of the cell edges.
                var second = tip + new Vector2(corner == 0 || corner == 3 ? size : -size, 0);
                var third = tip + new Vector2(0, corner < 2 ? size : -size);
                var lower = CliffLayout.Lower(map, x, y, corner) * TerrainWorld.LevelHeight;
                // The swap for corners 0 and 2 gives all four corners' floor triangles the same
                // facing.
                if (corner == 0 || corner == 2)
                {
                    var tmp = second; second = third; third = tmp;
                }
                mesh.Triangle(V(tip, lower), V(second, lower), V(third, lower), Color.white);
                // Points diagonally from the cell toward the cut corner, so the wall faces the
                // lower ground.
                var outward = new Vector2((corner == 0 || corner == 3) ? -1 : 1, corner < 2 ? -1 : 1).normalized;
                BuildWall(mesh, second, third, outward, _ => lower, _ => height);
            }
            // The clipped polygon is fanned from its first vertex as the top surface, with every
            // normal straight up.
            for (var i = 1; i < cell.Count - 1; i++)
                mesh.Triangle(V(cell[0], height), V(cell[i], height), V(cell[i + 1], height), Color.white, 0, Vector3.up, Vector3.up, Vector3.up);
        }
    }
}
