/*
 * Builds and keeps up the 3D view of a map: chunked terrain meshes with cliff walls and fluid
 * surfaces, prop objects, a procedural sky cubemap lit by one directional sun, and steam plumes
 * over resources. The constructor creates the materials and the scene lighting once. Begin must
 * run with a map before RefreshMap, Draw or FogLight, because they read the map, the fog and the
 * control texture that Begin creates. Begin builds every chunk and all props; RefreshMap rebuilds
 * only the chunks near changed cells. Draw pushes the time to every material and, when the fog or
 * the map changed, repacks a per-cell control texture that the terrain, water and lava shaders
 * share.
 */
namespace Strategy.Client;

using Strategy.Core;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Terrain, fluid and prop display objects with PBR materials.</summary>
public sealed class EnvironmentView : System.IDisposable
{
    readonly Transform parent;
    readonly Material terrainMaterial, steamMaterial, waterMaterial, lavaMaterial;
    /// <summary>
    /// Six materials that differ only in their _Surface index; the whole array is assigned as
    /// sharedMaterials on every prop renderer.
    /// </summary>
    private readonly Material[] surfaces = new Material[6];
    public Material[] Surfaces => surfaces;
    /// <summary>
    /// Set by Begin and RefreshMap so the next Draw repacks the control texture even when the fog
    /// reports no change.
    /// </summary>
    private bool controlDirty;
    GameObject terrainRoot;
    /// <summary>
    /// Generated meshes keyed by PropKind value, or by 100 plus the ResourceKind value for
    /// resources. They are shared by every object of that kind and released only in Dispose.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, Mesh> models = new();
    readonly System.Collections.Generic.List<GameObject> props = new();
    /// <summary>
    /// Every mesh owned by any chunk. BuildChunk removes a chunk's meshes from this list when it
    /// replaces them, so Begin and Dispose release each one once.
    /// </summary>
    readonly System.Collections.Generic.List<Mesh> terrainMeshes = new();
    /// <summary>
    /// Plume transforms per resource id, created lazily by Steam.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, Transform[]> steam = new();
    /// <summary>
    /// One block reused for many renderers, so each value must be set just before its
    /// SetPropertyBlock call.
    /// </summary>
    readonly MaterialPropertyBlock property = new();
    MapState map;
    Texture2D control;
    Color32[] controlPixels;
    readonly Cubemap sky;
    readonly GameObject sun;
    FogPresentation fog;
    /// <summary>
    /// Keyed by the row-major cell index of the chunk's origin cell, by * Width + bx; on a 64-wide
    /// map the chunk at (16, 32) has key 32 * 64 + 16 = 2064.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<int, TerrainChunk> chunks = new();
    int chunkSize = 16;

    /// <summary>Current fog visibility amount for a cell.</summary>
    public float FogLight(int cell) => fog.Light(cell);

    /// <summary>
    /// How many chunks the last RefreshMap call rebuilt.
    /// </summary>
    public int LastRebuiltChunks { get; private set; }

    /// <summary>Releases every generated PBR object and terrain record.</summary>
    public void Dispose()
    {
        fog?.Dispose();
        if (terrainRoot != null) UnityLifetime.Release(terrainRoot);
        foreach (var mesh in terrainMeshes) UnityLifetime.Release(mesh);
        // Cached meshes are shared by prop filters, so they are released here and not per prop.
        foreach (Mesh mesh in models.Values) UnityLifetime.Release(mesh);
        foreach (var material in Surfaces) UnityLifetime.Release(material);
        UnityLifetime.Release(terrainMaterial); UnityLifetime.Release(waterMaterial);
        UnityLifetime.Release(lavaMaterial); UnityLifetime.Release(steamMaterial); UnityLifetime.Release(control);
        UnityLifetime.Release(sky); UnityLifetime.Release(sun);
    }

    /// <summary>
    /// Besides creating the materials, this changes global QualitySettings and RenderSettings,
    /// which affects the whole scene.
    /// </summary>
    public EnvironmentView(Transform parent)
    {
        this.parent = parent;
        Texture2D stoneAlbedo = Resources.Load<Texture2D>("Environment/RockTile");
        Texture2D stoneNormal = Resources.Load<Texture2D>("Environment/RockNormal");
        Texture2D stoneMask = Resources.Load<Texture2D>("Environment/RockMask");
        for (int surface = 0; surface < Surfaces.Length; surface++)
        {
            Material material = new(Shader.Find("Strategy/EnvironmentPBR")) { enableInstancing = true };
            material.SetTexture("_MainTex", stoneAlbedo); material.SetTexture("_BumpMap", stoneNormal);
            material.SetTexture("_Mask", stoneMask); material.SetFloat("_Surface", surface);
            material.SetTexture("_Foliage", Resources.Load<Texture2D>("Environment/FoliageAlbedo"));
            Surfaces[surface] = material;
        }
        terrainMaterial = new(Shader.Find("Strategy/TerrainPBR"));
        terrainMaterial.SetTexture("_MainTex", Resources.Load<Texture2D>("Environment/TerrainAlbedo"));
        terrainMaterial.SetTexture("_BumpMap", Resources.Load<Texture2D>("Environment/TerrainNormal"));
        terrainMaterial.SetTexture("_Mask", Resources.Load<Texture2D>("Environment/TerrainMask"));
        terrainMaterial.SetTexture("_Rock", stoneAlbedo); terrainMaterial.SetTexture("_RockNormal", stoneNormal); terrainMaterial.SetTexture("_RockMask", stoneMask);
        terrainMaterial.SetTexture("_Cliff", Resources.Load<Texture2D>("Environment/CliffAlbedo"));
        terrainMaterial.SetTexture("_CliffMask", Resources.Load<Texture2D>("Environment/CliffMask"));
        terrainMaterial.SetTexture("_CliffNormal", Resources.Load<Texture2D>("Environment/CliffNormal"));

        steamMaterial = new(Shader.Find("Strategy/Steam"));
        steamMaterial.SetTexture("_MainTex", Resources.Load<Texture2D>("Environment/ImpactSmoke"));
        waterMaterial = new(Shader.Find("Strategy/DeepWater")); lavaMaterial = new(Shader.Find("Strategy/DynamicLava"));
        sun = new("Environment sunlight"); sun.transform.SetParent(parent);
        // The sun must be rotated before the sky loop, because the halo is aimed along
        // -sun.transform.forward.
        sun.transform.rotation = Quaternion.Euler(52, -32, 0);
        Light light = sun.AddComponent<Light>(); light.type = LightType.Directional;
        light.color = new(1f, .94f, .86f); light.intensity = 1.05f; light.shadows = LightShadows.Soft;
        QualitySettings.shadowDistance = 90; QualitySettings.shadows = ShadowQuality.All;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight = new(.47f, .52f, .58f); RenderSettings.ambientIntensity = 1;
        // A 64 by 64 RGB24 cubemap with mipmaps, filled face by face below.
        sky = new(64, TextureFormat.RGB24, true);
        for (int face = 0; face < 6; face++)
        {
            Color[] pixels = new Color[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                // Maps pixel centres to the range -1..1; x = 0 gives 0.5 / 32 - 1 = -0.984 and x =
                // 63 gives 0.984.
                float u = (x + .5f) / 32 - 1, v = (y + .5f) / 32 - 1;
                // The face index follows the CubemapFace order +X, -X, +Y, -Y, +Z, -Z, and each
                // case turns (u, v) into the direction through that texel.
                Vector3 dir = face switch { 0 => new(1, -v, -u), 1 => new(-1, -v, u), 2 => new(u, 1, v), 3 => new(u, -1, -v), 4 => new(u, -v, 1), _ => new(-u, -v, -1) };
                dir.Normalize();
                // Below the horizon the colour blends from a dark ground straight down (dir.y =
                // -1, t = 0) to a pale horizon; above it, from the horizon colour to deep blue at
                // the zenith.
                Color top = dir.y < 0 ? Color.Lerp(new(.2f, .23f, .2f), new(.52f, .58f, .62f), 1 + dir.y)
                    : Color.Lerp(new(.57f, .65f, .69f), new(.19f, .33f, .47f), dir.y);
                // The 90th power keeps the halo tight: a dot of 0.99 gives about 0.40 * 0.55 =
                // 0.22, and the smaller green and blue parts warm its tint.
                float sunHalo = Mathf.Pow(Mathf.Max(0, Vector3.Dot(dir, -sun.transform.forward)), 90) * .55f;
                pixels[y * 64 + x] = top + new Color(sunHalo, sunHalo * .9f, sunHalo * .7f);
            }
            sky.SetPixels(pixels, (CubemapFace)face);
        }
        // Apply(true) regenerates the mip levels from the filled top level.
        sky.Apply(true);
        RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
        RenderSettings.customReflectionTexture = sky;
        RenderSettings.reflectionIntensity = .65f;
    }

    /// <summary>Selects a resource mesh.</summary>
    public Mesh Resource(ResourceKind kind)
    {
        // Resource meshes live in the same cache as prop meshes built by Model, and each kind is
        // generated once.
        int key = 100 + (int)kind; if (!models.TryGetValue(key, out Mesh mesh)) { mesh = EnvironmentModels.Resource(kind); models.Add(key, mesh); }
        return mesh;
    }

    Mesh Model(PropKind kind)
    {
        int key = (int)kind; if (!models.TryGetValue(key, out Mesh mesh)) { mesh = EnvironmentModels.Prop(kind); models.Add(key, mesh); }
        return mesh;
    }

    /// <summary>Creates objects and material control maps.</summary>
    public void Begin(MapState map, int chunkSize = 16)
    {
        // Resets all map state; chunk and prop objects are parented under terrainRoot, which is
        // released next, so their lists are only cleared.
        this.map = map; this.chunkSize = chunkSize; chunks.Clear(); controlDirty = true;
        if (terrainRoot != null) UnityLifetime.Release(terrainRoot);
        foreach (var mesh in terrainMeshes) UnityLifetime.Release(mesh);
        terrainMeshes.Clear(); props.Clear(); steam.Clear();
        // The fog is recreated for the new map before its texture is bound to the materials below.
        if (control != null) UnityLifetime.Release(control); fog?.Dispose(); fog = new(map);
        terrainRoot = new("PBR terrain and neutral objects"); terrainRoot.transform.SetParent(parent);
        // One texel per cell, linear, with point filtering, so shaders read exact per-cell values
        // without blending neighbours.
        control = new(map.Width, map.Height, TextureFormat.RGBA32, false, true) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        controlPixels = new Color32[map.Width * map.Height];
        terrainMaterial.SetTexture("_Control", control);
        terrainMaterial.SetVector("_MapSize", new(map.Width, map.Height, 0, 0));
        foreach (var material in new[] { waterMaterial, lavaMaterial })
        { material.SetTexture("_Control", control); material.SetVector("_MapSize", new(map.Width, map.Height, 0, 0)); }
        foreach (var material in new[] { terrainMaterial, waterMaterial, lavaMaterial }) material.SetTexture("_Fog", fog.Texture);
        // Chunk origins step by chunkSize and the last row or column may be partial; a width of 40
        // with size 16 gives origins 0, 16 and 32, the last 8 cells wide.
        for (int by = 0; by < map.Height; by += chunkSize)
            for (int bx = 0; bx < map.Width; bx += chunkSize)
                BuildChunk(bx, by);
        RebuildProps();
    }

    /// <summary>
    /// Replaces any chunk already at this origin, then emits ground quads, cliffs, side walls and
    /// the four fluid meshes into a new chunk object.
    /// </summary>
    void BuildChunk(int bx, int by)
    {
        int key = by * map.Width + bx;
        // The old root is deactivated so it stops rendering at once, and its meshes leave
        // terrainMeshes so they are not released twice.
        if (chunks.TryGetValue(key, out TerrainChunk existing))
        { existing.Root.SetActive(false); UnityLifetime.Release(existing.Root); foreach (var mesh in existing.Meshes) { terrainMeshes.Remove(mesh); UnityLifetime.Release(mesh); } }
        var group = new TerrainChunk { Root = new("Terrain region " + bx + "," + by) };
        group.Root.transform.SetParent(terrainRoot.transform); chunks[key] = group;
        EnvironmentModels.Builder ground = new();
        for (int y = by; y < Mathf.Min(by + chunkSize, map.Height); y++) for (int x = bx; x < Mathf.Min(bx + chunkSize, map.Width); x++)
        {
            // Samples height clamped just inside the current cell, so each cell's surface never
            // takes a neighbour's height at a shared border; height steps there are closed by the
            // walls below.
            Vector3 H(float px, float py) => new(px, TerrainWorld.HeightAt(map, Mathf.Clamp(px, x + .0001f, x + .9999f), Mathf.Clamp(py, y + .0001f, y + .9999f)), py);
            int cell = map.Index(x, y); bool ramp = map.Ramps[cell];
            // A nonzero cut mask makes the cell use cliff geometry instead of flat quads, and can
            // suppress some of its side walls.
            int cuts = CliffLayout.Cuts(map, x, y);
            if (cuts != 0) CliffGeometry.Build(ground, map, x, y, cuts);
            // A cell next to a ramp, in any of the four directions (-x, +x, -y, +y), counts as a
            // ramp too, so it gets the finer mesh.
            for (int i = 0; !ramp && i < 4; i++) { int nx = x + (i == 0 ? -1 : i == 1 ? 1 : 0), ny = y + (i == 2 ? -1 : i == 3 ? 1 : 0); ramp = map.Contains(nx, ny) && map.Ramps[map.Index(nx, ny)]; }
            // Ramp cells split into 6 by 6 quads (72 triangles) with sampled normals; other cells
            // use 2 by 2 quads facing straight up.
            int steps = ramp ? 6 : 2;
            // Fluid cells get no ground here; FluidGeometry.BuildChunk supplies their surfaces.
            if (cuts == 0 && !FluidGeometry.IsFluid(map.Terrain[cell])) for (int iy = 0; iy < steps; iy++) for (int ix = 0; ix < steps; ix++)
            {
                float lx = x + ix / (float)steps, ly = y + iy / (float)steps, rx = x + (ix + 1) / (float)steps, ry = y + (iy + 1) / (float)steps;
                Vector3 a0 = H(lx, ly), b0 = H(lx, ry), c0 = H(rx, ry), d0 = H(rx, ly);
                Vector3 na = ramp ? TerrainWorld.NormalAt(map, cell, lx, ly) : Vector3.up;
                Vector3 nb = ramp ? TerrainWorld.NormalAt(map, cell, lx, ry) : Vector3.up;
                Vector3 nc = ramp ? TerrainWorld.NormalAt(map, cell, rx, ry) : Vector3.up;
                Vector3 nd = ramp ? TerrainWorld.NormalAt(map, cell, rx, ly) : Vector3.up;
                ground.Triangle(a0, b0, c0, Color.white, 0, na, nb, nc); ground.Triangle(a0, c0, d0, Color.white, 0, na, nc, nd);
            }
            // A wall is built only when this cell's edge is higher than its neighbour by more than
            // 0.002, so each drop is walled once, from the higher side.
            for (int side = 0; side < 4; side++)
            {
                if (cuts != 0 && CliffGeometry.ReplacesSide(cuts, side)) continue;
                int dx = side == 0 ? -1 : side == 1 ? 1 : 0, dy = side == 2 ? -1 : side == 3 ? 1 : 0;
                int nx = x + dx, ny = y + dy;
                if (!map.Contains(nx, ny)) continue;
                // If bit edge is set in cuts the wall starts CutSize in from 0, and if bit
                // opposite is set it ends CutSize short of 1.
                int edge = side switch { 0 => 0, 1 => 1, 2 => 0, _ => 3 }, opposite = side switch { 0 => 3, 1 => 2, 2 => 1, _ => 2 };
                float edgeStart = (cuts & (1 << edge)) != 0 ? CliffLayout.CutSize(cuts) : 0;
                float edgeEnd = (cuts & (1 << opposite)) != 0 ? 1 - CliffLayout.CutSize(cuts) : 1;
                // EdgeBase gives the XZ point at parameter t along the shared border; for dx = 1
                // it lies on x + 1 with t running along y.
                int other = map.Index(nx, ny); Vector2 EdgeBase(float t) => new(dx == 0 ? x + t : x + (dx > 0 ? 1 : 0), dy == 0 ? y + t : y + (dy > 0 ? 1 : 0));
                float EdgeHeight(int owner, float t)
                {
                    int ox = owner % map.Width, oy = owner / map.Width;
                    float px = dx == 0 ? x + t : x + (dx > 0 ? 1 : 0), py = dy == 0 ? y + t : y + (dy > 0 ? 1 : 0);
                    // A fluid owner uses its flat level height, Elevation * LevelHeight; otherwise
                    // the height is sampled clamped inside the owner cell.
                    return FluidGeometry.IsFluid(map.Terrain[owner]) ? map.Elevation[owner] * TerrainWorld.LevelHeight : TerrainWorld.HeightAt(map,
                        Mathf.Clamp(px, ox + .0001f, ox + .9999f), Mathf.Clamp(py, oy + .0001f, oy + .9999f));
                }
                if (EdgeHeight(cell, edgeStart) > EdgeHeight(other, edgeStart) + .002f || EdgeHeight(cell, edgeEnd) > EdgeHeight(other, edgeEnd) + .002f)
                    CliffGeometry.BuildWall(ground, EdgeBase(edgeStart), EdgeBase(edgeEnd),
                        new Vector2(dx, dy), t => EdgeHeight(other, Mathf.Lerp(edgeStart, edgeEnd, t)), t => EdgeHeight(cell, Mathf.Lerp(edgeStart, edgeEnd, t)));
            }
        }
        // Empty meshes are released and skipped. Only renderers with the terrain material cast
        // shadows; water and lava do not.
        void Add(Mesh mesh, Material material)
        {
            if (mesh.vertexCount == 0) { UnityLifetime.Release(mesh); return; }
            terrainMeshes.Add(mesh); group.Meshes.Add(mesh);
            GameObject child = new(mesh.name); child.transform.SetParent(group.Root.transform);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = material == terrainMaterial ? ShadowCastingMode.On : ShadowCastingMode.Off;
        }
        Add(ground.Finish("Terrain chunk " + bx + "," + by), terrainMaterial);
        // Of the four fluid meshes, index 1 uses the water material, index 2 lava, and indices 0
        // and 3 the terrain material.
        Mesh[] fluid = FluidGeometry.BuildChunk(map, bx, by, chunkSize); Add(fluid[0], terrainMaterial); Add(fluid[1], waterMaterial); Add(fluid[2], lavaMaterial); Add(fluid[3], terrainMaterial);
    }

    /// <summary>Rebuilds the terrain chunks around changed cells and refreshes props.</summary>
    public void RefreshMap(System.Collections.Generic.ICollection<int> changedGeometry, bool propsChanged)
    {
        controlDirty = true;
        System.Collections.Generic.HashSet<int> affected = new();
        foreach (int cell in changedGeometry)
        {
            int x = cell % map.Width, y = cell / map.Width;
            // Each changed cell marks every chunk overlapping the 5 by 5 window around it, clamped
            // to the map; with chunkSize 16, x = 17 spans 15..19 and so marks chunk columns 0 and
            // 1.
            for (int cy = Mathf.Max(0, y - 2) / chunkSize; cy <= Mathf.Min(map.Height - 1, y + 2) / chunkSize; cy++)
                for (int cx = Mathf.Max(0, x - 2) / chunkSize; cx <= Mathf.Min(map.Width - 1, x + 2) / chunkSize; cx++)
                    affected.Add(cy * chunkSize * map.Width + cx * chunkSize);
        }
        LastRebuiltChunks = affected.Count;
        foreach (int key in affected) BuildChunk(key % map.Width, key / map.Width);
        // When only terrain changed, existing props are snapped to the new height instead of being
        // recreated.
        if (propsChanged) RebuildProps(); else if (affected.Count > 0)
            for (int i = 0; i < props.Count; i++) { var p = props[i].transform.position; p.y = TerrainWorld.HeightAt(map, p.x, p.z); props[i].transform.position = p; }
    }

    void RebuildProps()
    {
        foreach (var old in props) { old.SetActive(false); UnityLifetime.Release(old); } props.Clear();
        foreach (var prop in map.Props)
        {
            GameObject go = new(MapTypes.PropNames[(int)prop.Kind]);
            go.transform.SetParent(terrainRoot.transform);
            MapTypes.Footprint(prop, out int width, out int height);
            // The prop is centred on its footprint; integer division matters, so a width of 3 at
            // X=10 gives 10 - 1 + 1.5 = 10.5.
            float x = prop.X - width / 2 + width * .5f, z = prop.Y - height / 2 + height * .5f;
            // These three kinds get an extra 45° turn and are scaled by FitArtwork to fill their
            // footprint.
            bool artwork = prop.Kind is PropKind.AlienTree or PropKind.DeadTree or PropKind.IndustrialRuins;
            go.transform.position = new(x, TerrainWorld.HeightAt(map, x, z), z);
            // Rotation counts quarter turns.
            go.transform.rotation = Quaternion.Euler(0, prop.Rotation * 90 + (artwork ? 45 : 0), 0);
            Mesh mesh = Model(prop.Kind);
            if (artwork) go.transform.localScale = TerrainWorld.FitArtwork(mesh, go.transform.rotation, width, height);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = Surfaces; props.Add(go);
        }
    }

    /// <summary>Updates dynamic shader inputs.</summary>
    public void Draw(int perspective, float seconds, bool fogChanged)
    {
        terrainMaterial.SetFloat("_SimTime", seconds);
        waterMaterial.SetFloat("_SimTime", seconds);
        lavaMaterial.SetFloat("_SimTime", seconds);
        steamMaterial.SetFloat("_SimTime", seconds);
        foreach (var material in Surfaces) material.SetFloat("_SimTime", seconds);
        // fog.Update is evaluated first, so the fog advances on every call, even when controlDirty
        // already forces a repack.
        if (!fog.Update(perspective, seconds, fogChanged) && !controlDirty) return;
        controlDirty = false;
        for (int cell = 0; cell < controlPixels.Length; cell++)
            controlPixels[cell] = new((byte)map.Terrain[cell], (byte)(fog.Light(cell) * 255f), (byte)(map.Ramps[cell] ? 255 : 0), (byte)map.Elevation[cell]);
        control.SetPixels32(controlPixels); control.Apply(false);
        // props[i] pairs with map.Props[i] because RebuildProps created them in that order.
        for (int i = 0; i < props.Count; i++)
        {
            MapProp prop = map.Props[i];
            int cell = map.Index(prop.X, prop.Y);
            // A negative perspective shows every prop; otherwise Explored holds one bit per
            // perspective index.
            bool visible = perspective < 0 || (map.Explored[cell] & (1 << perspective)) != 0;
            props[i].SetActive(visible);
            if (visible)
            {
                property.SetFloat("_Visibility", fog.Light(cell));
                props[i].GetComponent<MeshRenderer>().SetPropertyBlock(property);
            }
        }
    }

    /// <summary>Animates the gas plumes above a resource.</summary>
    public void Steam(GameObject resource, int id, float seconds, Camera camera)
    {
        // On the first call for an id, five quads are made as children of the resource with their
        // colliders removed.
        if (!steam.TryGetValue(id, out Transform[] plumes))
        {
            plumes = new Transform[5];
            for (int i = 0; i < plumes.Length; i++)
            {
                GameObject plume = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Collider plumeCollider = plume.GetComponent<Collider>();
                if (plumeCollider != null) UnityLifetime.Release(plumeCollider);
                plume.name = "Amber gas plume"; plume.transform.SetParent(resource.transform, false);
                MeshRenderer renderer = plume.GetComponent<MeshRenderer>(); renderer.sharedMaterial = steamMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off; plumes[i] = plume.transform;
            }
            steam.Add(id, plumes);
        }
        for (int i = 0; i < plumes.Length; i++)
        {
            // Each plume's life runs 0..1 and repeats about every 2.08 seconds (1 / 0.48); i / 5
            // spaces the five plumes evenly and id * 0.137 offsets resources, so at seconds 0 and
            // id 0 plume 2 has life 0.4.
            float life = Mathf.Repeat(seconds * .48f + i / 5f + id * .137f, 1);
            Transform plume = plumes[i];
            plume.localPosition = new(Mathf.Sin(seconds * .7f + i) * life * .18f, .35f + life * 1.45f, Mathf.Cos(seconds + i) * life * .16f);
            // Plumes rise and widen as life grows.
            plume.localScale = new(.24f + life * .57f, .45f + life * .76f, 1);
            // Copying the camera rotation makes each quad face the camera.
            plume.rotation = camera.transform.rotation;
            // Alpha follows sin(life * pi): 0 at life 0 and 1, peaking at 0.6 at life 0.5, so each
            // plume fades in and out.
            property.SetColor("_Color", new(.76f, .74f, .57f, .6f * Mathf.Sin(life * Mathf.PI)));
            plume.GetComponent<MeshRenderer>().SetPropertyBlock(property);
        }
    }

    /// <summary>Forgets the plumes of a consumed resource.</summary>
    public void RemoveResource(int id) => steam.Remove(id);

    /// <summary>Shows or hides the plumes of a resource.</summary>
    public void ShowSteam(int id, bool visible)
    {
        if (steam.TryGetValue(id, out Transform[] plumes)) foreach (var plume in plumes) plume.gameObject.SetActive(visible);
    }

    /// <summary>
    /// One chunk's parent object and the meshes it owns, released together when BuildChunk replaces
    /// it.
    /// </summary>
    sealed class TerrainChunk { public GameObject Root; public readonly System.Collections.Generic.List<Mesh> Meshes = new(); }
}
