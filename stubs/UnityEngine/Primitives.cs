// Stand-in support (not Unity): the meshes of CreatePrimitive, built here.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        public static Mesh Create(PrimitiveType type)
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>(); List<Vector2> uv = new List<Vector2>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { int i = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d); uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0)); t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 }); }
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int axis = 0; axis < 3; axis++) for (int sign = -1; sign <= 1; sign += 2)
                    {
                        Vector3 n = Vector3.zero; n[axis] = sign; Vector3 u = Vector3.zero; u[(axis + 1) % 3] = .5f; Vector3 w = Vector3.zero; w[(axis + 2) % 3] = .5f * sign;
                        n *= .5f; Quad(n - u - w, n + u - w, n + u + w, n - u + w);
                    }
                    break;
                case PrimitiveType.Quad: Quad(new Vector3(-.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0), new Vector3(.5f, -.5f, 0)); break;
                // Here the plane is a single quad of 10 by 10 units. Unity's plane has the same
                // size but is split into a 10 by 10 grid of quads.
                case PrimitiveType.Plane: Quad(new Vector3(-5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5), new Vector3(5, 0, -5)); break;
                // Unity builds cylinders with flat caps and capsules with round ends, but here
                // both are this stretched sphere.
                default:
                    // Sphere of radius 0.5; cylinders and capsules are stretched to height 2.
                    float stretch = type == PrimitiveType.Sphere ? 1 : 2;
                    const int rings = 12, segments = 16;
                    for (int r = 0; r <= rings; r++) for (int s = 0; s <= segments; s++)
                    {
                        float theta = Mathf.PI * r / rings, phi = 2 * Mathf.PI * s / segments;
                        v.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi) * .5f, Mathf.Cos(theta) * .5f * stretch, Mathf.Sin(theta) * Mathf.Sin(phi) * .5f)); uv.Add(new Vector2((float)s / segments, 1 - (float)r / rings));
                        if (r < rings && s < segments) { int i = r * (segments + 1) + s, j = i + segments + 1; t.AddRange(new[] { i, i + 1, j, j, i + 1, j + 1 }); }
                    }
                    break;
            }
            Mesh mesh = new Mesh { name = type.ToString() };
            mesh.vertices = v.ToArray(); mesh.uv = uv.ToArray(); mesh.triangles = t.ToArray(); mesh.RecalculateNormals();
            return mesh;
        }
    }
}
