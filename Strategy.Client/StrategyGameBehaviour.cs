/*
 * Implements the in-game map editor and the state the menus and match setup keep around it. Edits
 * go into a MapDocument (editMap). RefreshEditor mirrors that document into a render-only
 * GameState (editorState) and asks the view to rebuild only what changed. UpdateEditor turns
 * keyboard and mouse input into camera moves and paint strokes, and each stroke calls RememberMap,
 * then PaintMap, then RefreshEditor. Undo and redo swap whole document snapshots. Saving,
 * uploading and closing the editor copy the document into selectedMap, which SelectedSetup uses
 * when a match starts, and the smoke routines run these same paths as automated checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Strategy.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Strategy.Client
{
    public sealed partial class StrategyGameBehaviour : MonoBehaviour
    {
        /// <summary>
        /// selectedMap is the map a match uses when useCustomMap is set; editMap is the document
        /// being changed, and other code receives copies of it rather than the instance.
        /// </summary>
        MapDocument selectedMap, editMap;
        /// <summary>
        /// Holds only the map and resource entities for drawing, and is reused across edits until
        /// the map size changes.
        /// </summary>
        GameState editorState;
        /// <summary>
        /// editorDirty means unsaved changes and is cleared only by a successful save or load;
        /// editorStroke stays true from a mouse press over the world until both buttons are
        /// released.
        /// </summary>
        bool editing = false, useCustomMap = false, editorDirty = false, editorStroke, invertMouseDrag;
        /// <summary>
        /// Set by PaintMap whenever it writes to editMap, and cleared at the end of RefreshEditor.
        /// </summary>
        bool editorChanged;
        MapTool mapTool = MapTool.Terrain;
        /// <summary>
        /// brushRadius r paints a square of side 2r+1, so 0 paints one cell and 1 paints a 3x3
        /// block; startSlot equal to the start count appends a new start.
        /// </summary>
        int propChoice, brushRadius = 0, editHeight = 0, propRotation, startSlot;
        Vector2 editorScroll, previousCameraPan;
        Texture2D terrainPreviews;
        GUIStyle editorToggle, terrainLabel, editorButton;
        float editorContentWidth;
        bool editorMetadataExpanded;
        bool editorStrokeChanged;
        /// <summary>
        /// These sample fields record the mouse, camera centre and zoom at the last paint, so a
        /// held button repaints only after one of them changes.
        /// </summary>
        bool editorStrokeSampled;
        Vector2 editorStrokeMouse, editorStrokeCenter;
        float editorStrokeZoom;
        /// <summary>
        /// Chunk count from the last refresh; a full rebuild is counted as
        /// ceil(width/4)*ceil(height/4), so a 64x64 map gives 16*16 = 256.
        /// </summary>
        int lastEditorRebuiltChunks;
        static long CountChunks(int chunks) => chunks;
        Vector2 mapScroll;
        Page page = Page.Main;
        GUIStyle menuButton, menuPrimary, menuChoice, menuCompact, menuCard, menuLabel, menuCaption;
        MapDocument showcaseMenuMap, customMenuMap;
        string customMenuMapFile;
        Page setupReturn = Page.Main;
        Vector2 setupScroll, preferencesScroll, networkScroll;
        bool showQuickHelp;
        string savedPreferences;
        MapDocument savedCustomMap;
        GameSession session;
        StrategyView view;
        HotkeySettings hotkeys;
        GUIStyle title;
        GUIStyle subtitle;
        GUIStyle body;
        GUIStyle small;
        GUIStyle button;
        GUIStyle panel;
        Texture2D background;

        int perspective = -1;
        Faction faction = Faction.Frontier;
        bool menuOpen, attackMode, automatic, botAttacks = false, shiftSelectionClick;
        Vector2 licenseScroll;
        int licensePage;
        Vector2 replayScroll, dragStart, mainScroll;
        bool selecting, typeSelectionClick;
        float fps;
        string screenshotPath;
        bool smoke, feedbackSmoke, queueSmoke, confirmationSmoke, workerSmoke;
        Vector2 commandMarker;
        double markerUntil;
        CommandKind markerKind;
        bool sessionHasFrame;
        AudioCue? pendingCue;
        double actionFeedbackUntil, nextCameraCue;
        bool feedbackError, quitApproved;
        Process ownedRelay;
        /// <summary>
        /// A pending confirmation; while it is non-null, UpdateEditor handles only Escape, which
        /// cancels it.
        /// </summary>
        System.Action confirmedAction;

        void DrawCameraSettings()
        {
            GUILayout.Space(12);
            GUILayout.Label(Localization.T("Ovládání kamery"), subtitle);
            edgeScroll = UiToggle(edgeScroll, Localization.T("Posouvat kameru myší u okrajů obrazovky"));
            invertMouseDrag = UiToggle(invertMouseDrag, Localization.T("Invertovat tažení kamery myší"));
            GUILayout.Label(Localization.T("Kameru lze táhnout prostředním tlačítkem myši. V rozích se posouvá diagonálně."), small);
        }
        string MapDirectory { get { return Path.Combine(Application.persistentDataPath, "Maps"); } }

        /// <summary>
        /// Builds the base setup from the generator or the demo, then replaces its map with a copy
        /// of the custom map, so later editing cannot change a running match.
        /// </summary>
        MatchSetup SelectedSetup()
        {
            MatchSetup setup = fourFrontiers ? MapGenerator.FourFrontiers(playerCount, faction) : MatchSetup.Demo(playerCount, faction);
            if (useCustomMap && selectedMap != null) { selectedMap.Validate(true, playerCount); setup.MapId = "custom"; setup.Width = selectedMap.Width; setup.Height = selectedMap.Height; setup.HeightLevels = selectedMap.HeightLevels; setup.CustomMap = selectedMap.Copy(); }
            // Bots get attacks disabled unless botAttacks is on; human players are left unchanged.
            foreach (PlayerSetup player in setup.Players) if (player.IsBot) player.NoAttacks = !botAttacks;
            return setup;
        }

        /// <summary>
        /// Enters the editor. If a session is already open it only resumes, so the document,
        /// history and camera survive a trip to the menu.
        /// </summary>
        void OpenEditor()
        {
            if (editing) { ResumeEditor(); return; }
            if (session != null) session.Dispose();
            // Ends any running match, and each fresh editor session starts with empty undo and
            // redo history.
            session = null; editing = true; menuOpen = false; selection.Clear(); undoMaps.Clear(); redoMaps.Clear(); UpdateWorldViewport(true);
            // Edits a copy of the selected map, or exports a newly generated four-start map when
            // none is selected.
            editMap = selectedMap?.Copy() ?? MapDocument.Export(new Simulation(MapGenerator.FourFrontiers(playerCount, faction)), Localization.T("Four Frontiers · vlastní mapa"));
            // Setting editorState to null forces RefreshEditor to build everything from scratch,
            // including view.Begin.
            editorState = null; editorDirty = false; RefreshEditor(); view.SetCenter(new Vector2(editMap.Width / 2f, editMap.Height / 2f)); view.Camera.orthographicSize = 18f;
        }

        /// <summary>
        /// Syncs editorState.Map with editMap in place. It copies every cell, recomputes navigation
        /// only when blocking-related data changed, rebuilds resource entities, and then has the
        /// view rebuild either everything or only the changed cells.
        /// </summary>
        void RefreshEditor()
        {
            // The centre is captured first and restored after the view rebuild.
            Vector2 center = view.Center;
            bool sizeChanged = editorState == null || editorState.Map.Width != editMap.Width || editorState.Map.Height != editMap.Height;
            if (sizeChanged)
            {
                MapState terrainState = editMap.CreateState(true);
                // Fills the visibility and exploration arrays with int.MaxValue for every cell of
                // the editor map.
                Array.Fill(terrainState.Visible, int.MaxValue); Array.Fill(terrainState.Explored, int.MaxValue);
                editorState = new GameState { Map = terrainState };
            }
            MapState map = editorState.Map;
            List<int> changedTerrain = new List<int>();
            // A different prop count is enough to mark props changed; with equal counts, props are
            // compared field by field at the same index.
            bool raster = false, propsChanged = map.Props.Count != editMap.Props.Count;
            if (!propsChanged) for (int i = 0; i < map.Props.Count; i++)
            {
                MapProp old = map.Props[i], current = editMap.Props[i];
                if (old.Kind != current.Kind || old.X != current.X || old.Y != current.Y || old.Rotation != current.Rotation || old.Blocking != current.Blocking) { propsChanged = true; break; }
            }
            // Changing cliff style or height levels marks every cell as visually changed.
            bool geometryChanged = map.DiagonalCliffs != editMap.DiagonalCliffs || map.HeightLevels != editMap.HeightLevels;
            for (int i = 0; i < map.Terrain.Length; i++)
            {
                bool terrainChanged = map.Terrain[i] != editMap.Terrain[i];
                // A terrain kind change counts as visual only when liquid is involved on either
                // side; elevation and ramp changes always count.
                bool visualChanged = geometryChanged || map.Elevation[i] != editMap.Elevation[i] || map.Ramps[i] != editMap.Ramps[i] || (terrainChanged && (MapTypes.Liquid(map.Terrain[i]) || MapTypes.Liquid(editMap.Terrain[i])));
                // raster tracks whether navigation must be recomputed, which happens for any
                // visual change or a changed base-blocked flag.
                if (visualChanged) changedTerrain.Add(i); raster |= visualChanged || map.BaseBlocked[i] != editMap.Blocked[i];
                // Values are written into the existing arrays instead of a new MapState, so the
                // map instance keeps its identity, which the performance check relies on.
                map.Terrain[i] = editMap.Terrain[i]; map.Elevation[i] = editMap.Elevation[i]; map.Ramps[i] = editMap.Ramps[i]; map.BaseBlocked[i] = editMap.Blocked[i];
            }
            map.DiagonalCliffs = editMap.DiagonalCliffs; map.HeightLevels = editMap.HeightLevels;
            if (propsChanged)
            {
                map.Props.Clear();
                foreach (MapProp prop in editMap.Props) map.Props.Add(prop.Copy());
            }
            // Rebuilds Impassable from BaseBlocked, then cliffs, then liquids, then blocking prop
            // footprints. A footprint is centred on the prop, so width 3 at x=10 covers 9..11 and
            // width 2 covers 9..10.
            if (raster | propsChanged)
            {
                Array.Copy(map.BaseBlocked, map.Impassable, map.Impassable.Length);
                CliffLayout.ApplyNavigation(map);
                for (int i = 0; i < map.Impassable.Length; i++) if (MapTypes.Liquid(map.Terrain[i])) map.Impassable[i] = true;
                foreach (MapProp prop in map.Props) if (prop.Blocking)
                    {
                        MapTypes.Footprint(prop, out int width, out int height);
                        for (int y = prop.Y - height / 2; y < prop.Y - height / 2 + height; y++)
                        for (int x = prop.X - width / 2; x < prop.X - width / 2 + width; x++) map.Impassable[map.Index(x, y)] = true;
                    }
            }
            // Resource entities are recreated on every refresh. Id = 1 + cellIndex*2 + kind stays
            // stable per cell and kind, so cell 100 with kind 1 always gets id 202.
            editorState.Entities.Clear();
            foreach (MapResource resource in editMap.Resources) editorState.Entities.Add(new EntityState { Id = 1 + editMap.Index(resource.X, resource.Y) * 2 + (int)resource.Kind, Owner = -1, DefinitionId = resource.Kind == ResourceKind.Gas ? 101 : 100, X = resource.X * Coordinates.Unit + Coordinates.Half, Y = resource.Y * Coordinates.Unit + Coordinates.Half, Hp = resource.Amount });
            // A size change forces a full view rebuild; otherwise the view returns how many chunks
            // it rebuilt for the changed cells.
            if (sizeChanged) { view.Begin(editorState, -1, true); lastEditorRebuiltChunks = ((editMap.Width + 3) / 4) * ((editMap.Height + 3) / 4); }
            else lastEditorRebuiltChunks = view.RefreshEditorMap(changedTerrain, propsChanged);
            view.SetCenter(center);
            view.Draw(editorState, -1, selection, 1, false, (float)Time.realtimeSinceStartupAsDouble);
            editorChanged = false;
        }

        /// <summary>
        /// Automated editor check. It paints one cell, undoes and redoes it, optionally measures
        /// performance, saves to a timestamped file, reloads that file from disk and compares its
        /// metadata and prop count, and finally runs the menu check.
        /// </summary>
        void EditorSmoke()
        {
            bool showcase = Array.Exists(Environment.GetCommandLineArgs(), argument => argument == "--showcase-smoke");
            editMap = showcase ? ShowcaseMap.Create() : EnvironmentDemo.Create(playerCount);
            int originalProps = editMap.Props.Count;
            editMap.Author = "Automated editor check"; editMap.Type = "test"; editMap.Description = "Editor save / load / undo / redo fixture";
            // RememberMap runs before the paint so that History(false) restores the unpainted
            // fixture.
            RefreshEditor(); RememberMap(); mapTool = MapTool.Terrain; terrainChoice = 1; PaintMap(52, 32, false); editorDirty = true; RefreshEditor();
            History(false); if (editMap.Terrain[editMap.Index(52, 32)] == 1) throw new Exception("Map editor undo failed.");
            History(true); if (editMap.Terrain[editMap.Index(52, 32)] != 1) throw new Exception("Map editor redo failed.");
            if (showcase) EditorPerformanceSmoke();
            // SaveMap clears editorDirty only on success, so a still-dirty editor here means the
            // save threw, and notification holds the message.
            mapFile = "automated-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".map.json"; SaveMap(); if (editorDirty) throw new Exception("Map save failed: " + notification);
            MapDocument loaded = JsonUtility.FromJson<MapDocument>(MapFileCodec.Decode(File.ReadAllBytes(Path.Combine(MapDirectory, mapFile)))); loaded.Validate(true, playerCount);
            if (loaded.Author != editMap.Author || loaded.Description != editMap.Description || loaded.Props.Count != originalProps) throw new Exception("Map editor serialization failed.");
            editMap = loaded; RefreshEditor();
            view.SetCenter(new Vector2(editMap.Width / 2f, editMap.Height / 2f - 1f)); view.Zoom(-3);
            Debug.Log("STRATEGY_MAP_EDITOR_SMOKE undo=true redo=true metadata=true save=true load=true size=" + editMap.Width + " props=" + originalProps + " terrains=11");
            EditorMenuSmoke();
        }

        /// <summary>
        /// Checks that leaving to the menu keeps the same document, state, history and camera. It
        /// then checks that the quit confirmation offers a return to the editor and that cancelling
        /// it resumes editing.
        /// </summary>
        void EditorMenuSmoke()
        {
            MapDocument document = editMap;
            GameState state = editorState;
            Vector2 center = view.Center;
            float zoom = view.Camera.orthographicSize;
            int undoCount = undoMaps.Count, redoCount = redoMaps.Count;
            bool wasDirty = editorDirty;
            // Forces the unsaved state for these checks; the previous value is put back at the
            // end.
            editorDirty = true;
            CloseEditor();
            if (!editing || !menuOpen || confirmedAction != null) throw new Exception("Editor menu discarded the editing session.");
            OpenEditor();
            if (!editing || menuOpen || !editorDirty || !ReferenceEquals(document, editMap) || !ReferenceEquals(state, editorState) || undoMaps.Count != undoCount || redoMaps.Count != redoCount || view.Center != center || view.Camera.orthographicSize != zoom) throw new Exception("Resume editing lost the document, history or camera.");
            CloseEditor();
            ConfirmQuit();
            // The cancel label must be the same text ResumeEditor uses, so cancelling reads as a
            // return to the editor.
            if (confirmedAction == null || confirmationCancel != "Pokračovat v editoru") throw new Exception("Editor quit has no explicit return action.");
            CancelConfirmation();
            if (!editing || menuOpen || confirmedAction != null || !ReferenceEquals(document, editMap)) throw new Exception("Cancel quit did not resume editing.");
            editorDirty = wasDirty;
            Debug.Log("STRATEGY_EDITOR_MENU_SMOKE resume=true history=true camera=true unsaved=true cancelQuit=true");
        }

        /// <summary>
        /// Each Measure restores a fresh copy of the original map, then times one paint plus
        /// refresh. It fails if the MapState instance was replaced, more chunks than the limit were
        /// rebuilt, or more than 16384 bytes were allocated on this thread.
        /// </summary>
        void EditorPerformanceSmoke()
        {
            MapDocument original = editMap.Copy();
            MapState identity = editorState.Map;
            try
            {
                brushRadius = 0;
                void Measure(string name, MapTool tool, int limit, Action<int> operation, int x, int y)
                {
                    mapTool = tool; editMap = original.Copy(); RefreshEditor();
                    long before = GC.GetAllocatedBytesForCurrentThread();
                    System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                    operation(0); RefreshEditor(); clock.Stop();
                    long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                    // cells is only logged; the checks use chunks and allocations.
                    long chunks = CountChunks(lastEditorRebuiltChunks), cells = MapTypes.Squared(Mathf.Max(8, editorState.Map.Width / 4));
                    Debug.Log("STRATEGY_EDITOR_PERFORMANCE tool=" + name + " ms=" + (clock.Elapsed.TotalMilliseconds).ToString("0.###") + " chunks=" + chunks + " cells=" + cells + " allocations=" + allocated);
                    if (!ReferenceEquals(editorState.Map, identity) || chunks > limit || allocated > 16384) throw new Exception("Editor " + name + " edit exceeds its incremental budget.");
                }
                Measure("paint", MapTool.Terrain, 20, tool => PaintMap(52, 32, false), 52, 32);
                Measure("lava-bank", MapTool.Terrain, 6, tool => PaintMap(52, 32, false), 52, 32);
                Measure("height", MapTool.Height, 6, tool => PaintMap(52, 32, false), 52, 32);
                // Finds the first lava cell and converts its flat index to coordinates. With width
                // 128, index 300 gives x = 300 % 128 = 44 and y = 300 / 128 = 2.
                int shore = editMap.Terrain.Select((kind, index) => new { kind, index }).Where(t => t.kind == (int)TerrainKind.Lava).Select(t => t.index).First();
                Measure("existing-lava-shore", MapTool.Terrain, 6, tool => PaintMap(shore % editMap.Width, shore / editMap.Width, false), shore % editMap.Width, shore / editMap.Width);
                // Removing resource 0 must keep resource 1's id and rebuild zero chunks, because
                // resource edits do not touch terrain.
                int survivor = 1 + editMap.Index(editMap.Resources[1].X, editMap.Resources[1].Y) * 2 + (int)editMap.Resources[1].Kind;
                editMap.Resources.RemoveAt(0); RefreshEditor();
                if (!editorState.Entities.Exists(e => e.Id == survivor) || lastEditorRebuiltChunks != 0) throw new Exception("Resource edits replaced unrelated terrain or IDs.");
            }
            finally { editMap = original; RefreshEditor(); terrainChoice = 2; mapTool = MapTool.Terrain; editorScroll = Vector2.zero; }
        }

        /// <summary>
        /// Waits for the end of the frame so the GUI has been drawn. It captures the screen into a
        /// render texture, reads it back into a texture and writes it next to the world screenshot
        /// with a "-ui" suffix.
        /// </summary>
        IEnumerator CaptureEditorUi()
        {
            yield return new WaitForEndOfFrame();
            RenderTexture target = new RenderTexture(Screen.width, Screen.height, 24);
            target.Create(); ScreenCapture.CaptureScreenshotIntoRenderTexture(target); RenderTexture.active = target;
            Texture2D image = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); image.Apply();
            File.WriteAllBytes(screenshotPath.Replace(".png", "-ui.png"), image.EncodeToPNG()); RenderTexture.active = null; target.Release(); UnityLifetime.Release(image); UnityLifetime.Release(target);
        }

        /// <summary>
        /// Snapshots the document before an edit, keeping at most 40 entries by dropping the
        /// oldest. A new edit discards the redo history.
        /// </summary>
        void RememberMap()
        {
            undoMaps.Add(editMap.Copy()); if (undoMaps.Count > 40) undoMaps.RemoveAt(0); redoMaps.Clear();
        }

        /// <summary>
        /// Moves one step through history by pushing the current document onto the opposite list
        /// and taking the newest entry. With undo [A, B] and current C, undo gives current B, undo
        /// [A] and redo [C].
        /// </summary>
        void History(bool redo)
        {
            List<MapDocument> from = redo ? redoMaps : undoMaps, into = redo ? undoMaps : redoMaps;
            if (from.Count == 0) return;
            into.Add(editMap.Copy()); editMap = from[from.Count - 1]; from.RemoveAt(from.Count - 1); editorDirty = true; RefreshEditor();
            Feedback(AudioCue.Interface, Localization.T(redo ? "Znovu" : "Zpět")); }

        /// <summary>
        /// Per-frame editor input, in this order: an open confirmation blocks everything else, then
        /// Escape, then the open menu, then shortcuts, camera movement, and paint strokes.
        /// </summary>
        void UpdateEditor()
        {
            UpdateWorldViewport(true);
            if (smoke && screenshotAt > 0 && Time.realtimeSinceStartupAsDouble >= screenshotAt)
            {
                CaptureWorldPreview(screenshotPath); screenshotAt = -1; StartCoroutine(CaptureEditorUi()); Invoke(nameof(QuitSmoke), 2f);
            }
            if (confirmedAction != null)
            { if (Input.GetKeyDown(KeyCode.Escape)) CancelConfirmation(); cursor.Set(CursorIntent.Normal); return; }
            // Escape is ignored while a key binding is being captured. From a submenu it returns
            // to the main page, from the main menu it resumes editing, and while editing it opens
            // the menu.
            if (Input.GetKeyDown(KeyCode.Escape) && bindingAction == "") { if (menuOpen && page != Page.Main) page = Page.Main; else if (menuOpen) ResumeEditor(); else CloseEditor(); return; }
            if (menuOpen) { cursor.Set(CursorIntent.Normal); return; }
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (control && Input.GetKeyDown(KeyCode.S)) SaveMap();
            if (control && Input.GetKeyDown(KeyCode.Z)) History(false);
            if (control && Input.GetKeyDown(KeyCode.Y)) History(true);
            Vector2 direction = Vector2.zero;
            if (Input.GetKey(KeyCode.LeftArrow)) direction.x -= 1; if (Input.GetKey(KeyCode.RightArrow)) direction.x += 1; if (Input.GetKey(KeyCode.UpArrow)) direction.y += 1; if (Input.GetKey(KeyCode.DownArrow)) direction.y -= 1;
            // Arrow keys and edge scrolling are summed and clamped to length 1, so diagonal
            // movement is no faster than straight movement.
            direction += CameraNavigation.EdgeDirection(Input.mousePosition, new Vector2(Screen.width, Screen.height), edgeScroll, Application.isFocused, Input.GetMouseButton(2));
            view.Pan(Vector2.ClampMagnitude(direction, 1) * Time.unscaledDeltaTime * CameraNavigation.Speed);
            if (Input.GetMouseButton(2) && Application.isFocused) view.Pan(CameraNavigation.DragDelta(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")), invertMouseDrag));
            if (!OverUi(Input.mousePosition)) view.Zoom(-Input.mouseScrollDelta.y);
            // A stroke snapshots the map once when a button goes down over the world, so one undo
            // reverts the whole drag, even a drag that changed nothing.
            if (!OverUi(Input.mousePosition) && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))) { RememberMap(); editorStroke = true; editorStrokeChanged = false; editorStrokeSampled = false; }
            if (editorStroke && !OverUi(Input.mousePosition) && (Input.GetMouseButton(0) || Input.GetMouseButton(1)))
            {
                Vector2 mouse = Input.mousePosition;
                // Repaints only when the mouse moved more than half a pixel (squared distance
                // above 0.25) or the camera panned or zoomed, so a still held button does not
                // repaint every frame.
                if (!editorStrokeSampled || (mouse - editorStrokeMouse).sqrMagnitude > .25f || (view.Center - editorStrokeCenter).sqrMagnitude > 1e-6f || Mathf.Abs(view.Camera.orthographicSize - editorStrokeZoom) > .0001f)
                {
                    // The right button erases, and the left button applies the selected tool at
                    // the cell under the cursor.
                    Vector2 ground = view.GroundPoint(Input.mousePosition); PaintMap((int)ground.x, (int)ground.y, Input.GetMouseButton(1));
                    if (editorChanged) { editorDirty = true; editorStrokeChanged = true; RefreshEditor(); }
                    editorStrokeSampled = true; editorStrokeMouse = mouse; editorStrokeCenter = view.Center; editorStrokeZoom = view.Camera.orthographicSize;
                }
            }
            // On release, the build cue plays only if the stroke actually changed the map.
            if (editorStroke && !Input.GetMouseButton(0) && !Input.GetMouseButton(1))
            { editorStroke = false; if (editorStrokeChanged) Feedback(AudioCue.Build, Localization.T("Mapa upravena")); }
            view.Draw(editorState, -1, selection, 1f, false, (float)Time.realtimeSinceStartupAsDouble);
            cursor.Set(OverUi(Input.mousePosition) ? CursorIntent.Normal : CursorIntent.Select);
        }

        /// <summary>
        /// Applies one tool at a cell. Props and starts affect only that cell, and the other tools
        /// cover the brush square clipped to the map. editorChanged is set only when something was
        /// written, except that erase always sets it.
        /// </summary>
        void PaintMap(int cx, int cy, bool erase)
        {
            MapTool effective = erase ? MapTool.Erase : mapTool;
            if (effective == MapTool.Prop)
            {
                // A prop is rejected when the cell is already covered, when either corner of its
                // footprint leaves the map, or when 2048 props already exist.
                if (editMap.Props.Any(p => MapTypes.Covers(p, cx, cy))) return;
                MapProp prop = new MapProp { Kind = (PropKind)propChoice, X = cx, Y = cy, Rotation = propRotation, Blocking = propBlocking };
                MapTypes.Footprint(prop, out int width, out int height);
                if (!editMap.Contains(cx - width / 2, cy - height / 2) || !editMap.Contains(cx - width / 2 + width - 1, cy - height / 2 + height - 1) || editMap.Props.Count >= 2048) return;
                editMap.Props.Add(prop); editorChanged = true; return;
            }
            // Starts need a 3-cell margin from every edge. A slot beyond the current count is
            // ignored, and a slot equal to the count appends a start.
            if (effective == MapTool.Start) { if (cx < 3 || cy < 3 || cx >= editMap.Width - 3 || cy >= editMap.Height - 3) return; if (startSlot > editMap.Starts.Count) return; MapStart start = new MapStart { X = cx, Y = cy }; if (startSlot == editMap.Starts.Count) editMap.Starts.Add(start); else editMap.Starts[startSlot] = start; editorChanged = true; return; }
            for (int y = cy - brushRadius; y <= cy + brushRadius; y++) for (int x = cx - brushRadius; x <= cx + brushRadius; x++)
                {
                    if (!editMap.Contains(x, y)) continue;
                    int index = editMap.Index(x, y);
                    // Cells that already hold the target value are skipped, so repainting the same
                    // terrain leaves editorChanged false and the refresh does nothing.
                    if (effective == MapTool.Terrain) { if (editMap.Terrain[index] == terrainChoice) continue; editMap.Terrain[index] = terrainChoice; }
                    else if (effective == MapTool.Height) { if (editMap.Elevation[index] == editHeight) continue; editMap.Elevation[index] = editHeight; editMap.Ramps[index] = false; }
                    else if (effective == MapTool.Ramp) { if (editMap.Ramps[index]) continue; editMap.Ramps[index] = true; }
                    else if (effective == MapTool.Block) { if (editMap.Blocked[index]) continue; editMap.Blocked[index] = true; }
                    else if (effective == MapTool.Minerals || effective == MapTool.Gas)
                    { if (editMap.Resources.Any(r => r.X == x && r.Y == y) || editMap.Resources.Count >= 1024) continue; editMap.Resources.Add(new MapResource { Kind = effective == MapTool.Gas ? ResourceKind.Gas : ResourceKind.Minerals, X = x, Y = y, Amount = resourceAmount }); }
                    else if (effective == MapTool.Erase) { editMap.Resources.RemoveAll(r => r.X == x && r.Y == y); editMap.Props.RemoveAll(p => MapTypes.Covers(p, x, y)); editMap.Starts.RemoveAll(s => s.X == x && s.Y == y); editMap.Ramps[index] = false; editMap.Blocked[index] = false; }
                    editorChanged = true;
                }
        }

        /// <summary>
        /// Opens the menu over the editor. editing stays true, so OpenEditor resumes the same
        /// session, and the selected map becomes a copy of the current edits.
        /// </summary>
        void CloseEditor()
        { selectedMap = editMap.Copy(); useCustomMap = true; menuOpen = true; page = Page.Main; editorStroke = false; cursor.Set(CursorIntent.Normal); Feedback(AudioCue.Interface, Localization.T("Menu")); }

        void ResumeEditor()
        { menuOpen = false; page = Page.Main; editorStroke = false; UpdateWorldViewport(true); Feedback(AudioCue.Interface, Localization.T("Pokračovat v editoru")); }

        /// <summary>
        /// Validates the document for two players and stamps both version fields. It pretty-prints
        /// the JSON only when compression is off and writes it under a name the codec may adjust.
        /// Any exception becomes a notification and leaves editorDirty set.
        /// </summary>
        void SaveMap()
        {
            try
            {
                editMap.Validate(false, 2);
                editMap.EditorVersion = Rules.Version;
                editMap.GameVersion = Rules.Version;
                string json = JsonUtility.ToJson(editMap, !compressMaps);
                string fileName = MapFileCodec.FileName(mapFile, compressMaps);
                byte[] data = MapFileCodec.Encode(json, compressMaps);
                mapFile = fileName;
                Directory.CreateDirectory(MapDirectory);
                string path = Path.Combine(MapDirectory, fileName);
                File.WriteAllBytes(path, data);
                notification = Localization.T("Uloženo: ") + path;
                selectedMap = editMap.Copy(); useCustomMap = true; editorDirty = false; Feedback(AudioCue.Ready, Localization.T("Mapa uložena"));
            }
            catch (Exception error) { notification = Localization.T(error.Message); Feedback(AudioCue.Error, notification); }
        }

        /// <summary>
        /// Receives map text, decodes and validates it, and reports failures as notifications
        /// instead of throwing. With unsaved edits it asks before replacing them, and the accepting
        /// action snapshots the old map so the load can be undone.
        /// </summary>
        public void OnMapUpload(string text)
        {
            MapDocument loaded;
            try
            {
                loaded = JsonUtility.FromJson<MapDocument>(MapFileCodec.DecodeUpload(text));
                loaded.Validate(false, 2);
                Action accept = () => { RememberMap(); editMap = loaded; selectedMap = loaded.Copy(); useCustomMap = true; editorDirty = false; RefreshEditor(); Feedback(AudioCue.Ready, Localization.T("Mapa načtena")); };
                if (editorDirty) Confirm(Localization.T("Načíst mapu a nahradit současné úpravy?"), accept, "Pokračovat", "Zrušit"); else accept();
            }
            catch (Exception e) { notification = Localization.T("Mapu nelze načíst: ") + Localization.T(e.Message); Feedback(AudioCue.Error, notification); }
        }

        /// <summary>
        /// Rejects files over the codec's size limit before reading them; that exception reaches
        /// the caller. Otherwise the decoded text takes the upload path.
        /// </summary>
        void LoadMapFile(string path)
        {
            if (new FileInfo(path).Length > MapFileCodec.MaximumBytes) throw new InvalidDataException(Localization.T("Mapa je příliš velká."));
            OnMapUpload(MapFileCodec.Decode(File.ReadAllBytes(path)));
        }
    }
}
