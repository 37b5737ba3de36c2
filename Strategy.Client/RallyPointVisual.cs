/*
 * Draws a rally marker (a pennant on a pole with a ground ring) and a line that joins it to an
 * origin point. Any further rally orders are drawn as a chain of child markers of the same class,
 * each linked from the point before it. DrawRoute turns a building's rally cell and its orders
 * into world positions and keeps a growing pool of child markers. Markers that are no longer
 * needed are hidden rather than destroyed. Dispose releases the whole chain.
 */
using System;
using System.Collections.Generic;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public sealed class RallyPointVisual : IDisposable
    {
        private readonly GameObject root;
        private readonly Mesh cloth;
        private readonly LineRenderer connection;
        private readonly Transform parent;
        private readonly Material material;
        /// <summary>
        /// Pool of child markers, one per rally order, reused across calls; each child has its own,
        /// always empty, list.
        /// </summary>
        private readonly List<RallyPointVisual> waypoints = new List<RallyPointVisual>();
        public RallyPointVisual(Transform parent, Material material)
        {
            this.parent = parent;
            this.material = material;
            root = new GameObject("Rally flag"); root.transform.SetParent(parent);
            var pennant = new GameObject("Pennant"); pennant.transform.SetParent(root.transform, false);
            cloth = new Mesh { name = "Original rally pennant" };
            // One flat triangle near the top of the pole, with vertices at heights 1.6, 1.35 and
            // 1.05, so the pole (1.65 high) pokes just above it.
            cloth.vertices = new[] { new Vector3(0, 1.6f, 0), new Vector3(.85f, 1.35f, 0), new Vector3(0, 1.05f, 0) };
            cloth.triangles = new[] { 0, 1, 2 };
            cloth.colors = new[] { Color.white, Color.white, Color.white };
            cloth.RecalculateNormals(); cloth.RecalculateBounds();
            pennant.AddComponent<MeshFilter>().sharedMesh = cloth;
            pennant.AddComponent<MeshRenderer>().sharedMaterial = material;
            var pole = new GameObject("Flagpole"); pole.transform.SetParent(root.transform, false);
            var poleRenderer = pole.AddComponent<LineRenderer>();
            poleRenderer.sharedMaterial = material; poleRenderer.useWorldSpace = false;
            poleRenderer.positionCount = 2; poleRenderer.SetPosition(0, Vector3.zero);
            poleRenderer.SetPosition(1, Vector3.up * 1.65f); poleRenderer.startWidth = poleRenderer.endWidth = .065f;
            var ground = new GameObject("Rally ground marker"); ground.transform.SetParent(root.transform, false);
            var ring = ground.AddComponent<LineRenderer>();
            // Pole and ring use local space, so they move and turn with the root.
            ring.sharedMaterial = material; ring.useWorldSpace = false; ring.positionCount = 25;
            ring.startWidth = ring.endWidth = .035f;
            // 25 points over 24 steps put the last point at angle 2π, the same place as the first,
            // which closes the ring of radius .38 just above the ground.
            for (int i = 0; i < 25; i++)
            {
                float a = i * Mathf.PI * 2 / 24;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a) * .38f, .02f, Mathf.Sin(a) * .38f));
            }
            var line = new GameObject("Rally connection");
            line.transform.SetParent(root.transform, false);
            connection = line.AddComponent<LineRenderer>();
            // World space lets the line span from the origin to the flag without being moved or
            // turned by the root.
            connection.sharedMaterial = material; connection.useWorldSpace = true; connection.positionCount = 2;
            connection.startWidth = connection.endWidth = .025f;
        }
        /// <summary>
        /// Hiding also hides every pooled child, so a whole route disappears at once.
        /// </summary>
        public void Hide() { root.SetActive(false); foreach (var waypoint in waypoints) waypoint.Hide(); }
        public void Draw(Vector3 origin, Vector3 destination, Camera camera)
        {
            root.SetActive(true); root.transform.position = destination;
            // Only the camera's yaw is copied, so the flag stays upright and turns its flat side
            // toward the view.
            root.transform.rotation = Quaternion.Euler(0, camera.transform.eulerAngles.y, 0);
            connection.SetPosition(0, origin); connection.SetPosition(1, destination);
        }
        private static Vector3 Point(MapState map, int x, int y)
        {
            // Grid coordinates are divided by 256 (x = 512 gives 2.0) and lifted .13 above the
            // terrain height at that spot.
            return new Vector3(x / 256f, TerrainWorld.HeightAt(map, x / 256f, y / 256f) + .13f, y / 256f);
        }
        public void DrawRoute(Vector3 origin, EntityState building, MapState map, Camera camera)
        {
            var point = Point(map, building.RallyX, building.RallyY);
            Draw(origin, point, camera);
            int count = building.RallyOrders == null ? 0 : building.RallyOrders.Count;
            for (int i = 0; i < count; i++)
            {
                // The pool grows one marker at a time, which is enough because i rises by one and
                // the check runs before indexing.
                if (i == waypoints.Count) waypoints.Add(new RallyPointVisual(parent, material));
                var order = building.RallyOrders[i]; var next = Point(map, order.X, order.Y);
                // Each order's line starts at the previous point, so markers form a chain from the
                // building's rally point through every order.
                waypoints[i].Draw(point, next, camera); point = next;
            }
            // Children left over from a longer earlier route are hidden, not released.
            for (int i = count; i < waypoints.Count; i++) waypoints[i].Hide();
        }
        public void Dispose()
        {
            foreach (var waypoint in waypoints) waypoint.Dispose();
            waypoints.Clear();
            UnityLifetime.Release(root);
            UnityLifetime.Release(cloth);
        }
    }
}
