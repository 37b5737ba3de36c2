/*
 * Cuts a mesh into four quarters with two planes through its bounds centre, one across x and one
 * across z, and caches the quarters per source mesh. Split flattens the indexed mesh into a
 * triangle list of vertices and clips it against each plane in turn with Cut. Cut keeps one side,
 * splits crossing triangles, and closes the opening with cap triangles. Each quarter becomes an
 * unindexed Mesh recentred on its bounds. The file also detects repeated clicks and collects
 * matching entities for selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Strategy.Client
{
    /// <summary>One quarter of a split mesh; its vertices are recentred around Center.</summary>
    public readonly struct MeshPiece
    {
        public readonly Mesh Mesh;
        public readonly Vector3 Center;
        public MeshPiece(Mesh mesh, Vector3 center) { Mesh = mesh; Center = center; }
    }

    /// <summary>One split per source mesh, cached and shared by all users.</summary>
    public sealed class MeshFractureCache : IDisposable
    {
        /// <summary>
        /// Keyed by Mesh reference. Every caller gets the same piece meshes, which Dispose
        /// releases.
        /// </summary>
        readonly Dictionary<Mesh, MeshPiece[]> cache = new();
        public MeshPiece[] Get(Mesh source)
        {
            // The first request for a mesh splits it; later requests return the same array.
            if (!cache.TryGetValue(source, out var pieces)) { pieces = MeshFracture.Split(source); cache.Add(source, pieces); }
            return pieces;
        }
        public void Dispose()
        {
            foreach (var pieces in cache.Values)
            for (int i = 0; i < pieces.Length; i++) UnityLifetime.Release(pieces[i].Mesh);
            cache.Clear();
        }
    }

    public static class MeshFracture
    {
        struct Vertex
        {
            public Vector3 P, N;
            public Vector2 UV;
            public Color Color;
            /// <summary>
            /// The blended normal is renormalized, because interpolating two unit vectors gives a
            /// shorter vector.
            /// </summary>
            public static Vertex Lerp(Vertex a, Vertex b, float t) => new()
            { P = Vector3.Lerp(a.P, b.P, t), N = Vector3.Lerp(a.N, b.N, t).normalized, UV = Vector2.Lerp(a.UV, b.UV, t), Color = Color.Lerp(a.Color, b.Color, t) };
        }
        readonly struct Edge { public readonly Vector3 A, B; public Edge(Vector3 a, Vector3 b) { A = a; B = b; } }

        /// <summary>
        /// Points closer than about 0.0003 units count as equal; this drops degenerate cap edges
        /// and joins cap edges into loops.
        /// </summary>
        static bool Same(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 0.0000001f;

        /// <summary>
        /// Takes a flat triangle list (three vertices per triangle) and keeps the part where
        /// (P·axis − plane) × sign ≥ 0. Each triangle's edges are walked, inside vertices are kept,
        /// and an interpolated vertex is added on each crossing edge. The resulting polygon is
        /// fan-triangulated: one vertex inside gives one triangle, two inside give a quad and so
        /// two triangles.
        /// </summary>
        static List<Vertex> Cut(List<Vertex> input, Vector3 axis, float plane, bool positive)
        {
            var output = new List<Vertex>();
            var cap = new List<Edge>();
            float sign = positive ? 1 : -1;
            for (int tri = 0; tri < input.Count; tri += 3)
            {
                var side = new List<Vertex>(4);
                var points = new List<Vector3>(2);
                for (int i = 0; i < 3; i++)
                {
                    var a = input[tri + i]; var b = input[tri + (i + 1) % 3];
                    float da = (Vector3.Dot(a.P, axis) - plane) * sign, db = (Vector3.Dot(b.P, axis) - plane) * sign;
                    bool inA = da >= 0, inB = db >= 0;
                    if (inA) side.Add(a);
                    // With t = da / (da − db), da = 1 and db = −3 give t = 0.25, the point where
                    // the signed distance reaches zero.
                    if (inA != inB) { var cut = Vertex.Lerp(a, b, da / (da - db)); side.Add(cut); points.Add(cut.P); }
                }
                for (int i = 1; i < side.Count - 1; i++) { output.Add(side[0]); output.Add(side[i]); output.Add(side[i + 1]); }
                // The two crossing points of a cut triangle form one edge of the opening, which is
                // collected for capping.
                if (points.Count == 2 && !Same(points[0], points[1])) cap.Add(new Edge(points[0], points[1]));
            }
            // Close each exposed boundary loop on the cutting plane with a fan of cap triangles.
            var normal = axis * -sign;
            while (cap.Count > 0)
            {
                // Starts a loop from one edge and keeps following the edge that shares the loop's
                // last point until it returns to the start. The 4096-point limit bounds the walk.
                var first = cap[cap.Count - 1]; cap.RemoveAt(cap.Count - 1);
                var loop = new List<Vector3> { first.A, first.B };
                bool closed = false;
                while (loop.Count < 4096)
                {
                    int next = -1; Vector3 point = Vector3.zero;
                    for (int i = 0; i < cap.Count; i++)
                    {
                        if (Same(cap[i].A, loop[loop.Count - 1])) { next = i; point = cap[i].B; break; }
                        if (Same(cap[i].B, loop[loop.Count - 1])) { next = i; point = cap[i].A; break; }
                    }
                    if (next < 0) break;
                    cap.RemoveAt(next);
                    if (Same(point, loop[0])) { closed = true; break; }
                    loop.Add(point);
                }
                // Open chains and loops of fewer than three points are left without a cap.
                if (!closed || loop.Count < 3) continue;
                Vector3 center = Vector3.zero;
                foreach (var p in loop) center += p;
                center /= loop.Count;
                // Cap vertices share the plane normal, take UVs from their position, and use one
                // fixed colour.
                Vertex Cap(Vector3 p) => new() { P = p, N = normal, UV = new Vector2(p.x + p.y, p.z + p.y), Color = new Color(0.24f, 0.22f, 0.20f) };
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                    // Swaps the edge so every fan triangle winds the same way relative to the cap
                    // normal.
                    if (Vector3.Dot(Vector3.Cross(a - center, b - center), normal) < 0) (a, b) = (b, a);
                    output.Add(Cap(center)); output.Add(Cap(a)); output.Add(Cap(b));
                }
            }
            return output;
        }

        /// <summary>
        /// Normals, UVs or colours missing, or of a length different from the positions, are
        /// replaced by up, zero and white.
        /// </summary>
        public static MeshPiece[] Split(Mesh source)
        {
            var positions = source.vertices; var normals = source.normals; var uvs = source.uv; var colors = source.colors;
            var indices = source.triangles;
            var all = new List<Vertex>(indices.Length);
            foreach (var i in indices) all.Add(new Vertex { P = positions[i], N = normals.Length == positions.Length ? normals[i] : Vector3.up, UV = uvs.Length == positions.Length ? uvs[i] : Vector2.zero, Color = colors.Length == positions.Length ? colors[i] : Color.white });
            var pieces = new MeshPiece[4];
            for (int part = 0; part < 4; part++)
            {
                // Bit 0 of part selects the x side and part ≥ 2 the z side: 0 is −x−z, 1 is +x−z,
                // 2 is −x+z, 3 is +x+z.
                var cut = Cut(Cut(all, Vector3.right, source.bounds.center.x, part % 2 == 1), Vector3.forward, source.bounds.center.z, part >= 2);
                var p = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var c = new List<Color>(); var tris = new List<int>();
                // Every vertex gets its own index, so no vertices are shared between triangles.
                foreach (var v in cut) { tris.Add(p.Count); p.Add(v.P); n.Add(v.N); uv.Add(v.UV); c.Add(v.Color); }
                var mesh = new Mesh { name = source.name + " sliced piece " + part };
                // 32-bit indices are needed once a piece has more than 65535 vertices.
                mesh.indexFormat = p.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
                mesh.SetVertices(p); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetColors(c); mesh.SetTriangles(tris, 0); mesh.RecalculateBounds();
                var center = mesh.bounds.center;
                // Vertices are shifted by the piece's bounds centre, so placing the piece at
                // Center in the source's space restores its original position.
                for (int i = 0; i < p.Count; i++) p[i] -= center;
                mesh.SetVertices(p); mesh.RecalculateBounds();
                pieces[part] = new MeshPiece(mesh, center);
            }
            return pieces;
        }
    }

    /// <summary>Detects double clicks on the same id within a short time and distance.</summary>
    public sealed class SelectionClicks
    {
        double lastTime = -1;
        int lastId;
        UnityEngine.Vector2 lastPoint;

        /// <summary>
        /// A double click needs the same non-zero id within 0.35 s and 10 units (squared distance
        /// 100). Resetting lastId to 0 afterwards makes a third quick click start a new pair
        /// instead of another double click.
        /// </summary>
        public bool Register(int id, UnityEngine.Vector2 point, double time)
        {
            bool doubleClick = id != 0 && id == lastId && time - lastTime <= 0.35 && (point - lastPoint).sqrMagnitude <= 100f;
            lastId = doubleClick ? 0 : id;
            lastPoint = point;
            lastTime = time;
            return doubleClick;
        }

        /// <summary>Visible, live entities with the anchor's owner and definition.</summary>
        public static System.Collections.Generic.List<int> SameType(Core.GameState state, Core.EntityState anchor, Func<Core.EntityState, bool> visible)
        {
            var ids = new System.Collections.Generic.List<int>();
            foreach (var entity in state.Entities)
                if (entity.Hp > 0 && entity.Owner == anchor.Owner && entity.DefinitionId == anchor.DefinitionId && visible(entity))
                    ids.Add(entity.Id);
            return ids;
        }
    }
}
