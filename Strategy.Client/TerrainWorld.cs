/*
 * Turns map grid data into continuous terrain heights, normals and ray hits, and builds
 * vertex-coloured meshes for units, buildings, resources and worker props. HeightAt blends
 * one-level ramp steps across cell edges or hands cliff cells to the cliff geometry.
 * VisualHeightAt puts fluid surfaces on top of that height, and Raycast marches a ray against it.
 * UnitVisuals merges transformed copies of Unity primitive meshes into one mesh, and every build
 * shares one cache of those primitives. UnitIcons caches loaded textures by id, and UnityLifetime,
 * like Model.Part, picks deferred or immediate destruction depending on whether the player is
 * running.
 */
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client;

/// <summary>Shared continuous cliff geometry and raycasting.</summary>
public static class TerrainWorld
{
    /// <summary>
    /// Fifteen fixed RGB colours; the three-argument Color constructor leaves alpha at 1.
    /// </summary>
    public static readonly Color[] Palette =
    {
        new(0.28F, 0.23F, 0.17F), new(0.77F, 0.82F, 0.85F),
        new(0.38F, 0.30F, 0.22F), new(0.14F, 0.12F, 0.105F),
        new(0.50F, 0.32F, 0.24F), new(0.68F, 0.58F, 0.40F),
        new(0.12F, 0.13F, 0.14F), new(0.12F, 0.31F, 0.37F),
        new(0.40F, 0.42F, 0.43F), new(0.36F, 0.35F, 0.34F),
        new(0.49F, 0.16F, 0.05F), new(0.24F, 0.34F, 0.12F),
        new(0.12F, 0.23F, 0.09F), new(0.25F, 0.28F, 0.16F),
        new(0.11F, 0.10F, 0.08F)
    };

    /// <summary>
    /// World units per elevation level. HeightAt multiplies its level-valued result by this, and
    /// Raycast uses it to find the top of the map volume.
    /// </summary>
    public const float LevelHeight = 1.05F;

    /// <summary>Computes a uniform horizontal scale that fits an artwork mesh inside its tile.</summary>
    public static Vector3 FitArtwork(Mesh mesh, Quaternion rotation, float width, float height)
    {
        // Starting above zero keeps the divisions below finite for a mesh whose vertices all sit
        // on an axis.
        float maxX = 0.001F;
        float maxZ = 0.001F;

        foreach (Vector3 vertex in mesh.vertices)
        {
            Vector3 rotated = rotation * vertex;
            maxX = Mathf.Max(maxX, Mathf.Abs(rotated.x));
            maxZ = Mathf.Max(maxZ, Mathf.Abs(rotated.z));
        }

        // Scales down only, never up, to 95% of the tile. Example: width 1 and a rotated
        // half-extent maxX of 0.8 give 0.95 / 1.6 = 0.59375. Y is left unscaled so the artwork
        // keeps its height.
        float scale = Mathf.Min(1.0F, width * 0.95F / (maxX * 2F), height * 0.95F / (maxZ * 2F));
        return new Vector3(scale, 1.0F, scale);
    }

    public static float VisualHeightAt(MapState map, float x, float y)
    {
        // Truncated coordinates are clamped, so points outside the map read the nearest edge cell.
        int idx = map.Index(Mathf.Clamp((int)x, 0, map.Width - 1), Mathf.Clamp((int)y, 0, map.Height - 1));
        if (!FluidGeometry.IsFluid(map.Terrain[idx])) return HeightAt(map, x, y);
        // The higher of water surface and bed is used, so a bed that rises above the water stays
        // visible and pickable.
        return Mathf.Max(FluidGeometry.SurfaceHeight(map, idx), FluidGeometry.BedHeight(map, idx, x, y));
    }

    public static bool Raycast(MapState map, Ray ray, out Vector3 point)
    {
        point = Vector3.zero;
        // Ray parameter interval; Unity normalises ray directions, so hits are limited to 150
        // units from the origin.
        float t0 = 0, t1 = 150;

        // Slab clipping: narrows [t0, t1] to the part of the ray inside one axis range and reports
        // whether any interval is left.
        bool Clip(float origin, float direction, float min, float max)
        {
            // A ray parallel to the slab never crosses its planes, so the interval is kept only
            // when the origin already lies inside.
            if (Mathf.Abs(direction) < 0.00001F) return origin >= min && origin <= max;
            float a = (min - origin) / direction, b = (max - origin) / direction;
            // Swapping makes a the entry and b the exit parameter for negative directions too.
            if (a > b) (a, b) = (b, a);
            t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
            return t1 >= t0;
        }
        // Map x is world x and map y is world z. The tiny margin keeps truncated coordinates below
        // Width and Height. The vertical range runs from below the lowest bed to just above the
        // top level.
        if (!Clip(ray.origin.x, ray.direction.x, 0, map.Width - 0.0001F)
            || !Clip(ray.origin.z, ray.direction.z, 0, map.Height - 0.0001F)
            || !Clip(ray.origin.y, ray.direction.y, -1.5F, map.HeightLevels * LevelHeight + 0.15F)) return false;

        // The step is 0.12 units of horizontal travel, turned into ray parameter units. Example: a
        // horizontal direction length of 0.5 gives a step of 0.24. The 0.1 floor caps
        // near-vertical rays at a step of 1.2.
        float step = 0.12F / Mathf.Max(0.1F, new Vector2(ray.direction.x, ray.direction.z).magnitude);
        float below = t0;
        // Running to t1 + step lets the last sample land exactly on t1 through the Min below; the
        // break then ends the loop.
        for (float t = t0; t <= t1 + step; t += step)
        {
            float upper = Mathf.Min(t, t1);
            Vector3 sample = ray.GetPoint(upper);
            // The first sample at or below the surface brackets the hit between it and the
            // previous sample above.
            if (sample.y <= VisualHeightAt(map, sample.x, sample.z))
            {
                // Ten bisection halvings shrink the bracket by 1024. If the very first sample is
                // already below, lo and hi both start at t0.
                float lo = below, hi = upper;
                for (int i = 0; i < 10; i++)
                {
                    float mid = (lo + hi) * 0.5F;
                    Vector3 p = ray.GetPoint(mid);
                    if (p.y > VisualHeightAt(map, p.x, p.z)) lo = mid; else hi = mid;
                }
                // hi is the bracket end on or under the surface, so the point never floats above
                // the terrain.
                point = ray.GetPoint(hi);
                return true;
            }
            below = upper;
            if (upper == t1) break;
        }
        return false;
    }

    /// <summary>Continuous visual height. Cliff cells defer to the cliff geometry.</summary>
    public static float HeightAt(MapState map, float x, float y)
    {
        int cx = Mathf.Clamp((int)x, 0, map.Width - 1);
        int cy = Mathf.Clamp((int)y, 0, map.Height - 1);
        int idx = map.Index(cx, cy);
        float h = map.Elevation[idx];

        // Any cell with cliff cuts takes its height entirely from the cliff geometry, skipping
        // ramp blending.
        int cuts = CliffLayout.Cuts(map, cx, cy);
        if (cuts != 0) return CliffGeometry.Height(map, cx, cy, x, y, cuts);

        // Checks the four edge neighbours in the order left, right, down, up; corner neighbours
        // are never blended.
        for (int i = 0; i < 4; i++)
        {
            int dx = i == 0 ? -1 : i == 1 ? 1 : 0;
            int dy = i == 2 ? -1 : i == 3 ? 1 : 0;
            int nx = cx + dx, ny = cy + dy;
            // Neighbours outside the map are skipped, so edge cells blend only with cells inside.
            if (!map.Contains(nx, ny)) continue;
            int ni = map.Index(nx, ny);
            int delta = map.Elevation[ni] - map.Elevation[idx];
            // Blending applies only to a one-level step where at least one of the two cells is a
            // ramp; other steps stay sharp.
            if (Mathf.Abs(delta) != 1 || (!map.Ramps[idx] && !map.Ramps[ni])) continue;
            // Distance from the sample to the edge shared with this neighbour, from 0 on the edge
            // to 1 at the far side of the cell.
            float distance = dx < 0 ? x - cx : dx > 0 ? cx + 1 - x : dy < 0 ? y - cy : cy + 1 - y;
            // Smoothstep of a value that runs from 0.5 at the edge to 0 one cell away. Example:
            // delta +1 on the edge adds 0.5, and the neighbour subtracts 0.5 from its side, so
            // both meet halfway. At distance 0.5, t = 0.25 and the smoothed value is 0.15625.
            float t = 0.5F * Mathf.Clamp01(1.0F - distance), smooth = t * t * (3 - 2 * t);
            // Contributions from several ramp neighbours add up.
            h += delta * smooth;
        }
        return h * LevelHeight;
    }

    public static Vector3 NormalAt(MapState map, int cell, float x, float y)
    {
        // Splits the cell index as column = cell % Width and row = cell / Width.
        int gx = cell % map.Width, gy = cell / map.Width;
        // The ±0.02 samples are clamped inside the given cell, so the differences never cross a
        // cliff edge or cell border.
        float x0 = Mathf.Clamp(x - 0.02F, gx + 0.0001F, gx + 0.9999F);
        float x1 = Mathf.Clamp(x + 0.02F, gx + 0.0001F, gx + 0.9999F);
        float y0 = Mathf.Clamp(y - 0.02F, gy + 0.0001F, gy + 0.9999F);
        float y1 = Mathf.Clamp(y + 0.02F, gy + 0.0001F, gy + 0.9999F);
        float cx = Mathf.Clamp(x, gx + 0.0001F, gx + 0.9999F), cy = Mathf.Clamp(y, gy + 0.0001F, gy + 0.9999F);
        // Central differences give the slopes dh/dx and dh/dz, and (-dh/dx, 1, -dh/dz) normalised
        // is the surface normal. A flat cell yields straight up.
        return new Vector3(-(HeightAt(map, x1, cy) - HeightAt(map, x0, cy)) / (x1 - x0), 1.0F,
            -(HeightAt(map, cx, y1) - HeightAt(map, cx, y0)) / (y1 - y0)).normalized;
    }
}

/// <summary>Loads and caches unit icon textures from the client resources.</summary>
public static class UnitIcons
{
    /// <summary>
    /// Caches whatever Resources.Load returned, null included, so an id with no texture is looked
    /// up once and null is returned from then on.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, Texture2D> icons = new();

    public static Texture2D Get(int definitionId)
    {
        if (!icons.TryGetValue(definitionId, out var texture))
        {
            // Textures are expected under a Resources folder as UnitIcons/<definition id>.
            texture = Resources.Load<Texture2D>("UnitIcons/" + definitionId);
            icons.Add(definitionId, texture);
        }
        return texture;
    }
}

/// <summary>Builds low-polygon meshes for every original unit and building.</summary>
public static class UnitVisuals
{
    /// <summary>
    /// Shared across all Model instances and builds, so each primitive type is created only once
    /// per session.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<PrimitiveType, Mesh> primitives = new();

    /// <summary>
    /// Collects transformed primitive copies into parallel vertex, normal, colour and index lists
    /// that Finish turns into one mesh.
    /// </summary>
    sealed class Model
    {
        readonly System.Collections.Generic.List<Vector3> vertices = new();
        readonly System.Collections.Generic.List<Vector3> normals = new();
        readonly System.Collections.Generic.List<Color> colors = new();
        readonly System.Collections.Generic.List<int> triangles = new();

        public void Part(PrimitiveType type, Vector3 position, Vector3 scale, Color color, Vector3 rotation = default)
        {
            // The null check also rebuilds an entry whose mesh Unity has since destroyed.
            if (!primitives.TryGetValue(type, out var source) || source == null)
            {
                var temporary = GameObject.CreatePrimitive(type);
                source = temporary.GetComponent<MeshFilter>().sharedMesh;
                // Only the mesh reference is kept. The helper GameObject is deactivated, then
                // destroyed the same way UnityLifetime.Release does it.
                primitives[type] = source; temporary.SetActive(false);
                if (Application.isPlaying) Object.Destroy(temporary); else Object.DestroyImmediate(temporary);
            }
            var matrix = Matrix4x4.TRS(position, Quaternion.Euler(rotation), scale);
            // The inverse transpose keeps normals perpendicular to surfaces under non-uniform
            // scale; they are renormalised below.
            var normalMatrix = matrix.inverse.transpose;
            var sourceVertices = source.vertices;
            var sourceNormals = source.normals;
            // Triangle indices of the source are shifted by this offset so they point at the
            // vertices just added.
            int start = vertices.Count;
            for (int i = 0; i < sourceVertices.Length; i++)
            {
                vertices.Add(matrix.MultiplyPoint3x4(sourceVertices[i]));
                normals.Add(normalMatrix.MultiplyVector(sourceNormals[i]).normalized);
                colors.Add(color);
            }
            foreach (int index in source.triangles) triangles.Add(start + index);
        }
        public void Box(float x, float y, float z, float sx, float sy, float sz, Color c, Vector3 rotation = default)
            => Part(PrimitiveType.Cube, new Vector3(x, y, z), new Vector3(sx, sy, sz), c, rotation);
        public void Ball(float x, float y, float z, float sx, float sy, float sz, Color c)
            => Part(PrimitiveType.Sphere, new Vector3(x, y, z), new Vector3(sx, sy, sz), c);
        public void Pillar(float x, float y, float z, float radius, float height, Color c)
            => Part(PrimitiveType.Cylinder, new Vector3(x, y, z), new Vector3(radius, height / 2, radius), c);
        public void Crystal(float x, float y, float z, float size, Color c)
            => Box(x, y, z, size, size * 1.8F, size, c, new Vector3(35F, 45F, 15F));

        public Mesh Finish(string name)
        {
            var mesh = new Mesh { name = name };
            // Bounds are recalculated so culling matches the merged vertices.
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>
    /// Resources are handled first whatever their faction, then Frontier, then Aegis, and any other
    /// faction falls through to the last two branches. When animatedWorker is true, the held item
    /// is left out of the body mesh.
    /// </summary>
    public static Mesh Build(EntityDefinition d, Color team, bool animatedWorker = false)
    {
        Model m = new();
        Color metal = new(0.10F, 0.14F, 0.19F), hull = new(0.42F, 0.50F, 0.57F), rock = new(0.58F, 0.54F, 0.42F), crystal = new(0.24F, 0.95F, 0.84F), plant = new(0.23F, 0.50F, 0.34F);
        if (d.Role == EntityRole.Resource)
        {
            m.Pillar(0, 0.07F, 0, 0.75F, 0.14F, metal); m.Crystal(-0.18F, 0.35F, 0.02F, 0.25F, crystal);
            m.Crystal(0.15F, 0.48F, 0.12F, 0.30F, new Color(0.22F, 0.72F, 0.94F)); m.Crystal(0.12F, 0.23F, -0.22F, 0.18F, crystal);
        }
        else if (d.Faction == Faction.Frontier)
        {
            if (d.IsBuilding)
            {
                // The base plate grows with the footprint; the other building parts use fixed
                // sizes.
                float baseSize = d.Footprint * 0.8F; m.Box(0, 0.13F, 0, baseSize, 0.26F, baseSize, metal);
                if (d.Role == EntityRole.Headquarters)
                {
                    m.Box(0, 0.68F, 0, 1.8F, 1.1F, 1.6F, hull); m.Box(0, 1.25F, 0, 1.6F, 0.16F, 1.4F, team);
                    m.Box(0, 0.48F, -0.84F, 0.64F, 0.64F, 0.1F, metal); m.Box(-0.48F, 0.84F, -0.84F, 0.35F, 0.22F, 0.08F, crystal); m.Box(0.48F, 0.84F, -0.84F, 0.35F, 0.22F, 0.08F, crystal);
                    m.Pillar(0.68F, 1.57F, 0.5F, 0.07F, 0.8F, hull); m.Ball(0.68F, 2, 0.5F, 0.2F, 0.2F, 0.2F, team);
                    m.Box(-0.64F, 1.45F, 0.5F, 0.7F, 0.12F, 0.6F, new(0.13F, 0.28F, 0.46F), new Vector3(0, 0, 15));
                }
                else if (d.Role == EntityRole.Production)
                {
                    m.Box(0, 0.53F, 0.15F, 1.45F, 0.8F, 1.05F, hull); m.Box(0, 0.87F, 0.15F, 1.5F, 0.2F, 1.15F, team);
                    m.Box(0, 0.42F, -0.42F, 0.85F, 0.55F, 0.1F, metal); m.Pillar(0.52F, 1.15F, 0.38F, 0.22F, 0.85F, metal); m.Box(-0.55F, 0.5F, -0.62F, 0.28F, 0.7F, 0.25F, team);
                }
                else
                {
                    m.Pillar(0, 0.6F, 0, 0.62F, 1.1F, hull); m.Box(0, 1.3F, 0, 0.95F, 0.4F, 0.7F, team);
                    // i takes only -1 and 1, placing a mirrored pair of boxes.
                    for (int i = -1; i <= 1; i += 2) m.Box(i * 0.23F, 1.3F, -0.57F, 0.13F, 0.13F, 0.8F, metal);
                }
            }
            else if (d.Role == EntityRole.Ranged)
            {
                m.Ball(0, 0.8F, 0, 0.62F, 0.32F, 0.75F, team); m.Box(0, 0.71F, -0.48F, 0.18F, 0.16F, 0.45F, metal);
                for (int i = -1; i <= 1; i += 2) { m.Box(i * 0.58F, 0.8F, 0, 0.7F, 0.07F, 0.24F, hull); m.Pillar(i * 0.82F, 0.87F, 0, 0.46F, 0.06F, metal); m.Ball(i * 0.82F, 0.87F, 0, 0.14F, 0.14F, 0.14F, crystal); }
            }
            else
            {
                m.Box(-0.18F, 0.20F, 0, 0.18F, 0.40F, 0.25F, metal); m.Box(0.18F, 0.20F, 0, 0.18F, 0.40F, 0.25F, metal);
                // Workers use the hull colour for the torso and put the team colour on the extra
                // box added below.
                m.Box(0, 0.62F, 0, 0.56F, 0.5F, 0.34F, d.Role == EntityRole.Worker ? hull : team);
                m.Ball(0, 1.02F, 0, 0.39F, 0.36F, 0.36F, d.Role == EntityRole.Worker ? new(1, 0.72F, 0.20F) : hull);
                m.Box(0, 1.03F, -0.19F, 0.25F, 0.09F, 0.06F, metal);
                if (d.Role == EntityRole.Worker)
                {
                    m.Box(0, 0.63F, 0.30F, 0.43F, 0.45F, 0.28F, team);
                    if (!animatedWorker) m.Box(0.38F, 0.57F, -0.13F, 0.12F, 0.12F, 0.48F, new(1, 0.72F, 0.20F));
                }
                else { m.Box(0.30F, 0.67F, -0.38F, 0.14F, 0.17F, 0.76F, metal); m.Box(-0.30F, 0.70F, 0, 0.13F, 0.35F, 0.20F, hull); }
            }
        }
        else if (d.Faction == Faction.Aegis)
        {
            if (d.IsBuilding)
            {
                float baseSize = d.Footprint * 0.78F; m.Box(0, 0.18F, 0, baseSize, 0.36F, baseSize, rock);
                // The nested loops place one pillar and crystal at each of the four corners
                // (±0.87, ±0.87), plus a larger centre crystal.
                if (d.Role == EntityRole.Headquarters) { m.Box(0, 0.75F, 0, 1.45F, 1.1F, 1.3F, rock); m.Box(0, 1.4F, 0, 1.6F, 0.18F, 1.4F, team); for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) { m.Pillar(x * 0.87F, 0.94F, z * 0.87F, 0.48F, 1.7F, rock); m.Crystal(x * 0.87F, 1.95F, z * 0.87F, 0.25F, team); } m.Crystal(0, 1.95F, 0, 0.45F, crystal); }
                else if (d.Role == EntityRole.Production) { for (int i = -1; i <= 1; i += 2) { m.Pillar(i * 0.55F, 0.86F, 0, 0.28F, 1.5F, rock); m.Crystal(i * 0.55F, 1.75F, 0, 0.25F, team); } m.Box(0, 1.35F, 0, 1.35F, 0.17F, 0.35F, rock); m.Crystal(0, 0.85F, 0, 0.46F, crystal); }
                else { m.Pillar(0, 0.7F, 0, 0.5F, 1.1F, rock); m.Crystal(0, 1.6F, 0, 0.55F, team); m.Crystal(0, 1.78F, 0, 0.22F, crystal); }
            }
            else
            {
                // Worker, ranged and other roles each get a different capsule colour.
                Color clothing = d.Role == EntityRole.Worker ? new(0.80F, 0.69F, 0.38F) : d.Role == EntityRole.Ranged ? new(0.40F, 0.24F, 0.60F) : hull;
                m.Part(PrimitiveType.Capsule, new Vector3(0, 0.48F, 0), new Vector3(0.52F, 0.42F, 0.40F), clothing); m.Ball(0, 0.99F, 0, 0.38F, 0.40F, 0.38F, team); m.Box(0, 0.98F, -0.19F, 0.19F, 0.15F, 0.06F, metal);
                if (d.Role == EntityRole.Soldier) { m.Box(-0.36F, 0.58F, -0.12F, 0.12F, 0.65F, 0.50F, team); m.Box(0.34F, 0.79F, -0.22F, 0.08F, 0.85F, 0.09F, hull); }
                else if (d.Role != EntityRole.Worker || !animatedWorker) { m.Pillar(0.35F, 0.69F, 0, 0.07F, 1.32F, rock); m.Crystal(0.35F, 1.48F, 0, d.Role == EntityRole.Ranged ? 0.25F : 0.15F, crystal); }
            }
        }
        else if (d.IsBuilding)
        {
            float baseSize = d.Footprint * 0.8F; m.Ball(0, 0.16F, 0, baseSize, 0.30F, baseSize, plant);
            // Five balls spaced 72 degrees apart on a ring of radius 0.9 around the centre.
            if (d.Role == EntityRole.Headquarters) { m.Ball(0, 0.8F, 0, 1.5F, 1.6F, 1.4F, team); for (int i = 0; i < 5; i++) { float a = i * Mathf.PI * 2 / 5; m.Ball(Mathf.Cos(a) * 0.9F, 0.35F, Mathf.Sin(a) * 0.9F, 0.8F, 0.68F, 0.8F, plant); } m.Crystal(0, 1.75F, 0, 0.28F, new(0.85F, 0.73F, 0.20F)); }
            else if (d.Role == EntityRole.Production) { for (int i = -1; i <= 1; i++) m.Ball(i * 0.47F, 0.65F, i == 0 ? 0.22F : -0.20F, 0.65F, 1.05F, 0.7F, i == 0 ? team : plant); m.Ball(0, 1.22F, 0.22F, 0.25F, 0.25F, 0.25F, new(0.85F, 0.73F, 0.20F)); }
            else { m.Ball(0, 0.8F, 0, 0.7F, 1.35F, 0.65F, plant); m.Ball(0, 1.53F, -0.18F, 0.8F, 0.7F, 0.85F, team); m.Ball(0, 1.55F, -0.58F, 0.38F, 0.35F, 0.12F, metal); }
        }
        else
        {
            // Soldiers get a longer body along z; the head and eyes are offset by this length so
            // they stay at the front.
            float side = d.Role == EntityRole.Soldier ? 1.3F : 0.8F;
            m.Ball(0, 0.4F, 0, d.Role == EntityRole.Ranged ? 0.9F : 0.65F, 0.65F, side, team);
            // Three boxes per side, rotated by n * s * 20 degrees about y, so the two sides mirror
            // each other.
            for (int n = -1; n <= 1; n++) for (int s = -1; s <= 1; s += 2) m.Box(s * 0.40F, 0.17F, n * 0.28F, 0.38F, 0.12F, 0.13F, plant, new Vector3(0, n * s * 20, 0));
            m.Ball(0, 0.48F, -side * 0.42F, 0.48F, 0.4F, 0.4F, plant);
            for (int s = -1; s <= 1; s += 2) m.Ball(s * 0.12F, 0.60F, -side * 0.57F, 0.08F, 0.08F, 0.08F, new(1, 0.76F, 0.20F));
            if (d.Role == EntityRole.Worker) m.Ball(0, 0.75F, 0.15F, 0.48F, 0.45F, 0.45F, new(0.50F, 0.84F, 0.30F));
            if (d.Role == EntityRole.Soldier) for (int i = 0; i < 3; i++) m.Crystal(0, 0.79F, i * 0.28F - 0.05F, 0.14F, rock);
            if (d.Role == EntityRole.Ranged) for (int s = -1; s <= 1; s += 2) m.Ball(s * 0.30F, 0.76F, 0.20F, 0.4F, 0.46F, 0.44F, new(0.79F, 0.73F, 0.24F));
        }
        // The mesh is named after the definition.
        return m.Finish(d.Name);
    }

    /// <summary>Small faction-specific tool mesh for workers. Keeping it in the unit's own
    /// coordinate system lets the client animate gathering/building without a hand-authored clip.</summary>
    public static Mesh BuildWorkerTool(Faction faction)
    {
        // Builds a separate mesh for what an animated worker holds.
        Model m = new();
        Color metal = new(0.55F, 0.65F, 0.72F), crystal = new(0.30F, 1, 0.88F);
        if (faction == Faction.Frontier)
        {
            m.Box(0, 0, 0, 0.20F, 0.20F, 0.35F, new(1, 0.72F, 0.20F));
            m.Box(0, -0.12F, 0.08F, 0.10F, 0.22F, 0.10F, metal);
            // A 90-degree turn about x lays the cylinder along z.
            m.Part(PrimitiveType.Cylinder, new Vector3(0, 0, -0.29F), new Vector3(0.10F, 0.17F, 0.10F), metal, new Vector3(90, 0, 0));
            m.Crystal(0, 0, -0.47F, 0.065F, crystal);
        }
        else if (faction == Faction.Aegis)
        {
            m.Pillar(0, 0, 0, 0.075F, 1.3F, new(0.80F, 0.70F, 0.43F));
            m.Crystal(0, 0.74F, 0, 0.20F, crystal);
            m.Box(0, 0.56F, 0, 0.28F, 0.055F, 0.13F, new(0.80F, 0.70F, 0.43F));
        }
        else
        {
            m.Part(PrimitiveType.Cylinder, new Vector3(0, 0, -0.23F), new Vector3(0.13F, 0.23F, 0.13F), new(0.32F, 0.68F, 0.34F), new Vector3(90, 0, 0));
            m.Ball(0, 0, -0.48F, 0.22F, 0.18F, 0.16F, crystal);
        }
        return m.Finish("Original worker tool " + faction);
    }

    /// <summary>Small original cargo cluster carried by a worker.</summary>
    public static Mesh BuildWorkerCargo(Faction faction)
    {
        // Builds the cargo cluster for each faction, with Frontier and Aegis branches and a
        // fallback for any other faction.
        Model m = new(); Color crystal = new(0.22F, 0.94F, 1); Color stone = new(0.18F, 0.24F, 0.30F);
        if (faction == Faction.Frontier)
        {
            m.Box(0, 0, 0, 0.62F, 0.22F, 0.44F, stone);
            for (int i = -1; i <= 1; i += 2) m.Box(i * 0.27F, 0.02F, 0, 0.07F, 0.28F, 0.47F, new(1, 0.73F, 0.22F));
            m.Crystal(-0.14F, 0.25F, 0, 0.20F, crystal); m.Crystal(0.15F, 0.28F, 0.02F, 0.21F, new(0.45F, 1, 0.78F));
        }
        else if (faction == Faction.Aegis)
        {
            m.Crystal(0, 0, 0, 0.35F, crystal); m.Crystal(-0.30F, 0.02F, 0, 0.11F, new(1, 0.80F, 0.30F)); m.Crystal(0.30F, 0.02F, 0, 0.11F, new(1, 0.80F, 0.30F));
        }
        else
        {
            m.Ball(0, 0, 0, 0.75F, 0.48F, 0.60F, new(0.47F, 0.85F, 0.32F));
            m.Crystal(-0.15F, 0.27F, 0, 0.23F, crystal);
            m.Crystal(0.15F, 0.22F, 0.06F, 0.18F, new(0.45F, 1, 0.78F));
        }
        return m.Finish("Original mineral cargo " + faction);
    }
}

/// <summary>Small lifetime adapter so the same presenter works in play mode and Edit Mode tests.</summary>
public static class UnityLifetime
{
    public static void Release(Object obj)
    {
        // Unity's overloaded null check also returns early for objects that are already destroyed.
        if (obj == null) return;
        // Destroy is deferred to the end of the frame while playing; DestroyImmediate is used
        // outside play mode.
        if (Application.isPlaying) Object.Destroy(obj); else Object.DestroyImmediate(obj);
    }
}
