using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public sealed partial class StrategyGameBehaviour : MonoBehaviour
    {
        private enum Page { Main, Setup, Settings, Licenses, Replays, Network }
        private ControlGroups groups = new ControlGroups();
        private readonly List<int> selection = new List<int>();
        private readonly ProductionPlanner production = new ProductionPlanner();
        private readonly Vector2?[] cameraSlots = new Vector2?[4];
        private readonly List<Rect> uiRects = new List<Rect>();
        private string playerName = "Commander", relayUrl = "ws://127.0.0.1:17840/ws", roomCode = "", notification = "", bindingAction = "", licenseText = "";
        private int playerCount = 2, buildDefinition = -1, desiredRate = 20, desiredDelay = 2;
        private bool edgeScroll = true, fourFrontiers = true, showPassability = true, propBlocking = true;
        private int terrainChoice = 2, resourceAmount = 6000, newMapWidth = 64, newMapHeight = 64;
        private bool compressMaps = true;
        private readonly List<MapDocument> undoMaps = new List<MapDocument>();
        private readonly List<MapDocument> redoMaps = new List<MapDocument>();
        private static readonly string[] toolNames = { "Terén", "Výška", "Rampa", "Blokování", "Minerály", "Geoplyn", "Objekty", "Start hráče", "Guma" };
        private enum MapTool { Terrain, Height, Ramp, Block, Minerals, Gas, Prop, Start, Erase }
        private string mapFile = "test-map.map.json";
        private double screenshotAt = -1;
        private string uiSmoke = "";
        private readonly List<Texture2D> menuTextures = new List<Texture2D>();
        private double preferencesDirtyAt = -1;
        private void DrawProductionQueue(EntityState building)
        {
            GUILayout.BeginHorizontal();
            for (var slot = 0; slot < building.ProductionQueue.Count; slot++)
            {
                var definition = Catalog.Get(building.ProductionQueue[slot]);
                var rect = GUILayoutUtility.GetRect(44, 44, GUILayout.Width(44), GUILayout.Height(44));
                var hover = rect.Contains(Event.current.mousePosition) && !menuOpen;
                var enabled = GUI.enabled && !session.IsReplay && building.Owner == session.LocalPlayer && !menuOpen;
                GUI.color = slot == 0 ? new Color(0.30f, 0.85f, 0.95f) : hover ? new Color(0.6f, 0.7f, 0.8f) : new Color(0.25f, 0.32f, 0.4f);
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = new Color(0.07f, 0.1f, 0.15f);
                GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 2, 40, 40), Texture2D.whiteTexture);
                GUI.color = Color.white;
                var icon = UnitIcons.Get(definition.Id);
                if (icon != null) GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 3, 38, 38), icon, ScaleMode.ScaleToFit);
                else GUI.Label(new Rect(rect.x + 4, rect.y + 4, 36, 30), Localization.T(definition.Name), small);
                GUI.color = new Color(0.025f, 0.04f, 0.065f, 0.85f);
                GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 28, 14, 14), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(rect.x + 4, rect.y + 27, 20, 16), (slot + 1).ToString(CultureInfo.InvariantCulture), small);
                if (slot == 0)
                {
                    GUI.color = new Color(0.30f, 0.85f, 0.95f);
                    // The progress bar grows as ProductionTicks counts down. For example, 150 of
                    // 600 ticks left fills 75%. Clamp01 guards against ticks above TrainTicks.
                    GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 40, 40 * Mathf.Clamp01(1 - (float)building.ProductionTicks / definition.TrainTicks), 2), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                if (hover)
                    queueTooltip = Localization.T(definition.Name) + (slot == 0 ? Localization.T(" · vyrábí se") : Localization.T(" · čeká ve frontě")) + "\n" + definition.Cost + " M / " + definition.GasCost + " G · " + (definition.TrainTicks / 60) + " s" + (enabled ? Localization.T("\nKliknutím zrušíš a získáš zdroje zpět.") : "");
                if (enabled && GUI.Button(rect, GUIContent.none, GUIStyle.none))
                    session.Queue(new GameCommand { Kind = CommandKind.CancelProduction, EntityIds = new[] { building.Id }, DefinitionId = slot });
                GUILayout.Space(4);
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        }
        private static string OrderLabel(OrderKind order)
        {
            switch (order) { case OrderKind.Move: return Localization.T("Pohyb"); case OrderKind.Gather: return Localization.T("Těžba"); case OrderKind.ReturnCargo: return Localization.T("Doručuje suroviny"); case OrderKind.AttackMove: return Localization.T("Útok za pohybu"); case OrderKind.Attack: return Localization.T("Útok na cíl"); }
            return Localization.T("Čeká");
        }
        private string queueTooltip = "", confirmationText = "", confirmationAccept = "", confirmationCancel = "";
        private readonly GameCursor cursor = new GameCursor();
        private SelectionClicks selectionClicks = new SelectionClicks();
        private string actionFeedbackText = "";
        private void DrawCommandMarker()
        {
            if (Time.realtimeSinceStartupAsDouble >= markerUntil) return;
            var state = session.Game.Simulation.State;
            // The marker cell is clamped into the map so HeightAt never samples outside the grid.
            var x = Mathf.Clamp((int)commandMarker.x, 0, state.Map.Width - 1);
            var y = Mathf.Clamp((int)commandMarker.y, 0, state.Map.Height - 1);
            var point = view.Camera.WorldToScreenPoint(new Vector3(commandMarker.x, TerrainWorld.HeightAt(state.Map, x + .5f, y + .5f) + .1f, commandMarker.y));
            // Points behind the camera (z <= 0) would project mirrored, so they are skipped.
            if (point.z <= 0) return;
            var screen = new Vector2(point.x, Screen.height - point.y);
            var color = markerKind == CommandKind.AttackMove || markerKind == CommandKind.Attack ? new Color(1f, .30f, .20f) : markerKind == CommandKind.Gather ? Color.green : Color.cyan;
            StrategyView.GuiLine(screen + new Vector2(-12, 0), screen + new Vector2(12, 0), color, 2);
            StrategyView.GuiLine(screen + new Vector2(0, -12), screen + new Vector2(0, 12), color, 2);
        }
        private void DrawReplayControls()
        {
            GUILayout.BeginHorizontal();
            if (UiButton(session.Paused ? Localization.T("Přehrát") : Localization.T("Pauza"), button)) session.Paused = !session.Paused;
            foreach (var speed in new[] { .5f, 1f, 2f, 4f, 8f }) if (UiToggle(session.ReplaySpeed == speed, speed + "×", button)) session.ReplaySpeed = speed;
            GUILayout.EndHorizontal();
            var tick = session.Game.Simulation.State.Tick; var final = session.Replay.Document.FinalTick;
            // Max(1, final) keeps the slider range non-empty when the replay has no ticks.
            var target = UiSlider(tick, 0, Mathf.Max(1, final));
            // Seeking happens only when the slider is more than 6 ticks away from the current
            // tick, so normal playback does not trigger a seek every frame.
            if (Mathf.Abs(target - tick) > 6) { try { session.SeekReplay((int)target); } catch (Exception error) { notification = Localization.T(error.Message); } }
            GUILayout.BeginHorizontal();
            if (UiButton(Localization.T("Všichni"), button)) perspective = -1;
            foreach (var player in session.Setup.Players) if (UiButton(player.Name, button)) perspective = player.Id;
            GUILayout.EndHorizontal();
        }
        private void DrawResults()
        {
            var state = session.Game.Simulation.State;
            var rect = new Rect((Screen.width - 850) / 2, Mathf.Max(70, (Screen.height - 430) / 2), 850, 430);
            uiRects.Add(rect);
            GUILayout.BeginArea(rect, panel);
            // A negative Winner is shown as a draw.
            GUILayout.Label(state.Winner == session.LocalPlayer ? Localization.T("Vítězství") : state.Winner < 0 ? Localization.T("Remíza") : Localization.T("Zápas skončil"), title);
            GUILayout.Label(Localization.T("Výsledky · herní čas ") + (state.Tick / 60) + " s", subtitle);
            GUILayout.Space(12);
            GUILayout.Label(Localization.T("Hráč                            Zabití   Ztráty   Vyrobeno   Vytěženo   APM"), body);
            foreach (var player in state.Players)
                GUILayout.Label(player.Name + " · " + player.Faction + "     " + player.Kills + "       " + player.Losses + "        " + player.UnitsCreated + "          " + player.Gathered + " / " + player.GasGathered + "        " + session.Game.Simulation.Apm(player.Id, false), body);
            GUILayout.Space(16);
            if (UiButton(Localization.T("Uložit replay"), button)) SaveReplay();
            // The document is read before NewSession replaces the session that owns the recorder.
            if (UiButton(Localization.T("Přehrát tento zápas"), button)) { var document = session.Recorder.Document; NewSession(); session.StartReplay(document); }
            if (UiButton(Localization.T("Zpět do menu"), button)) { menuOpen = true; page = Page.Main; }
            if (notification != "") GUILayout.Label(notification, small);
            GUILayout.EndArea();
        }
        private void OnDestroy()
        {
            // Preferences are saved before the session and view are disposed.
            SavePreferences(true);
            Application.wantsToQuit -= WantsToQuit;
            session?.Dispose(); view?.Dispose(); cursor.Dispose();
            if (background != null) Destroy(background);
            foreach (var texture in menuTextures) UnityLifetime.Release(texture);
            if (ownedRelay != null)
            {
                // The relay process may already have exited or be inaccessible. Errors from Kill
                // are ignored so the rest of cleanup still runs.
                try { if (!ownedRelay.HasExited) ownedRelay.Kill(); }
                catch { }
                ownedRelay.Dispose();
            }
        }
        [Serializable]
        private sealed class Preferences
        {
            public int Faction;
            public bool Automatic, QuickHelp, BotAttacks;
            public int CameraVersion;
            public bool EdgeScroll, InvertMouseDrag;
            public int Version = 1, Players = 2, TurnRate = 20, Delay = 2;
            public string Map = "showcase", Name = "Commander", Relay = "ws://127.0.0.1:17840/ws", MapFile = "";
            public float RemainsSeconds = 30f, StainSeconds = 20f, Volume = 0.8f;
        }
    }
    public static class CliffGeometry
    {
        public const int WallSegments = 8, WallBands = 6;
        /// <summary>
        /// Corner indices run 0=(x,y), 1=(x+1,y), 2=(x+1,y+1), 3=(x,y+1), so bit n of a cuts mask
        /// refers to corner n here and in Height and Build.
        /// </summary>
        static Vector2 Corner(int x, int y, int corner) { return new Vector2(x + (corner == 1 || corner == 2 ? 1 : 0), y + (corner >= 2 ? 1 : 0)); }
        /// <summary>
        /// Samples the surface height at (px,py) inside cell (x,y). A point within Manhattan
        /// distance CutSize of a cut corner takes that corner's lowered height; the small epsilon
        /// keeps points exactly on the diagonal edge on the upper level.
        /// </summary>
        public static float Height(MapState map, int x, int y, float px, float py, int cuts)
        {
            var size = CliffLayout.CutSize(cuts);
            for (var corner = 0; corner < 4; corner++) if ((cuts & (1 << corner)) != 0)
            {
                var tip = Corner(x, y, corner);
                // Returns on the first cut corner that contains the point, so with overlapping
                // cuts the lowest-numbered corner wins.
                if (Mathf.Abs(px - tip.x) + Mathf.Abs(py - tip.y) < size - .00001f) return CliffLayout.Lower(map, x, y, corner) * 1.05f;
            }
            // Elevation is scaled by 1.05 here and in Build, so sampled heights and built meshes
            // agree.
            return map.Elevation[map.Index(x, y)] * 1.05f;
        }
        /// <summary>
        /// Only a full-size cut (CutSize 1) reaches across a whole cell side. Each mask pairs the
        /// two corners touching that side, e.g. side 2 uses 3 = corners 0 and 1 (the y edge).
        /// </summary>
        public static bool ReplacesSide(int cuts, int side) { if (CliffLayout.CutSize(cuts) != 1) return false; switch (side) { case 2: return (cuts & 3) != 0; case 1: return (cuts & 6) != 0; case 0: return (cuts & 9) != 0; default: return (cuts & 12) != 0; } }
        /// <summary>
        /// Emits a WallSegments x WallBands grid of quads from start to end. The parameter y runs
        /// 0..1 along the wall and z runs 0..1 from lower(y) up to upper(y).
        /// </summary>
        public static void BuildWall(EnvironmentModels.Builder mesh, Vector2 start, Vector2 end, Vector2 outward, Func<float, float> lower, Func<float, float> upper)
        {
            Vector3 Point(float y, float z)
            {
                var point = Vector2.Lerp(start, end, y);
                var low = lower(y);
                // Clamping high to at least low keeps the wall from folding over when upper dips
                // below lower.
                var high = Mathf.Max(low, upper(y));
                var height = Mathf.Lerp(low, high, z);
                // Protrusion fades to zero within 1/7 of each end, so neighbouring walls meet at
                // unjittered seams. For example, y = 0.05 gives min*7 = 0.35 before smoothing.
                var endTaper = Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(y, 1 - y) * 7));
                var carving = Mathf.PerlinNoise(point.x * 4.3f + height * 1.8f, point.y * 4.3f - height * 2.1f) - .5f;
                var seam = Mathf.Sin(height * 15 + point.x * 1.7f + point.y * 2.3f) * .025f;
                // sin(z·π) is zero at top and bottom, and the (high - low) factor removes the
                // bulge on walls less than one unit tall, so the edges stay on the terrain.
                var protrusion = (carving * .20f + seam) * Mathf.Sin(z * Mathf.PI) * endTaper * Mathf.Clamp01(high - low);
                point += outward * protrusion;
                return new Vector3(point.x, height, point.y);
            }
            Vector3 Normal(float x, float z)
            {
                // Central differences are clamped to [0,1], so at the ends they become one-sided
                // rather than sampling past the wall.
                var horizontal = Point(Mathf.Min(1, x + .001f), z) - Point(Mathf.Max(0, x - .001f), z);
                var vertical = Point(x, Mathf.Min(1, z + .001f)) - Point(x, Mathf.Max(0, z - .001f));
                var normal = Vector3.Cross(horizontal, vertical).normalized;
                // A degenerate cross product, as on a zero-height wall, falls back to the flat
                // outward direction.
                if (normal.sqrMagnitude < .01f) return new Vector3(outward.x, 0, outward.y);
                // The normal is flipped to face outward whatever the winding of start and end.
                return Vector3.Dot(normal, new Vector3(outward.x, 0, outward.y)) < 0 ? -normal : normal;
            }
            var profile = new Color(.48f, .46f, .42f, .09f);
            for (var segment = 0; segment < WallSegments; segment++) for (var band = 0; band < WallBands; band++)
            {
                var x0 = (float)segment / WallSegments; var x1 = (segment + 1f) / WallSegments;
                var z0 = (float)band / WallBands; var z1 = (band + 1f) / WallBands;
                var a = Point(x0, z0); var b = Point(x1, z0); var c = Point(x1, z1); var d = Point(x0, z1);
                var na = Normal(x0, z0); var nb = Normal(x1, z0); var nc = Normal(x1, z1); var nd = Normal(x0, z1);
                // The triangle winding is chosen so the front face points outward, since start and
                // end can come in either order.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), new Vector3(outward.x, 0, outward.y)) >= 0)
                { mesh.Triangle(a, b, c, profile, 0, na, nb, nc); mesh.Triangle(a, c, d, profile, 0, na, nc, nd); }
                else
                { mesh.Triangle(a, c, b, profile, 0, na, nc, nb); mesh.Triangle(a, d, c, profile, 0, na, nd, nc); }
            }
        }
        /// <summary>
        /// Builds one cell: a flat top at the cell's height with cut corners clipped away, and for
        /// each cut corner a lowered triangle plus a wall between the two levels.
        /// </summary>
        public static void Build(EnvironmentModels.Builder mesh, MapState map, int x, int y, int cuts)
        {
            Vector3 V(Vector2 v, float h) { return new Vector3(v.x, h, v.y); }
            var height = map.Elevation[map.Index(x, y)] * 1.05f;
            var size = CliffLayout.CutSize(cuts);
            var cell = new List<Vector2>
            {
                new Vector2(x, y), new Vector2(x, y + 1),
                new Vector2(x + 1, y + 1), new Vector2(x + 1, y)
            };
            for (var corner = 0; corner < 4; corner++) if ((cuts & (1 << corner)) != 0)
            {
                var tip = Corner(x, y, corner);
                // Inside is >= 0 outside the cut diamond, which is the part of the cell that is
                // kept.
                float Inside(Vector2 p) { return Mathf.Abs(p.x - tip.x) + Mathf.Abs(p.y - tip.y) - size; }
                var clipped = new List<Vector2>();
                // One pass of polygon clipping against the line |dx|+|dy| = size. It keeps the
                // vertices on the kept side and adds the crossing point where an edge changes
                // side.
                for (var i = 0; i < cell.Count; i++)
                {
                    var a = cell[i]; var b = cell[(i + 1) % cell.Count];
                    var ai = Inside(a); var bi = Inside(b);
                    if (ai >= 0) clipped.Add(a);
                    // ai/(ai-bi) is the fraction along a→b where Inside reaches zero. With ai =
                    // 0.5 and bi = -0.5, the crossing is at the midpoint.
                    if ((ai >= 0) != (bi >= 0)) clipped.Add(Vector2.Lerp(a, b, ai / (ai - bi)));
                }
                cell = clipped;
                var second = tip + new Vector2(corner == 0 || corner == 3 ? size : -size, 0);
                var third = tip + new Vector2(0, corner < 2 ? size : -size);
                var lower = CliffLayout.Lower(map, x, y, corner) * 1.05f;
                // For corners 0 and 2 the second and third points are swapped so the lowered
                // triangle has the same winding as for corners 1 and 3.
                if (corner == 0 || corner == 2)
                {
                    var tmp = second; second = third; third = tmp;
                }
                mesh.Triangle(V(tip, lower), V(second, lower), V(third, lower), Color.white);
                var outward = new Vector2((corner == 0 || corner == 3) ? -1 : 1, corner < 2 ? -1 : 1).normalized;
                // The wall runs along the cut diagonal, from the lowered corner height up to the
                // cell height.
                BuildWall(mesh, second, third, outward, _ => lower, _ => height);
            }
            // A triangle fan from cell[0]. This depends on the clipped polygon staying convex,
            // which holds because each cut is a straight line.
            for (var i = 1; i < cell.Count - 1; i++)
                mesh.Triangle(V(cell[0], height), V(cell[i], height), V(cell[i + 1], height), Color.white, 0, Vector3.up, Vector3.up, Vector3.up);
        }
    }
}
