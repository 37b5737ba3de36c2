/*
 * Builds render meshes for water and lava pools from cell-based map data. ShoreDistance turns the
 * grid into a smoothed distance from the nearest cell that differs in terrain or elevation, and
 * BedHeight shapes a basin floor from that distance. BuildChunk samples the floor on a grid inside
 * each fluid cell and emits three kinds of geometry: rock triangles, flat surface triangles
 * clipped wherever the floor rises above the fluid level, and shoreline stones. Draft collects
 * welded vertices for each mesh, and each chunk yields four meshes.
 */
using Strategy.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Strategy.Client
{
    public static class FluidGeometry
    {
        public const int Subdivisions = 8;

        /// <summary>
        /// Delegates to MapTypes.Liquid; BuildChunk skips every cell for which this is false.
        /// </summary>
        public static bool IsFluid(int kind) { return MapTypes.Liquid(kind); }

        public static float SurfaceHeight(MapState map, int cell)
        {
            // Water sits 0.45 below its level's height and other fluid only 0.08 below, so water
            // basins show more bank above the surface.
            return map.Elevation[cell] * TerrainWorld.LevelHeight - (map.Terrain[cell] == (int)TerrainKind.Water ? 0.45f : 0.08f);
        }

        /// <summary>
        /// Returns how far (x, y) lies inside the patch of cells that share this cell's terrain and
        /// elevation, in cell units and capped at 2. The result is 0 on the edge of a differing
        /// square and negative where rounded corners cut the patch away. Only the 3×3 block around
        /// the cell containing the point is examined.
        /// </summary>
        public static float ShoreDistance(MapState map, int cell, float x, float y)
        {
            int bx = Mathf.FloorToInt(x), by = Mathf.FloorToInt(y), kind = map.Terrain[cell], level = map.Elevation[cell];
            // Contours are continuous polygons. Cell edges, corners, and irregular noise must not create a radial nucleus.
            bool Connected(int nx, int ny) { return map.Contains(nx, ny) && map.Terrain[map.Index(nx, ny)] == kind && map.Elevation[map.Index(nx, ny)] == level; }
            // 2 is more than the distance from any point in the middle cell to any square of the
            // block (at most √2). It therefore survives only when all nine cells are connected.
            float distance = 2;
            for (int ny = by - 1; ny <= by + 1; ny++)
                for (int nx = bx - 1; nx <= bx + 1; nx++)
                {
                    if (map.Contains(nx, ny) && map.Terrain[map.Index(nx, ny)] == kind && map.Elevation[map.Index(nx, ny)] == level) continue;
                    // dx and dy are the gaps from the point to the unit square at (nx, ny), zero
                    // inside its span. For example, the point (3.4, 5.5) and the square at (4, 5)
                    // give dx 0.6, dy 0 and a distance of 0.6.
                    float dx = Mathf.Max(Mathf.Max(nx - x, 0), x - (nx + 1)), dy = Mathf.Max(Mathf.Max(ny - y, 0), y - (ny + 1));
                    distance = Mathf.Min(distance, Mathf.Sqrt(dx * dx + dy * dy));
                }
            // Interior cell boundaries only need inward dents where a patch becomes one cell wide.
            // Adding every boundary dominates curved large-patch silhouettes with straight medial arcs.
            if (distance == 2) return distance;
            // For every connected cell in the block and each diagonal direction, two disconnected
            // orthogonal neighbours mark an outward corner to be rounded off.
            for (int cy = by - 1; cy <= by + 1; cy++) for (int cx = bx - 1; cx <= bx + 1; cx++)
            if (Connected(cx, cy)) for (int sx = -1; sx <= 1; sx += 2) for (int sy = -1; sy <= 1; sy += 2)
            if (!Connected(cx + sx, cy) && !Connected(cx, cy + sy))
            {
                float cornerX = cx + (sx > 0 ? 1 : 0), cornerY = cy + (sy > 0 ? 1 : 0);
                // The corner radius is 1.08 for lava and 0.55 otherwise. Sines of the corner
                // position jitter it by up to about ±0.155, so neighbouring corners differ while
                // rebuilds match.
                float radius = (kind == (int)TerrainKind.Lava ? 1.08f : 0.55f) + 0.11f * Mathf.Sin(cornerX * 7.17f + cornerY * 13.31f) + 0.045f * Mathf.Sin(cornerY * 4.73f - cornerX * 2.61f);
                // a and b are the point's distances inward from the cell's two outer edges at this
                // corner. Points outside the cell, or farther than radius from either edge, are
                // left unchanged.
                float a = sx < 0 ? x - cx : cx + 1 - x, b = sy < 0 ? y - cy : cy + 1 - y;
                if (a < 0 || b < 0 || a > radius || b > radius) continue;
                float outsideX = Mathf.Max(0, radius - a), outsideY = Mathf.Max(0, radius - b);
                // Subtracting the distance to the arc centre, which sits radius in from the corner
                // on each axis, gives the signed distance to a quarter circle. With radius 0.55
                // and a = b = 0.1 this is 0.55 − √(0.45² + 0.45²) ≈ −0.09, so points that close to
                // the square corner fall outside the fluid.
                distance = Mathf.Min(distance, radius - Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY));
            }
            // Lava only: at each of the four grid vertices of the point's cell, exactly three
            // connected cells around the vertex mark an inward corner, and that corner is filled.
            if (kind == (int)TerrainKind.Lava) for (int fy = by; fy <= by + 1; fy++) for (int fx = bx; fx <= bx + 1; fx++)
            {
                int active = (Connected(fx - 1, fy - 1) ? 1 : 0) + (Connected(fx, fy - 1) ? 1 : 0) + (Connected(fx - 1, fy) ? 1 : 0) + (Connected(fx, fy) ? 1 : 0);
                if (active != 3) continue;
                float size = 0.96f + 0.035f * Mathf.Sin(fx * 7.17f + fy * 13.31f);
                float t = Mathf.Clamp01(1 - Vector2.Distance(new Vector2(x, y), new Vector2(fx, fy)) / size);
                // Subtracts a smoothstep bump of up to 0.64 within about 0.96 of the vertex, which
                // pulls the shoreline into the fluid there. At the vertex itself t = 1 and the
                // full 0.64 is removed.
                distance -= 0.64f * t * t * (3 - 2 * t);
            }
            return distance;
        }

        /// <summary>
        /// Floor height at (x, y). It stays at the level's height on the shoreline and drops by
        /// slope as the contour distance grows, with a small ripple and a raised lip near the edge.
        /// </summary>
        public static float BedHeight(MapState map, int cell, float x, float y)
        {
            int kind = map.Terrain[cell], level = map.Elevation[cell];
            float contour = ShoreDistance(map, cell, x, y);
            bool lava = kind == (int)TerrainKind.Lava;
            // Contour-space waves avoid unit-space aliases; the shoreline reads as gentle surface motion, not a terrain lattice.
            float waviness = 0.035f + (lava ? 0.018f : 0.028f) * Mathf.Sin(x * 9.3f + Mathf.Sin(y * 6.1f))
                + (lava ? 0.012f : 0.018f) * Mathf.Sin(y * 14.7f - x * 3.2f);
            // shore is 0 at the wavy shoreline and reaches 1 once the contour is 0.48 farther in.
            // It is then smoothstepped, so the bank meets both rim and floor without a crease.
            float shore = Mathf.Clamp01((contour - waviness) / 0.48f);
            shore = shore * shore * (3 - 2 * shore);
            // This is the total drop from rim to floor. An interior water cell, where the contour
            // is 2, bottoms out near level height − 1.3, about 0.85 below its surface.
            float slope = kind == (int)TerrainKind.Water ? 1.3f : 0.72f;
            // The ripple is at most 0.035 and is scaled by shore, so it vanishes at the rim.
            float shorePotential = 0.035f * Mathf.Sin(x * 12 + y * 7) * Mathf.Sin(y * 11 - x * 4) * shore;
            // The sin² term peaks halfway across the first 0.32 (water) or 0.46 (lava) of contour
            // distance. It is zero at the rim and beyond that band, which raises a lip along the
            // shore.
            float core = Mathf.Sin(Mathf.PI * Mathf.Clamp01(contour / (lava ? 0.46f : 0.32f)));
            core *= core;
            // The lip reaches up to 0.065 for water or 0.14 for lava, varied between 30% and 100%
            // along the shore.
            float depth = (lava ? 0.14f : 0.065f) * (0.3f + 0.7f * (0.5f + 0.5f * Mathf.Sin(x * 3.2f + y * 2.7f))) * core;
            return level * TerrainWorld.LevelHeight - slope * shore + shorePotential + depth;
        }

        /// <summary>
        /// Depth is fluid surface minus bed at Point; a positive value means the point is
        /// submerged.
        /// </summary>
        private struct Sample { public Vector3 Point; public float Depth; }
        /// <summary>
        /// Clips the triangle to the part deeper than the threshold and fans the result into mesh.
        /// One straight cut leaves at most four vertices. A fully dry triangle emits nothing, and a
        /// fully wet one passes through unchanged.
        /// </summary>
        private static void SurfaceTriangle(Draft mesh, Sample a, Sample b, Sample c)
        {
            Sample[] samples = { a, b, c };
            Sample[] clipped = new Sample[4];
            int count = 0;
            const float threshold = 0.008f;
            for (int i = 0; i < 3; i++)
            {
                Sample start = samples[i], end = samples[(i + 1) % 3];
                bool wet = start.Depth > threshold, other = end.Depth > threshold;
                if (wet) clipped[count++] = start;
                if (wet != other)
                {
                    // The crossing point comes from linear interpolation of depth along the edge.
                    // Depths of 0.5 and −0.1 give t = (0.008 − 0.5)/(−0.6) ≈ 0.82.
                    float t = (threshold - start.Depth) / (end.Depth - start.Depth);
                    clipped[count++] = new Sample { Point = Vector3.Lerp(start.Point, end.Point, t), Depth = threshold };
                }
            }
            // Red holds half the depth, so crossing vertices carry 0.004.
            Color C(Sample s) { return new Color(s.Depth * 0.5f, 0, 0, 1); }
            for (int i = 1; i < count - 1; i++) mesh.Triangle(clipped[0].Point, clipped[i].Point, clipped[i + 1].Point, C(clipped[0]), C(clipped[i]), C(clipped[i + 1]));
        }

        /// <summary>
        /// Covers chunkSize × chunkSize cells from (bx, by), clamped at the map edge. Cells are
        /// handled independently, and their shared vertices weld inside each Draft.
        /// </summary>
        public static Mesh[] BuildChunk(MapState map, int bx, int by, int chunkSize = 16)
        {
            Draft rock = new Draft(), water = new Draft(), lava = new Draft();
            EnvironmentModels.Builder controlledRocks = new EnvironmentModels.Builder();
            for (int y = by; y < Math.Min(by + chunkSize, map.Height); y++)
            for (int x = bx; x < Math.Min(bx + chunkSize, map.Width); x++)
            {
                int cell = map.Index(x, y);
                // RockPoint and RockNormal capture this cell. Every sample is therefore measured
                // against its terrain and elevation, even on the cell's far edge.
                Vector3 RockPoint(float px, float py) { return new Vector3(px, BedHeight(map, cell, px, py), py); }
                Vector3 RockNormal(float px, float py)
                {
                    float h = 0.0125f;
                    // Central differences with a step of 0.0125 give the slope, and (−dh/dx, 1,
                    // −dh/dz) normalized is the height-field normal.
                    return new Vector3((BedHeight(map, cell, px - h, py) - BedHeight(map, cell, px + h, py)) / (2 * h), 1,
                        (BedHeight(map, cell, px, py - h) - BedHeight(map, cell, px, py + h)) / (2 * h)).normalized;
                }
                if (!IsFluid(map.Terrain[cell])) continue;
                bool isWater = map.Terrain[cell] == (int)TerrainKind.Water;
                float surface = SurfaceHeight(map, cell);
                Color rockColor = isWater ? new Color(.48f, .47f, .4f, .25f) : new Color(.2f, .16f, .13f, .25f);
                // Lava gets 16 segments per side and water 8, which means 289 or 81 bed samples
                // per cell.
                int segments = isWater ? 8 : 16;
                // Each grid point is computed once and reused by every sub-quad that touches it.
                Vector3[,] bedPoints = new Vector3[segments + 1, segments + 1], bedNormals = new Vector3[segments + 1, segments + 1];
                for (int sy = 0; sy <= segments; sy++) for (int sx = 0; sx <= segments; sx++)
                {
                    float px = x + sx / (float)segments, py = y + sy / (float)segments;
                    bedPoints[sy, sx] = RockPoint(px, py);
                    bedNormals[sy, sx] = RockNormal(px, py);
                }
                for (int sy = 0; sy < segments; sy++) for (int sx = 0; sx < segments; sx++)
                {
                    // Continuous normals hide the terrain lattice even in the orthographic, back-lit battle camera.
                    Vector3 p00 = bedPoints[sy, sx], p10 = bedPoints[sy + 1, sx], p11 = bedPoints[sy + 1, sx + 1], p01 = bedPoints[sy, sx + 1];
                    Vector3 n00 = bedNormals[sy, sx], n10 = bedNormals[sy + 1, sx], n11 = bedNormals[sy + 1, sx + 1], n01 = bedNormals[sy, sx + 1];
                    // Each sub-quad is split along p00–p11, matching the split of the surface
                    // triangles below.
                    rock.Triangle(p00, p10, p11, rockColor, rockColor, rockColor, n00, n10, n11);
                    rock.Triangle(p00, p11, p01, rockColor, rockColor, rockColor, n00, n11, n01);
                    // Simulation passability is cell-granular; smooth contour samples intentionally create their
                    // better silhouette above and are depth-clipped at the waterline. Lava remains always-on glow.
                    Draft surfaceTarget = isWater ? water : lava;
                    // Projects a bed sample straight up to the flat surface and records the fluid
                    // depth there. A negative depth means the bed rises above the surface.
                    Sample S(Vector3 localRock) { return new Sample { Point = new Vector3(localRock.x, surface, localRock.z), Depth = surface - localRock.y }; }
                    SurfaceTriangle(surfaceTarget, S(p00), S(p10), S(p11));
                    SurfaceTriangle(surfaceTarget, S(p00), S(p11), S(p01));
                }

                // Water edges expose sand; everywhere else fluid is enclosed by walkable stone ridges.
                for (int direction = 0; direction < 4; direction++)
                {
                    // Directions 0–3 are −x, +x, −y and +y.
                    int dx = direction == 0 ? -1 : direction == 1 ? 1 : 0;
                    int dy = direction == 2 ? -1 : direction == 3 ? 1 : 0;
                    int nx = x + dx, ny = y + dy;
                    // A map edge, a different terrain or a different elevation all count as
                    // shoreline for stone placement.
                    bool boundary = !map.Contains(nx, ny) || map.Terrain[map.Index(nx, ny)] != map.Terrain[cell] || map.Elevation[map.Index(nx, ny)] != map.Elevation[cell];
                    if (!boundary) continue;
                    for (int i = 0; i < 2; i++)
                    {
                        // The seed depends only on cell, direction and slot, so stones land in the
                        // same place every time the chunk is rebuilt.
                        float seed = x * 13.71f + y * 7.37f + direction * 3.19f + i * 11.1f;
                        float phase = 0.5f + 0.5f * Mathf.Sin(seed);
                        // Slot 0 sits about 0.22 along the edge and slot 1 about 0.72, each nudged
                        // by up to 0.045.
                        float along = 0.22f + i * 0.5f + 0.045f * Mathf.Sin(seed * 2.3f);
                        // The unit-local meander matches the contour basis. Sampling the meander onto cell edges,
                        // as before, adds displacement above its own basis and recreates straight shore segments.
                        if (isWater && (phase < 0.24f || phase > 0.73f)) continue;
                        // Stones start 0.21 in from the boundary edge: 0.79 from the cell origin
                        // toward a +x/+y neighbour, and 0.21 toward a −x/−y one.
                        float stoneX = dx == 0 ? x + along : x + (dx > 0 ? 0.79f : 0.21f);
                        float stoneY = dy == 0 ? y + along : y + (dy > 0 ? 0.79f : 0.21f);
                        Color skirt = isWater ? new Color(.42f, .41f, .36f, 0) : new Color(.12f, .125f, .13f, .05f);
                        if (isWater)
                        {
                            // Masonry margins: one flood-stable polygon per seed. Large rubble is outside/away;
                            // close stones wrap the waterline, widths deliberately repeat through the family.
                            float radius = 0.1f + 0.16f * (0.5f + 0.5f * Mathf.Sin(seed * 1.7f));
                            stoneX += Mathf.Sin(seed * 2.1f) * .055f; stoneY += Mathf.Cos(seed * 1.9f) * .055f;
                            controlledRocks.Rock(new Vector3(stoneX, BedHeight(map, cell, stoneX, stoneY) - radius * .4f, stoneY),
                                new Vector3(radius * (0.8f + phase), radius * .65f, radius * (1.4f - phase)), skirt, 0, 5, 9, .27f);
                            continue;
                        }
                        // Only lava-side stones with phase in [0.18, 0.87] are kept.
                        if (phase < 0.18f || phase > 0.87f) continue;
                        float beach = 0.14f + 0.035f * Mathf.Sin(seed * 1.9f); // Lower shoal, not a miniature headland.
                        // Bind every stone against the exact flood contour.
                        for (int refine = 0; refine < 3; refine++)
                        {
                            float contour = ShoreDistance(map, cell, stoneX, stoneY);
                            Vector2 up = new Vector2((ShoreDistance(map, cell, stoneX + 0.02f, stoneY) - ShoreDistance(map, cell, stoneX - 0.02f, stoneY)) / 0.04f,
                                (ShoreDistance(map, cell, stoneX, stoneY + 0.02f) - ShoreDistance(map, cell, stoneX, stoneY - 0.02f)) / 0.04f);
                            // A near-flat gradient, such as the constant 2 far from any shore,
                            // leaves the stone where it is.
                            if (up.sqrMagnitude < 0.01f) break;
                            // If the field were linear, moving along the gradient by (beach −
                            // contour)/|gradient|² would land exactly on the beach contour. A
                            // contour of 0.3 with gradient (1, 0) moves x by −0.16.
                            Vector2 corrected = up * ((beach - contour) / up.sqrMagnitude);
                            // Bounded Newton correction: remove outward/overlapping contributions without letting
                            // the growing adjacent-cell boundary cross unrelated steering gradients.
                            stoneX = Mathf.Clamp(stoneX + corrected.x, x + .015f, x + .985f);
                            stoneY = Mathf.Clamp(stoneY + corrected.y, y + .015f, y + .985f);
                        }
                        // Size grows from 0.13 to 0.26 with phase. Phase also trades x stretch
                        // against z: the x scale is 0.8 + phase and the z scale is 1.4 − phase.
                        float size = 0.13f + phase * 0.13f;
                        // Stones are sunk by 40% of their size below the bed at their final
                        // position.
                        float lift = BedHeight(map, cell, stoneX, stoneY) - size * .4f;
                        controlledRocks.Rock(new Vector3(stoneX, lift, stoneY), new Vector3(size * (0.8f + phase), size * .65f, size * (1.4f - phase)), skirt, 0, 8, 13, .27f);
                        float pebble = 0.035f + .035f * (0.5f + 0.5f * Mathf.Sin(seed * 2.7f));
                        // A pebble 0.035–0.07 across sits 0.85 stone sizes away in a seed-chosen
                        // direction. It sits slightly lower, with every colour channel, alpha
                        // included, scaled to 85%.
                        float px = stoneX + Mathf.Sin(seed * 1.3f) * size * .85f, py = stoneY + Mathf.Cos(seed * 1.3f) * size * .85f;
                        controlledRocks.Rock(new Vector3(px, lift - size * .22f, py), new Vector3(pebble * 1.3f, pebble * .7f, pebble), skirt * .85f, 0, 5, 9, .3f);
                    }
                }
            }
            // The order is rock basin, water surface, lava surface, then shore stones. Names carry
            // the chunk origin.
            return new[] { rock.Finish("Rock basin " + bx + "," + by), water.Finish("Water surface " + bx + "," + by), lava.Finish("Lava surface " + bx + "," + by), controlledRocks.Finish("Fractured shore " + bx + "," + by) };
        }

        /// <summary>
        /// Collects one mesh's triangles, welding vertices that share a quantised position and
        /// colour.
        /// </summary>
        private sealed class Draft
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Color> colors = new List<Color>();
            private readonly List<int> indices = new List<int>();
            private readonly Dictionary<(Vector3, Color), int> shared = new Dictionary<(Vector3, Color), int>();
            private int Vertex(Vector3 p, Color color, Vector3 normal)
            {
                // Water is flat one-sided color data rather than sampled lighting. Quantised sharing is intentional.
                var key = (new Vector3(Mathf.Round(p.x * 10000), Mathf.Round(p.y * 10000), Mathf.Round(p.z * 10000)),
                    new Color(Mathf.Round(color.r * 10000), Mathf.Round(color.g * 10000), Mathf.Round(color.b * 10000), color.a));
                if (shared.TryGetValue(key, out int result)) return result;
                // New vertices take the next index. The three lists grow in step, so index i
                // addresses one entry in each.
                result = vertices.Count;
                shared.Add(key, result);
                vertices.Add(p); normals.Add(normal); colors.Add(color); return result;
            }

            // Color carries surface depth for chunk-grid-independent shallow shading/rippling; normal stays up.
            public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color ca, Color cb, Color cc, Vector3? na = null, Vector3? nb = null, Vector3? nc = null)
            {
                // Adjacent fan triangles intentionally share center vertices; welding keeps the data-driven mesh small.
                indices.Add(Vertex(a, ca, na ?? Vector3.up)); indices.Add(Vertex(b, cb, nb ?? Vector3.up)); indices.Add(Vertex(c, cc, nc ?? Vector3.up));
            }

            public Mesh Finish(string name)
            {
                // 32-bit indices lift the 65,535-vertex limit of the default format. A chunk of
                // lava cells at 289 samples each can exceed that limit.
                Mesh mesh = new Mesh(); mesh.name = name; mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetNormals(normals); mesh.SetTriangles(indices, 0);
                // UVs are each vertex's world x and z, so texture coordinates run continuously
                // across chunks. Tangents are recalculated only after normals and UVs exist,
                // because they are derived from both.
                List<Vector2> uvs = new List<Vector2>(); foreach (Vector3 v in vertices) uvs.Add(new Vector2(v.x, v.z));
                mesh.SetUVs(0, uvs); mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
            }
        }
    }
}
