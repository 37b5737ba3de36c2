/*
 * Presents a running or edited match in Unity. It owns a root object, an orthographic camera, the
 * environment view and the combat and remains effects, and keeps one GameObject per entity id.
 * Begin must run first, because SetCenter, RefreshCamera and Draw do nothing while no map is set.
 * Capture records where each entity is drawn. Each Draw then moves entities from those positions
 * towards their new ones, creates objects for new ids, releases objects whose ids left the state,
 * and rebuilds the minimap texture. Overlay and DrawMinimapViewport draw with the immediate-mode
 * GUI over the rendered world, and Dispose releases every Unity object it created.
 */
using System;
using System.Collections.Generic;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public sealed class StrategyView : IDisposable
    {
        /// <summary>
        /// Colors are picked by owner modulo the 8 entries, so owner 9 gets the same color as owner
        /// 1. Neutral entities (owner below zero) never index this array.
        /// </summary>
        public static readonly Color[] PlayerColors =
        {
            new Color(.22f,.75f,.98f), new Color(1,.35f,.3f), new Color(.67f,.49f,1), new Color(.5f,.9f,.32f),
            new Color(1,.76f,.2f), new Color(.97f,.4f,.76f), new Color(.45f,.98f,.82f), new Color(.9f,.9f,.9f)
        };
        readonly GameObject root;
        /// <summary>
        /// Scratch buffer sized for the largest selection outline: 33 points close a 32-segment
        /// unit circle, because the rings have loop disabled.
        /// </summary>
        private readonly Vector3[] selectionPoints = new Vector3[33];
        private readonly MeshFractureCache fractures = new();
        private readonly GameFeedback feedback;
        /// <summary>
        /// The previous Draw's entities by id. The removal pass reads it to tell a defeated entity
        /// (Hp at or below zero when last seen) from one that merely left the state.
        /// </summary>
        private readonly Dictionary<int, EntityState> lastEntities = new();
        /// <summary>
        /// Resource states as last seen by resourcePerspective. They are cleared whenever the
        /// perspective changes or ticks stop following on from each other.
        /// </summary>
        private readonly Dictionary<int, EntityState> knownResources = new();
        private readonly MaterialPropertyBlock resourceVisibility = new();
        private readonly RemainsEffects remains;
        /// <summary>
        /// The int.MinValue sentinel never equals a real perspective, so the first Draw always
        /// clears knownResources and records its perspective.
        /// </summary>
        private int resourcePerspective = int.MinValue;
        /// <summary>
        /// Tick of the last Draw, or -1 before any. Draw compares it with the new tick to decide
        /// whether effects and memories carry over.
        /// </summary>
        private int remainsTick = -1;
        readonly Dictionary<int, GameObject> objects = new();
        /// <summary>
        /// Start positions for interpolation, written by Capture and on object creation. Draw lerps
        /// from these towards Position(entity).
        /// </summary>
        readonly Dictionary<int, Vector3> previous = new();
        /// <summary>
        /// Materials keyed by integer. Model materials use negative keys, and the color applies
        /// only when a key is first created.
        /// </summary>
        readonly Dictionary<int, Material> materials = new();
        /// <summary>
        /// Keyed by definition.Id * 32 + Owner + 1, so definition 3 owned by player 2 gives 99 and
        /// the neutral owner -1 gives 96. Dispose recovers the definition id as key / 32.
        /// </summary>
        readonly Dictionary<int, Mesh> modelMeshes = new();
        readonly Dictionary<int, WorkerVisual> workers = new();
        readonly Dictionary<Faction, Mesh> workerTools = new();
        readonly Dictionary<Faction, Mesh> workerCargo = new();
        readonly Dictionary<Faction, Mesh> workerGasCargo = new();
        readonly Dictionary<int, LineRenderer> selectionRings = new();
        readonly Dictionary<int, LineRenderer> shots = new();
        readonly HashSet<int> selectedIds = new();
        readonly Dictionary<int, EntityState> renderEntities = new();
        private readonly Vector2[] viewportCorners = new Vector2[4];
        readonly List<LineRenderer> placementCells = new();
        readonly Dictionary<int, RallyPointVisual> rallyMarkers = new();
        /// <summary>
        /// Scratch sets reused every Draw: present collects ids found in the state, and removed
        /// collects ids to release after the dictionary walk.
        /// </summary>
        readonly HashSet<int> present = new();
        readonly List<int> removed = new();
        private readonly EnvironmentView environment;
        MapState map;
        LineRenderer placement;
        Texture2D minimap;
        Color[] minimapPixels;
        /// <summary>
        /// capturedTick is the start of the time interpolation. The -1 and -2 sentinels never match
        /// a real fog step or perspective (-1 means no fog), so the next Draw rebuilds the minimap.
        /// </summary>
        int capturedTick, lastFogTick = -1, lastPerspective = -2;
        LineRenderer actionPulse;
        Vector2 pulsePoint;
        double pulseUntil;
        /// <summary>
        /// Reports the remembered amount (Hp) when the current perspective has one, so a resource
        /// out of sight keeps its last seen value.
        /// </summary>
        public int KnownResourceAmount(EntityState entity) => knownResources.TryGetValue(entity.Id, out var known) ? known.Hp : entity.Hp;
        public bool ResourceShown(int id) => objects.TryGetValue(id, out var presentation) && presentation.activeSelf;
        public float RemainsSeconds { get => remains.Duration; set => remains.Duration = value; }
        public int ActiveRemains => remains.ActiveCount;
        public int ActiveDestructions => feedback.ActiveDestructions;
        public float StainSeconds { get => feedback.StainSeconds; set => feedback.StainSeconds = value; }
        public Camera Camera { get; private set; }
        public Vector2 Center { get; private set; }
        public bool ClampCameraToMap { get; set; } = true;
        /// <summary>
        /// A normalized screen sub-rectangle that the world fills. RefreshCamera shifts the focus
        /// and limits the zoom so the map fits inside it rather than inside the whole screen.
        /// </summary>
        public Rect WorldViewport { get; set; } = new(0, 0, 1, 1);
        public Texture2D Minimap => minimap;
        public FeedbackAudio Audio => feedback.Audio;
        /// <summary>
        /// Draws terrain, water, resources and props as an inert editor backdrop without requiring a map
        /// session or minimap. Callers supply the display time, allowing edit/arrangement previews to animate without starting a
        /// match or relying on game-tick interpolation.
        /// </summary>
        public void DrawEditorEnvironment(float seconds) => environment.Draw(-1, seconds, false);

        /// <summary>
        /// The camera is created before GameFeedback because the camera is passed into it. The two
        /// position delegates are stored once so Draw passes the same instances every frame instead
        /// of converting method groups each time.
        /// </summary>
        public StrategyView()
        {
            root = new GameObject("StrategyWorld");
            var cameraObject = new GameObject("StrategyCamera"); cameraObject.transform.SetParent(root.transform);
            Camera = cameraObject.AddComponent<Camera>(); Camera.tag = "MainCamera";
            Camera.orthographic = true; Camera.orthographicSize = 10; Camera.clearFlags = CameraClearFlags.SolidColor;
            Camera.backgroundColor = new Color(.035f,.05f,.08f); Camera.farClipPlane = 120;
            Camera.depthTextureMode = DepthTextureMode.Depth;
            // Recomputes placement and projection right before this camera renders, so changes to
            // aspect or orthographicSize made elsewhere take effect in the same frame.
            Camera.onPreCull += BeforeCameraRender;
            environment = new EnvironmentView(root.transform);
            feedback = new GameFeedback(root, Camera, fractures);
            renderedPosition = RenderedPosition; miningOrigin = MiningOrigin;
            remains = new RemainsEffects(root.transform, fractures);
            feedback.ImportantEvent += cue => ImportantFeedback?.Invoke(cue);
        }
        public event Action<AudioCue> ImportantFeedback;
        /// <summary>
        /// Uses the interpolated transform when an object exists, so effects follow what is on
        /// screen. Otherwise it falls back to the logical position.
        /// </summary>
        Vector3 RenderedPosition(EntityState entity) => objects.TryGetValue(entity.Id, out var instance)
            ? instance.transform.position : Position(entity);
        Vector3 MiningOrigin(EntityState entity) => workers.TryGetValue(entity.Id, out var worker)
            ? worker.MiningOrigin : RenderedPosition(entity) + Vector3.up * .7f;
        readonly Func<EntityState, Vector3> renderedPosition; readonly Func<EntityState, Vector3> miningOrigin;
        /// <summary>
        /// The first call for a key fixes that material's color. Later calls with the same key and
        /// a different color return the existing material unchanged.
        /// </summary>
        Material Material(int key, Color color)
        {
            if (!materials.TryGetValue(key, out var material))
            {
                material = new Material(Shader.Find("Strategy/Flat")); material.color = color;
                material.enableInstancing = true; materials.Add(key, material);
            }
            return material;
        }

        /// <summary>
        /// Throws away all per-match presentation state and binds to the new map. Entity objects
        /// are recreated lazily by the next Draw, and the minimap texture is reallocated at one
        /// pixel per cell.
        /// </summary>
        public void Begin(GameState state, int perspective, bool editor = false)
        {
            feedback.Reset(); remains.Reset(); lastEntities.Clear(); knownResources.Clear(); resourcePerspective = int.MinValue;
            remainsTick = -1;
            pulseUntil = 0;
            if (actionPulse != null) actionPulse.enabled = false;
            foreach (var instance in objects.Values) UnityLifetime.Release(instance);
            // The selection rings and tracers were children of the released instances, so their
            // dictionaries are simply cleared. Setting capturedTick to the current tick makes the
            // first interpolation start here.
            objects.Clear(); previous.Clear(); selectionRings.Clear(); workers.Clear(); capturedTick = state.Tick; shots.Clear();
            foreach (var marker in rallyMarkers.Values) marker.Dispose(); rallyMarkers.Clear();
            if (placement != null) placement.enabled = false; foreach (var cell in placementCells) cell.enabled = false;
            if (minimap != null) UnityLifetime.Release(minimap); map = state.Map;
            environment.Begin(map, editor ? 4 : 16);
            minimap = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point };
            // Resetting both sentinels forces the next Draw to repaint every minimap pixel.
            minimapPixels = new Color[map.Width * map.Height]; lastFogTick = -1; lastPerspective = -2;
            // Centers on the first headquarters the perspective owns. Entity coordinates are
            // divided by 256 to get cells, and the map center is used when no headquarters is
            // found.
            var command = state.Entities.Find(e => e.Owner == perspective && Catalog.Get(e.DefinitionId).Role == EntityRole.Headquarters);
            SetCenter(command == null ? new Vector2(map.Width / 2f, map.Height / 2f) : new Vector2(command.X / 256f, command.Y / 256f));
        }
        /// <summary>
        /// The reset fog step makes the next Draw repaint the minimap after the map edit. The
        /// return value is the chunk count the environment reports it rebuilt.
        /// </summary>
        public int RefreshEditorMap(ICollection<int> geometry, bool propsChanged)
        {
            environment.RefreshMap(geometry, propsChanged);
            lastFogTick = -1;
            return environment.LastRebuiltChunks;
        }
        /// <summary>
        /// Converts fixed-point coordinates (256 per cell) to world space and lifts the result .04
        /// above the terrain. Buildings with an even footprint shift by half a cell on both axes: X
        /// = 2560 with footprint 2 gives x = 9.5.
        /// </summary>
        public Vector3 Position(EntityState entity)
        {
            var height = TerrainWorld.HeightAt(map, entity.X / 256f, entity.Y / 256f);
            var definition = Catalog.Get(entity.DefinitionId);
            var offset = definition.IsBuilding && definition.Footprint % 2 == 0 ? -.5f : 0;
            return new Vector3(entity.X / 256f + offset, height + .04f, entity.Y / 256f + offset);
        }
        /// <summary>
        /// Stores each entity's currently drawn position, or its logical one when it has no object.
        /// Draw then moves from these towards the next state, so motion continues from where the
        /// entity appears.
        /// </summary>
        public void Capture(GameState state)
        {
            capturedTick = state.Tick;
            foreach (var entity in state.Entities) previous[entity.Id] = objects.TryGetValue(entity.Id, out var instance) ? instance.transform.position : Position(entity);
        }
        public void SetCenter(Vector2 center)
        {
            if (map == null) return;
            Center = center;
            RefreshCamera();
        }

        void BeforeCameraRender(Camera camera)
        {
            if (camera == Camera) RefreshCamera();
        }

        /// <summary>
        /// Fits the view, then places the camera. Because the ortho half-height is span *
        /// sin(pitch), span is the half-extent the camera shows on flat ground along both map axes,
        /// which is why the map-fit limits divide by the viewport fractions.
        /// </summary>
        public void RefreshCamera()
        {
            if (map == null) return;
            float aspect = Mathf.Max(.1f, Camera.aspect);
            float span = Camera.orthographicSize;
            if (ClampCameraToMap)
            {
                // Example: a 64-wide map, aspect 1.778 and a full-width viewport give 63.96 /
                // 3.556, about 18. The .04 keeps the view just inside the map edge.
                span = Mathf.Min(span, 28f, (map.Width - .04f) / (2 * aspect * WorldViewport.width),
                    (map.Height - .04f) / (2 * WorldViewport.height));
                Camera.orthographicSize = span;
                float halfWidth = span * aspect * WorldViewport.width + .01f;
                float halfHeight = span * WorldViewport.height + .01f;
                // The span limit above keeps halfWidth just under half the map size, so the clamp
                // range is never inverted.
                Center = new Vector2(Mathf.Clamp(Center.x, halfWidth, map.Width - halfWidth),
                    Mathf.Clamp(Center.y, halfHeight, map.Height - halfHeight));
            }
            var pitch = 40 * Mathf.Deg2Rad; float pitchSine = Mathf.Sin(pitch), pitchCosine = Mathf.Cos(pitch);
            // Moves the point the camera looks at so Center lands in the middle of WorldViewport.
            // With x = 0 and width .75 the factor is -.25, which shifts the focus a quarter
            // span*aspect towards +x.
            float horizontal = span * aspect * (2 * WorldViewport.x + WorldViewport.width - 1);
            float vertical = span * (2 * WorldViewport.y + WorldViewport.height - 1);
            var focus = new Vector3(Center.x - horizontal, 0, Center.y - vertical);
            // Keeps the camera at least 50 units away and above the highest possible terrain, so
            // no raised ground lies between the camera and the focus.
            float distance = Mathf.Max(50, span * pitchCosine + map.HeightLevels * TerrainWorld.LevelHeight + 12);
            Camera.transform.position = focus + new Vector3(0, pitchSine, -pitchCosine) * distance;
            Camera.transform.LookAt(focus);
            // Builds the projection by hand at every refresh. Because of this, the
            // orthographicSize set elsewhere only matters through span.
            Camera.projectionMatrix = Matrix4x4.Ortho(-span * aspect, span * aspect, -span * pitchSine, span * pitchSine,
                Camera.nearClipPlane, Camera.farClipPlane);
        }
        /// <summary>
        /// x and y are fractions of WorldViewport, not of the full screen, and they are mapped into
        /// it before the ray is cast.
        /// </summary>
        public Ray ViewportRay(float x, float y)
        {
            RefreshCamera();
            return Camera.ViewportPointToRay(new Vector3(WorldViewport.x + x * WorldViewport.width,
                WorldViewport.y + y * WorldViewport.height, 0));
        }
        /// <summary>
        /// Pans along the camera's right vector and its forward vector flattened onto the ground,
        /// so screen-up moves across the map instead of into it.
        /// </summary>
        public void Pan(Vector2 amount)
        {
            var right = Camera.transform.right; var forward = Camera.transform.forward;
            Vector2 flatForward = new Vector2(forward.x, forward.z).normalized;
            SetCenter(Center + new Vector2(right.x, right.z) * amount.x + flatForward * amount.y);
        }
        /// <summary>
        /// The 6 to 28 range is the user zoom. RefreshCamera may shrink the size further so the map
        /// still fills the viewport.
        /// </summary>
        public void Zoom(float amount) { Camera.orthographicSize = Mathf.Clamp(Camera.orthographicSize + amount, 6, 28); RefreshCamera(); }
        /// <summary>
        /// Uses the terrain hit, or the y = 0 plane when the terrain ray misses, or Center when the
        /// ray never meets that plane. The result is clamped to just inside the map so flooring it
        /// always gives a valid cell.
        /// </summary>
        public Vector2 GroundPoint(Vector3 mouse)
        {
            RefreshCamera(); var ray = Camera.ScreenPointToRay(mouse);
            if (!TerrainWorld.Raycast(map, ray, out var hit))
            {
                var plane = new Plane(Vector3.up, Vector3.zero);
                if (!plane.Raycast(ray, out float distance)) return Center;
                hit = ray.GetPoint(distance);
            }
            return new Vector2(Mathf.Clamp(hit.x, 0, map.Width - .01f), Mathf.Clamp(hit.z, 0, map.Height - .01f));
        }
        /// <summary>
        /// Returns 0 when nothing is hit. Among hits, the one whose drawn center is nearest the
        /// mouse on screen wins.
        /// </summary>
        public int Pick(GameState state, int perspective, Vector2 mouse)
        {
            // The 28-pixel radius is the hit test only for entities without an object. For others
            // the first hit is accepted whatever its distance, because best is still 0.
            int best = 0; float bestDistance = 28 * 28;
            foreach (var entity in state.Entities)
            {
                if (!Visible(state, entity, perspective)) continue;
                float centerDistance = ((Vector2)Camera.WorldToScreenPoint(
                    objects.TryGetValue(entity.Id, out var centeredObject) ? centeredObject.transform.position : Position(entity)) - mouse).sqrMagnitude;
                // Match the visible silhouette rather than the logical anchor. This keeps polyhedral buildings clickable
                // away from their origin and still leaves every valid in-view object comfortably clickable.
                bool hit;
                if (objects.TryGetValue(entity.Id, out var instance))
                {
                    bool isWorker = workers.TryGetValue(entity.Id, out var workerVisual);
                    // Worker bounds come in world space and are used as they are. Mesh bounds are
                    // local and get the instance transform applied below.
                    var bounds = isWorker ? workerVisual.WorldBounds : instance.GetComponent<MeshFilter>().sharedMesh.bounds; var min = new Vector2(float.MaxValue, float.MaxValue);
                    var max = new Vector2(float.MinValue, float.MinValue);
                    // The three low bits of i choose min or max on x, y and z, which walks all 8
                    // box corners, and the screen rectangle grows around each one.
                    for (int i = 0; i < 8; i++)
                    {
                        var local = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                            (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                        var screen = Camera.WorldToScreenPoint(isWorker ? local : instance.transform.TransformPoint(local));
                        min = Vector2.Min(min, screen); max = Vector2.Max(max, screen);
                    }
                    // Pads the projected box by 5 pixels on every side so thin or small models
                    // stay easy to click.
                    hit = new Rect(min.x - 5, min.y - 5, max.x - min.x + 10, max.y - min.y + 10).Contains(mouse);
                }
                else hit = centerDistance < 28 * 28;
                if (hit && (best == 0 || centerDistance < bestDistance)) { bestDistance = centerDistance; best = entity.Id; }
            }
            return best;
        }
        /// <summary>
        /// A negative perspective sees everything. Otherwise an entity is visible when the
        /// perspective owns it, when its cell's sight mask has bit 1 &lt;&lt; perspective set, or
        /// when it is a resource on an explored cell.
        /// </summary>
        public static bool Visible(GameState state, EntityState entity, int perspective)
        {
            int cell = state.Map.Index(entity.X / Coordinates.Unit, entity.Y / Coordinates.Unit);
            return perspective < 0 || entity.Owner == perspective || (state.Map.Visible[cell] & 1 << perspective) != 0 ||
                (Catalog.Get(entity.DefinitionId).Role == EntityRole.Resource && (state.Map.Explored[cell] & 1 << perspective) != 0);
        }
        /// <summary>
        /// Live sight only. Unlike Visible, it ignores ownership and explored resources, so a
        /// remembered estimate is replaced only from real observation.
        /// </summary>
        bool CurrentVision(EntityState entity, int perspective)
        {
            return perspective < 0 || (map.Visible[map.Index(entity.X / Coordinates.Unit, entity.Y / Coordinates.Unit)] & 1 << perspective) != 0;
        }
        /// <summary>
        /// Writes the cell's fog light into one shared property block and applies it, overwriting
        /// _Visibility before each renderer's call.
        /// </summary>
        void TintResource(int id, EntityState entity)
        {
            resourceVisibility.SetFloat("_Visibility",
                environment.FogLight(map.Index(entity.X / Coordinates.Unit, entity.Y / Coordinates.Unit)));
            objects[id].GetComponent<MeshRenderer>().SetPropertyBlock(resourceVisibility);
        }

        /// <summary>
        /// Runs in this order: continuity check, camera, environment, entity objects, removal and
        /// death effects, rally routes, minimap, feedback and the action pulse. Later phases read
        /// dictionaries the entity loop fills.
        /// </summary>
        public void Draw(GameState state, int perspective, List<int> selection, float interpolation, bool audible = true, float? presentationSeconds = null)
        {
            if (map == null) return;
            // Ticks count as following on when they did not go backwards and advanced at most 120
            // since the last Draw, which is 2 seconds at the 60 ticks per second used below. From
            // tick 100, tick 230 breaks the run and resets remains.
            bool continuous = remainsTick >= 0 && state.Tick >= remainsTick && state.Tick - remainsTick <= 120;
            if (!continuous) { remains.Reset(); lastEntities.Clear(); }
            // Remembered resource estimates survive loss of sight, but not a break in the tick sequence or a change of perspective.
            if (!continuous || resourcePerspective != perspective) { knownResources.Clear(); resourcePerspective = perspective; }
            remainsTick = state.Tick;
            RefreshCamera();
            // With capturedTick 600, tick 601 and interpolation .5, seconds = 600.5 / 60, about
            // 10.008. An explicit presentation time overrides this.
            float seconds = presentationSeconds ?? Mathf.Lerp(capturedTick, state.Tick, interpolation) / 60f;
            // The fog redraw flag is true once every 6 ticks or when the perspective changes,
            // matching the minimap check below that then updates the sentinels.
            environment.Draw(perspective, seconds, state.Tick / 6 != lastFogTick || perspective != lastPerspective);
            present.Clear(); selectedIds.Clear();
            foreach (var id in selection) selectedIds.Add(id);
            renderEntities.Clear();
            foreach (var current in state.Entities) renderEntities[current.Id] = current;
            foreach (var entity in state.Entities)
            {
                present.Add(entity.Id);
                // Objects, meshes, rings and tracers are built on the first Draw that sees an id
                // and are reused until the id leaves the state.
                if (!objects.TryGetValue(entity.Id, out var instance))
                {
                    var definition = Catalog.Get(entity.DefinitionId);
                    var color = entity.Owner < 0 ? new Color(.18f,.93f,.74f) : PlayerColors[entity.Owner % PlayerColors.Length];
                    int key = definition.Id * 32 + entity.Owner + 1;
                    if (!modelMeshes.TryGetValue(key, out var mesh))
                    {
                        // Resource meshes come from the environment, and Dispose skips them when
                        // it releases model meshes.
                        mesh = definition.Role == EntityRole.Resource ? environment.Resource(definition.ResourceKind) :
                            UnitVisuals.Build(definition, color, definition.Role == EntityRole.Worker);
                        modelMeshes.Add(key, mesh);
                    }
                    instance = new GameObject(definition.Name + " #" + entity.Id); instance.transform.SetParent(root.transform);
                    if (definition.Role != EntityRole.Resource)
                        instance.transform.rotation = Quaternion.Euler(0,45,0);
                    if (definition.IsBuilding) instance.transform.localScale =
                        TerrainWorld.FitArtwork(mesh, instance.transform.rotation, definition.Footprint, definition.Footprint);
                    instance.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = instance.AddComponent<MeshRenderer>();
                    if (definition.Role == EntityRole.Resource) renderer.sharedMaterials = environment.Surfaces;
                    else renderer.sharedMaterial = Material(-20, Color.white);
                    if (definition.Role == EntityRole.Worker)
                    {
                        if (!workerTools.TryGetValue(definition.Faction, out var tool))
                        { tool = UnitVisuals.BuildWorkerTool(definition.Faction); workerTools.Add(definition.Faction, tool); }
                        if (!workerCargo.TryGetValue(definition.Faction, out var cargo))
                        { cargo = UnitVisuals.BuildWorkerCargo(definition.Faction); workerCargo.Add(definition.Faction, cargo); }
                        // Gas cargo is a separate copy of the cargo mesh, cached per faction, in
                        // which vertex colors with green and blue both above .45 become amber.
                        if (!workerGasCargo.TryGetValue(definition.Faction, out var gasCargo))
                        {
                            gasCargo = UnitVisuals.BuildWorkerCargo(definition.Faction);
                            gasCargo.name = "Visible amber gas cargo";
                            var colors = gasCargo.colors;
                            for (int i = 0; i < colors.Length; i++) if (colors[i].g > .45f && colors[i].b > .45f)
                                colors[i] = new Color(.95f, .66f, .22f);
                            gasCargo.colors = colors;
                            workerGasCargo.Add(definition.Faction, gasCargo);
                        }
                        workers.Add(entity.Id, new WorkerVisual(instance, definition.Faction, mesh, tool, cargo,
                            Material(-20, Color.white), gasCargo));
                    }
                    // Rings and tracers are children of the instance, so releasing the instance
                    // takes them with it. Loop is off, so outlines repeat their first point.
                    var ringObject = new GameObject("Selection perimeter"); ringObject.transform.SetParent(instance.transform);
                    var perimeter = ringObject.AddComponent<LineRenderer>(); perimeter.sharedMaterial = Material(-11, new Color(.35f,1,.42f));
                    perimeter.useWorldSpace = true; perimeter.loop = false; perimeter.startWidth = perimeter.endWidth = .055f; perimeter.enabled = false;
                    selectionRings.Add(entity.Id, perimeter);
                    // Only definitions that deal damage get a tracer, and the material key -30 -
                    // faction gives each faction its own tracer color.
                    if (definition.Damage > 0)
                    {
                        var tracerObject = new GameObject("Weapon tracer"); tracerObject.transform.SetParent(instance.transform);
                        var tracer = tracerObject.AddComponent<LineRenderer>(); tracer.useWorldSpace = true; tracer.positionCount = 2;
                        tracer.startWidth = tracer.endWidth = .07f; tracer.enabled = false;
                        tracer.sharedMaterial = Material(-30 - (int)definition.Faction, definition.Faction == Faction.Frontier
                            ? new Color(1,.83f,.37f) : definition.Faction == Faction.Aegis ? new Color(.64f,.56f,1) : new Color(.57f,1,.3f));
                        shots.Add(entity.Id, tracer);
                    }
                    // Setting previous to the target makes a new object appear at its position
                    // instead of sliding in from elsewhere.
                    objects.Add(entity.Id, instance); previous[entity.Id] = Position(entity);
                }
                instance.SetActive(Visible(state, entity, perspective));
                var target = Position(entity);
                instance.transform.position = previous.TryGetValue(entity.Id, out var start) ?
                    Vector3.Lerp(start, target, interpolation) : target;
                var entityDefinition = Catalog.Get(entity.DefinitionId);
                if (entityDefinition.Role == EntityRole.Resource && instance.activeSelf)
                {
                    // Only current sight may replace a remembered estimate.
                    bool currentlyVisible = CurrentVision(entity, perspective);
                    // A resource is stored when it is seen now or has no memory yet, and it is
                    // only recopied when Hp differs. Seen at 1500 and then mined to 1200 out of
                    // sight, it keeps reporting 1500.
                    if (currentlyVisible || !knownResources.ContainsKey(entity.Id))
                    {
                        if (!knownResources.TryGetValue(entity.Id, out var known) || known.Hp != entity.Hp)
                            knownResources[entity.Id] = entity.Copy();
                    }
                    TintResource(entity.Id, entity);
                }
                if (entityDefinition.IsBuilding)
                {
                    var scale = instance.transform.localScale;
                    // Height grows from .25 to full while construction ticks run down. With
                    // TrainTicks 600 and 450 remaining, progress is .25 and y = .4375.
                    scale.y = entity.ConstructionTicks > 0 ? Mathf.Lerp(.25f,1,1 - (float)entity.ConstructionTicks / entityDefinition.TrainTicks) : 1;
                    instance.transform.localScale = scale;
                }
                else if (previous.TryGetValue(entity.Id, out var before))
                {
                    // Faces the direction of travel. LookRotation is given the negated vector
                    // because the models face -z, and tiny moves are ignored so a unit at rest
                    // keeps its heading.
                    var velocity = target - before; velocity.y = 0;
                    if (velocity.sqrMagnitude > .00001f) instance.transform.rotation = Quaternion.LookRotation(-velocity);
                }
                var ring = selectionRings[entity.Id]; ring.enabled = selectedIds.Contains(entity.Id) && instance.activeSelf;
                if (shots.TryGetValue(entity.Id, out var tracerRenderer))
                {
                    tracerRenderer.enabled = false;
                    // Tracer lifetime in ticks per faction. Only attackers with Range above 1 draw
                    // one, and the non-negative check skips an attack tick that lies ahead of the
                    // state.
                    int tracerDuration = entityDefinition.Faction == Faction.Frontier ? 3 : entityDefinition.Faction == Faction.Aegis ? 9 : 5;
                    if (instance.activeSelf && entityDefinition.Range > 1 && state.Tick - entity.LastAttackTick >= 0 && state.Tick - entity.LastAttackTick < tracerDuration)
                    {
                        var height = TerrainWorld.HeightAt(map, entity.LastAttackX / 256f, entity.LastAttackY / 256f);
                        var point = new Vector3(entity.LastAttackX / 256f, height + .6f, entity.LastAttackY / 256f);
                        tracerRenderer.enabled = true;
                        tracerRenderer.SetPosition(0, instance.transform.position + Vector3.up * .75f);
                        tracerRenderer.SetPosition(1, point);
                        // While firing, a unit turns toward its target, overriding the movement
                        // heading set above. Buildings keep their fixed rotation.
                        if (!entityDefinition.IsBuilding)
                        {
                            var aim = point - instance.transform.position; aim.y = 0;
                            if (aim.sqrMagnitude > .001f) instance.transform.rotation = Quaternion.LookRotation(-aim);
                        }
                    }
                }
                if (workers.TryGetValue(entity.Id, out var worker))
                {
                    // A working worker faces its harvest point, overriding both earlier headings.
                    // It is told it is moving when its position changed since Capture.
                    if (WorkerVisual.Working(entity))
                    {
                        var direction = new Vector3(entity.HarvestX / 256f, 0, entity.HarvestY / 256f)
                            - new Vector3(instance.transform.position.x, 0, instance.transform.position.z);
                        if (direction.sqrMagnitude > .001f) instance.transform.rotation = Quaternion.LookRotation(-direction);
                    }
                    worker.Draw(entity, seconds, previous.TryGetValue(entity.Id, out var before) &&
                        (target - before).sqrMagnitude > .00001f);
                }
                if (entityDefinition.ResourceKind == ResourceKind.Gas && entityDefinition.Role == EntityRole.Resource)
                {
                    // Steam is animated only under current sight. It is hidden for resources shown
                    // from memory or in fog.
                    bool visible = instance.activeSelf && CurrentVision(entity, perspective);
                    if (visible) environment.Steam(instance, entity.Id, seconds, Camera);
                    environment.ShowSteam(entity.Id, visible);
                }
                if (ring.enabled)
                {
                    var center = instance.transform.position;
                    // Buildings get a square .12 beyond their footprint edge. Units get a circle
                    // at least .48 wide, based on the mesh's x extent.
                    float halfSize = entityDefinition.IsBuilding ? entityDefinition.Footprint * .5f + .12f : Mathf.Max(.48f, instance.GetComponent<MeshFilter>().sharedMesh.bounds.extents.x + .12f);
                    int count = entityDefinition.IsBuilding ? 5 : 33;
                    ring.positionCount = count;
                    for (int i = 0; i < count; i++)
                    {
                        float localX, localZ;
                        if (entityDefinition.IsBuilding)
                        {
                            // Corners run (-,-), (+,-), (+,+), (-,+) and back to (-,-) at i = 4,
                            // closing the square.
                            localX = i == 0 || i == 3 || i == 4 ? -halfSize : halfSize;
                            localZ = i < 2 || i == 4 ? -halfSize : halfSize;
                        }
                        else
                        {
                            // Thirty-two steps of 2π/32; i = 32 reaches 2π and closes the circle.
                            float angle = i * Mathf.PI * 2 / 32; localX = Mathf.Cos(angle) * halfSize; localZ = Mathf.Sin(angle) * halfSize;
                        }
                        selectionPoints[i] = center + new Vector3(localX, .04f, localZ);
                        ring.SetPosition(i, selectionPoints[i]);
                    }
                }
            }
            // Ids missing from this state are gathered first and released afterwards, because
            // entries cannot be removed from objects while it is being enumerated.
            removed.Clear();
            foreach (var kv in objects) if (!present.Contains(kv.Key))
            {
                // A remembered resource that left the state stays drawn while its cell is explored
                // but not in current sight. Once that cell is seen again, its absence is accepted
                // and it is removed.
                if (knownResources.TryGetValue(kv.Key, out var known) && !CurrentVision(known, perspective) && Visible(state, known, perspective))
                {
                    // The resource is out of current sight but still on an explored cell; keep showing the remembered estimate.
                    kv.Value.SetActive(true); selectionRings[kv.Key].enabled = false; TintResource(kv.Key, known);
                    environment.ShowSteam(kv.Key, false);
                    continue;
                }
                knownResources.Remove(kv.Key); removed.Add(kv.Key);
            }
            foreach (var id in removed)
            {
                // Remains and destruction effects need continuous ticks, a last seen Hp at or
                // below zero, a player owner and visibility. Entities that vanish in any other way
                // are just released.
                if (continuous && lastEntities.TryGetValue(id, out var defeated) && defeated.Hp <= 0 && defeated.Owner >= 0 && Visible(state, defeated, perspective))
                {
                    remains.Emit(objects[id], defeated, state.Tick);
                    var defeatedDefinition = Catalog.Get(defeated.DefinitionId);
                    if (defeatedDefinition.IsBuilding) feedback.Destruction(defeated, objects[id].transform.position,
                        state.Tick, audible, objects[id].GetComponent<MeshFilter>().sharedMesh,
                        objects[id].transform.rotation, objects[id].transform.lossyScale);
                }
                // Every per-id dictionary is cleaned here so a later entity with the same id
                // starts fresh.
                UnityLifetime.Release(objects[id]); objects.Remove(id); previous.Remove(id); selectionRings.Remove(id); shots.Remove(id); workers.Remove(id);
                environment.RemoveResource(id);
                if (rallyMarkers.TryGetValue(id, out var marker)) { marker.Dispose(); rallyMarkers.Remove(id); }
            }
            remains.Draw(state, perspective);
            // Records this state by id for the next Draw's defeat check.
            lastEntities.Clear(); foreach (var current in state.Entities) lastEntities[current.Id] = current;
            // All markers are hidden, then redrawn only for selected, visible entities with a
            // rally point. The per-owner material uses key -100 - owner.
            foreach (var marker in rallyMarkers.Values) marker.Hide();
            foreach (var id in selection)
            {
                var entity = state.Entities.Find(e => e.Id == id);
                if (entity == null || !entity.HasRally || !Visible(state, entity, perspective)) continue;
                if (!rallyMarkers.TryGetValue(id, out var marker)) { marker = new RallyPointVisual(root.transform, Material(-100 - entity.Owner, PlayerColors[entity.Owner % PlayerColors.Length])); rallyMarkers.Add(id, marker); }
                marker.DrawRoute(Position(entity) + Vector3.up * .15f, entity, map, Camera);
            }
            bool fogChanged = state.Tick / 6 != lastFogTick || perspective != lastPerspective;
            if (fogChanged)
            {
                lastFogTick = state.Tick / 6; lastPerspective = perspective;
                // Paints terrain with fog first, then visible entities in owner colors, then
                // absent remembered resources in dim cyan. Later writes win on shared cells.
                for (int i = 0; i < minimapPixels.Length; i++) minimapPixels[i] = CellColor(i, perspective);
                foreach (var entity in state.Entities) if (Visible(state, entity, perspective))
                        minimapPixels[map.Index(entity.X / Coordinates.Unit, entity.Y / Coordinates.Unit)] = entity.Owner < 0 ? Color.cyan : PlayerColors[entity.Owner % PlayerColors.Length];
                foreach (var entity in knownResources.Values) if (!present.Contains(entity.Id))
                        minimapPixels[map.Index(entity.X/Coordinates.Unit,entity.Y/Coordinates.Unit)] = Color.cyan*.5f;
                // Uploads without mipmaps; the texture was created without them.
                minimap.SetPixels(minimapPixels); minimap.Apply(false);
            }
            feedback.Draw(state, perspective, renderedPosition, audible, miningOrigin);
            bool showPulse = actionPulse != null && Time.realtimeSinceStartupAsDouble < pulseUntil;
            if (actionPulse != null) actionPulse.enabled = showPulse;
            if (showPulse)
            {
                // The radius grows linearly over the .5-second pulse from .35 to 1.25. With .25
                // seconds left it is .35 + .25 * 1.8 = .8.
                float radius = .35f + (float)(0.5 - (pulseUntil - Time.realtimeSinceStartupAsDouble)) * 1.8f;
                // The whole ring sits at the height of the clamped cell's center, so it stays flat
                // even on slopes.
                int cellX = Mathf.Clamp((int)pulsePoint.x, 0, map.Width - 1);
                int cellY = Mathf.Clamp((int)pulsePoint.y, 0, map.Height - 1);
                for (int i = 0; i < 33; i++)
                {
                    float angle = i * Mathf.PI / 16;
                    actionPulse.SetPosition(i, new Vector3(pulsePoint.x + Mathf.Cos(angle) * radius,
                        TerrainWorld.HeightAt(map, cellX + .5f, cellY + .5f) + .15f, pulsePoint.y + Mathf.Sin(angle) * radius));
                }
            }
        }
        /// <summary>
        /// Creates the ring renderer on first use and restarts its half-second real-time window.
        /// Draw animates it and hides it when the window ends.
        /// </summary>
        public void Pulse(Vector2 point, bool error = false)
        {
            if (map == null) return;
            if (actionPulse == null)
            {
                var pulseObject = new GameObject("Player action pulse"); pulseObject.transform.SetParent(root.transform);
                actionPulse = pulseObject.AddComponent<LineRenderer>(); actionPulse.useWorldSpace = true; actionPulse.positionCount = 33; actionPulse.startWidth = actionPulse.endWidth = .055f;
            }
            actionPulse.sharedMaterial = Material(error ? -42 : -41, error ? new Color(1,.3f,.2f) : new Color(.4f,1,.85f));
            pulsePoint = point; pulseUntil = Time.realtimeSinceStartupAsDouble + .5;
        }
        /// <summary>
        /// Brightens terrain by 9% per elevation level and by 15% on ramps, then scales by fog
        /// light. Elevation 2 multiplies the palette color by 1.18.
        /// </summary>
        Color CellColor(int cell, int perspective)
        {
            float fog = environment.FogLight(cell);
            Color color = TerrainWorld.Palette[map.Terrain[cell]] * (1 + map.Elevation[cell] * .09f);
            if (map.Ramps[cell]) color *= 1.15f;
            return new Color(color.r * fog, color.g * fog, color.b * fog, 1);
        }
        /// <summary>
        /// Must run during GUI events. It draws a health bar for each visible player-owned entity
        /// with an object, plus a shield bar and, for selected entities, a name label.
        /// </summary>
        public void Overlay(GameState state, int perspective, List<int> selection)
        {
            for (int i = 0; i < state.Entities.Count; i++)
            {
                var entity = state.Entities[i];
                if (entity.Owner < 0 || !Visible(state, entity, perspective) || !objects.TryGetValue(entity.Id, out var instance)) continue;
                float top = instance.GetComponent<MeshFilter>().sharedMesh.bounds.max.y * instance.transform.localScale.y;
                Vector3 screen = Camera.WorldToScreenPoint(instance.transform.position + Vector3.up * (top + .18f));
                // Skips points behind the camera or off screen. GUI y runs downward, hence
                // Screen.height - screen.y below.
                if (screen.z <= 0 || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height) continue;
                var definition = Catalog.Get(entity.DefinitionId);
                var barRect = new Rect(screen.x - 16, Screen.height - screen.y - 8, 32, 3);
                GUI.color = new Color(.01f,.02f,.03f); GUI.DrawTexture(barRect, Texture2D.whiteTexture);
                // Bar color and fill both use Hp / definition.Hp, going from red when empty to
                // green when full.
                GUI.color = Color.Lerp(new Color(1,.25f,.2f), new Color(.4f,.95f,.55f), (float)entity.Hp / definition.Hp);
                GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width * entity.Hp / definition.Hp, 3), Texture2D.whiteTexture);
                if (definition.Shield > 0)
                {
                    GUI.color = new Color(.45f,.65f,1); GUI.DrawTexture(new Rect(barRect.x, barRect.y + 4, barRect.width * entity.Shield / definition.Shield, 2), Texture2D.whiteTexture);
                }
                if (selection.Contains(entity.Id))
                {
                    GUI.color = Color.white; GUI.Label(new Rect(screen.x - 70, Screen.height - screen.y - 28, 140, 22), definition.Name);
                }
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Traces the ground points under the viewport's four corners and joins them into an
        /// outline on the minimap rectangle, with y flipped because GUI y grows downward.
        /// </summary>
        public void DrawMinimapViewport(Rect rectangle)
        {
            var corners = viewportCorners;
            for (int i = 0; i < 4; i++)
            {
                // i = 0..3 gives (0,0), (1,0), (1,1), (0,1), so consecutive corners form the
                // perimeter.
                var ray = ViewportRay(i is 1 or 2 ? 1 : 0, i >= 2 ? 1 : 0);
                if (!TerrainWorld.Raycast(map, ray, out var point))
                {
                    var level = new Plane(Vector3.up, Vector3.zero);
                    point = level.Raycast(ray, out float distance) ? ray.GetPoint(distance) : new Vector3(Center.x, 0, Center.y);
                }
                corners[i] = new Vector2(rectangle.x + Mathf.Clamp01(point.x / map.Width) * rectangle.width,
                    rectangle.y + (1 - Mathf.Clamp01(point.z / map.Height)) * rectangle.height);
            }
            for (int i = 0; i < 4; i++) GuiLine(corners[i], corners[(i + 1) % 4], Color.white, 1.5f);
        }
        /// <summary>
        /// Draws only during Repaint. It rotates the GUI matrix around from so a thin rectangle
        /// lies along the line, then restores the matrix and color.
        /// </summary>
        public static void GuiLine(Vector2 from, Vector2 to, Color color, float thickness)
        {
            if (Event.current.type != EventType.Repaint) return; var matrix = GUI.matrix; var oldColor = GUI.color;
            var delta = to - from; GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
            GUI.DrawTexture(new Rect(from.x, from.y - thickness / 2, delta.magnitude, thickness), Texture2D.whiteTexture);
            GUI.matrix = matrix; GUI.color = oldColor;
        }
        /// <summary>
        /// A negative definition id hides the preview. Otherwise the footprint outline is drawn,
        /// and with a simulation each cell is also checked and outlined.
        /// </summary>
        public void ShowPlacement(int definitionId, Vector2 point, bool valid, Simulation simulation = null, int playerId = 0)
        {
            void Outline(LineRenderer line, int cx, int cy, int size)
            {
                for (int i = 0; i < 5; i++)
                {
                    float x = cx + (i == 0 || i == 3 || i == 4 ? 0 : size), y = cy + (i < 2 || i == 4 ? 0 : size);
                    line.SetPosition(i, new Vector3(x, TerrainWorld.HeightAt(map, x, y) + .13f, y));
                }
            }
            foreach (var cell in placementCells) cell.enabled = false;
            if (definitionId < 0)
            {
                if (placement != null) placement.enabled = false;
                return;
            }
            if (placement == null)
            {
                var placementObject = new GameObject("Building footprint"); placementObject.transform.SetParent(root.transform);
                placement = placementObject.AddComponent<LineRenderer>(); placement.useWorldSpace = true; placement.loop = false;
                placement.startWidth = placement.endWidth = .08f; placement.positionCount = 5;
            }
            placement.sharedMaterial = Material(valid ? -12 : -13, valid ? new Color(.35f,1,.42f) : new Color(1,.25f,.18f));
            placement.enabled = true;
            int footprint = Catalog.Get(definitionId).Footprint;
            // The origin cell is the floored point minus half the footprint. A footprint of 3 at
            // (10.7, 4.2) covers cells 9 to 11 and 3 to 5.
            int ox = Mathf.FloorToInt(point.x) - footprint / 2, oy = Mathf.FloorToInt(point.y) - footprint / 2;
            Outline(placement, ox, oy, footprint);
            if (simulation == null) return;
            // Checks use the origin cell's elevation only when the player currently sees that
            // cell, and -1 otherwise.
            int targetElevation = map.Contains(ox, oy) && (map.Visible[map.Index(ox, oy)] & 1 << playerId) != 0
                ? map.Elevation[map.Index(ox, oy)] : -1;
            for (int y = oy; y < oy + footprint; y++) for (int x = ox; x < ox + footprint; x++)
            {
                // Renderers for single cells are pooled by row-major index and the pool only
                // grows; each call first disables every pooled cell.
                int i = (y - oy) * footprint + x - ox;
                if (i >= placementCells.Count)
                {
                    var cellObject = new GameObject("Placement cell " + i); cellObject.transform.SetParent(root.transform);
                    var renderer = cellObject.AddComponent<LineRenderer>(); renderer.useWorldSpace = true; renderer.positionCount = 5;
                    renderer.startWidth = renderer.endWidth = .045f; placementCells.Add(renderer);
                }
                var line = placementCells[i]; bool cellValid = simulation.CheckBuildCell(playerId, x, y, targetElevation).Allowed;
                line.enabled = true; line.sharedMaterial = Material(cellValid ? -12 : -13, cellValid ? new Color(.35f,1,.42f) : new Color(1,.25f,.18f));
                Outline(line, x, y, 1);
            }
        }

        /// <summary>
        /// Unhooks the camera callback before releasing anything. Model meshes from the environment
        /// are skipped here and left to environment.Dispose.
        /// </summary>
        public void Dispose()
        {
            Camera.onPreCull -= BeforeCameraRender; remains.Dispose(); feedback.Dispose();
            fractures.Dispose();
            foreach (var marker in rallyMarkers.Values) marker.Dispose();
            rallyMarkers.Clear();
            foreach (var material in materials.Values) UnityLifetime.Release(material); foreach (var kv in modelMeshes) if (Catalog.Get(kv.Key/32).Role != EntityRole.Resource) UnityLifetime.Release(kv.Value);
            foreach (var mesh in workerTools.Values) UnityLifetime.Release(mesh); foreach (var mesh in workerCargo.Values) UnityLifetime.Release(mesh);
            foreach (var mesh in workerGasCargo.Values) UnityLifetime.Release(mesh);
            environment.Dispose(); if (minimap != null) UnityLifetime.Release(minimap); UnityLifetime.Release(root);
        }
    }
}
