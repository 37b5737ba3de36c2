/*
 * Draws the map editor as an IMGUI sidebar with an overlay over the visible map, and also holds
 * helpers for the main menu. DrawEditor runs in every GUI pass. It first calls DrawEditorOverlay,
 * which draws only on Repaint, and then lays out the panel, using EditorGrid and
 * DrawTerrainPalette for the pickers that belong to each tool. Changes to the map's structure
 * (cliff mode, height layers, replacing the whole map) call RememberMap before they change
 * anything, then set editorDirty, and some also call RefreshEditor. Text fields only set
 * editorDirty. The menu half builds its GUIStyles once and works out the labels shown for the
 * chosen map.
 */
using Strategy.Core;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Strategy.Client
{
    public sealed partial class StrategyGameBehaviour
    {
        /// <summary>
        /// Called in every IMGUI event, so the layout calls below must stay in the same order from
        /// pass to pass. The sidebar width is min(300, 38% of the screen width); on a 640 px screen
        /// that gives 243.2 px.
        /// </summary>
        private void DrawEditor()
        {
            // DrawEditorOverlay repeats this same formula to offset its group, so the two must
            // stay in sync or the outlines shift against the map.
            float sidebar = Mathf.Min(300f, Screen.width * 0.38f);
            var area = new Rect(0, 0, sidebar, Screen.height);
            uiRects.Add(area);
            // Called before BeginArea, so the overlay lies outside the sidebar area and its
            // clipping and sits in its own group to the right.
            DrawEditorOverlay();
            GUILayout.BeginArea(area, panel);
            editorScroll = GUILayout.BeginScrollView(editorScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            // Takes away the panel padding and 28 px of room for the vertical scrollbar.
            editorContentWidth = sidebar - panel.padding.horizontal - 28f;
            // The three styles are made lazily together on first use, because GUI.skin is only
            // available inside OnGUI.
            if (editorToggle == null)
            {
                editorToggle = new GUIStyle(GUI.skin.toggle) { wordWrap = true };
                terrainLabel = new GUIStyle(small) { fontSize = 11, wordWrap = true, padding = new RectOffset(0, 0, 0, 0) };
                editorButton = new GUIStyle(button) { wordWrap = true, fontSize = 12, padding = new RectOffset(6, 6, 6, 6) };
            }

            GUILayout.BeginVertical(GUILayout.Width(editorContentWidth));
            GUILayout.Label(Localization.T("EDITOR MAP"), subtitle);
            string name = UiTextField(editMap.Name, 80, GUILayout.Width(editorContentWidth));
            // Assigned only when the text differs, so editorDirty marks real edits and not every
            // frame.
            if (name != editMap.Name) { editMap.Name = name; editorDirty = true; }
            bool metadata = UiToggle(editorMetadataExpanded, Localization.T("Volitelná metadata"), editorToggle, GUILayout.Width(editorContentWidth));
            // Expanding or collapsing the metadata is UI state only, so it does not mark the map
            // dirty.
            if (metadata != editorMetadataExpanded) editorMetadataExpanded = metadata;
            if (editorMetadataExpanded)
            {
                GUILayout.Label(Localization.T("Autor"), small);
                string author = UiTextField(editMap.Author, 128, GUILayout.Width(editorContentWidth));
                if (author != editMap.Author) { editMap.Author = author; editorDirty = true; }
                GUILayout.Label(Localization.T("Typ mapy (melee / test / scénář…)"), small);
                string mapType = UiTextField(editMap.Type, 64, GUILayout.Width(editorContentWidth));
                if (mapType != editMap.Type) { editMap.Type = mapType; editorDirty = true; }
                GUILayout.Label(Localization.T("Popis"), small);
                // The description is capped at 4096 characters in a text area of fixed 60 px
                // height.
                string mapDescription = GUILayout.TextArea(editMap.Description, 4096, GUILayout.Height(60f), GUILayout.Width(editorContentWidth));
                if (mapDescription != editMap.Description) { editMap.Description = mapDescription; editorDirty = true; }
                GUILayout.Label(Localization.T("Formát ") + editMap.FormatVersion + " · editor " + editMap.EditorVersion + Localization.T(" · hra ") + editMap.GameVersion, small);
            }

            GUILayout.Label(editMap.Width + " × " + editMap.Height + " · " + editMap.HeightLevels + Localization.T(" výškových vrstev") + (editorDirty ? Localization.T(" · neuloženo") : ""), small);
            bool newDiagonalCliffs = UiToggle(editMap.DiagonalCliffs, Localization.T("Diagonální cliffy a odstup za hranou"), editorToggle, GUILayout.Width(editorContentWidth));
            // The snapshot is taken before the flag changes, so an undo restores the old value;
            // RefreshEditor runs afterwards so the view rebuilds with the new cliff mode.
            if (newDiagonalCliffs != editMap.DiagonalCliffs) { RememberMap(); editMap.DiagonalCliffs = newDiagonalCliffs; editorDirty = true; RefreshEditor(); }

            // The enum is round-tripped through the grid index, so the order of toolNames must
            // match the MapTool values.
            mapTool = (MapTool)EditorGrid((int)mapTool, toolNames, 2);
            if (mapTool == MapTool.Terrain) DrawTerrainPalette();
            if (mapTool == MapTool.Prop)
            {
                propChoice = EditorGrid(propChoice, MapTypes.PropNames, 2);
                // propRotation stores the index 0–3, not degrees.
                propRotation = EditorGrid(propRotation, new[] { "0°", "90°", "180°", "270°" }, 4);
                propBlocking = UiToggle(propBlocking, Localization.T("Blokuje průchod"), editorToggle, GUILayout.Width(editorContentWidth));
            }
            if (mapTool == MapTool.Height)
            {
                // Height is limited to the existing layers, 0 to HeightLevels−1, and rounded to a
                // whole level.
                editHeight = Mathf.RoundToInt(UiSlider(editHeight, 0f, editMap.HeightLevels - 1));
                GUILayout.Label(Localization.T("") + editHeight, body);

                // Once there are 8 layers, the && stops UiButton from being called, so the button
                // disappears and the layer count tops out at 8.
                if (editMap.HeightLevels < 8 &&
                    UiButton(Localization.T("Přidat výškovou vrstvu"), editorButton, GUILayout.Width(editorContentWidth)))
                {
                    RememberMap();
                    editMap.HeightLevels++;
                    editorDirty = true;
                }
            }
            // The upper bound is min(15, Starts.Count), so the slot can be one past the existing
            // starts. With 2 starts it ranges over 0–2, shown as player 1–3, and there are never
            // more than 16 slots.
            if (mapTool == MapTool.Start) { startSlot = Mathf.RoundToInt(UiSlider(startSlot, 0f, Math.Min(15, editMap.Starts.Count))); GUILayout.Label(Localization.T("Start hráče ") + (startSlot + 1), body); }
            if (mapTool == MapTool.Gas || mapTool == MapTool.Minerals)
            {
                // Snaps to multiples of 100 between 100 and 20000. For example, a slider value of
                // 1234 becomes 12.34, rounds to 12, and gives 1200.
                resourceAmount = Mathf.RoundToInt(UiSlider(resourceAmount, 100f, 20000f) / 100f) * 100;
                GUILayout.Label(Localization.T("Zásoba: ") + resourceAmount, body);
            }
            // A radius of 0–4 gives square brushes of side 2r+1, from 1 × 1 up to 9 × 9.
            brushRadius = Mathf.RoundToInt(UiSlider(brushRadius, 0f, 4f));
            GUILayout.Label(Localization.T("Štětec: ") + (brushRadius * 2 + 1) + " × " + (brushRadius * 2 + 1), small);
            showPassability = UiToggle(showPassability, Localization.T("Zobrazit neprůchodná místa a cliffy"), editorToggle, GUILayout.Width(editorContentWidth));

            GUILayout.BeginHorizontal();
            // Each button takes half the width less a 4 px gap; "Zpět" calls History(false) and
            // "Znovu" calls History(true).
            if (UiButton(Localization.T("Zpět"), editorButton, GUILayout.Width((editorContentWidth - 4f) / 2f))) History(false);
            if (UiButton(Localization.T("Znovu"), editorButton, GUILayout.Width((editorContentWidth - 4f) / 2f))) History(true);
            GUILayout.EndHorizontal();
            GUILayout.Label(Localization.T("LMB kreslí · RMB maže objekty / rampy / blokování. Šipky posouvají, kolečko přibližuje. Ctrl+S / Z / Y."), small);
            mapFile = UiTextField(mapFile, 260, GUILayout.Width(editorContentWidth));
            bool newCompression = UiToggle(compressMaps, Localization.T("Komprimovat mapy (gzip)"), editorToggle, GUILayout.Width(editorContentWidth));
            // The preference is written and saved at once under this key, so it lasts between
            // sessions.
            if (newCompression != compressMaps) { compressMaps = newCompression; PlayerPrefs.SetInt("Strategy.CompressMaps", compressMaps ? 1 : 0); PlayerPrefs.Save(); }
            if (UiButton(Localization.T("Uložit mapu"), editorButton, GUILayout.Width(editorContentWidth))) SaveMap();
            GUILayout.Label(MapDirectory, small, GUILayout.Width(editorContentWidth));
            if (UiButton(Localization.T("Načíst soubor z pole výše"), editorButton, GUILayout.Width(editorContentWidth)))
            {
                // Relative names are resolved against MapDirectory. Any exception becomes the
                // notification text instead of escaping the GUI pass.
                try { string p = Path.IsPathRooted(mapFile) ? mapFile : Path.Combine(MapDirectory, mapFile); LoadMapFile(p); }
                catch (Exception e) { notification = Localization.T(e.Message); }
            }
            mapScroll = GUILayout.BeginScrollView(mapScroll, GUILayout.Height(100f));
            // Lists files ending in .json or .map.gz, ignoring case. Clicking one puts only its
            // file name in the field, so a later save or load uses the same name.
            if (Directory.Exists(MapDirectory))
                foreach (string path in Directory.GetFiles(MapDirectory).Where(p => p.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".map.gz", StringComparison.OrdinalIgnoreCase)))
                    if (UiButton(Path.GetFileName(path), editorButton, GUILayout.Width(editorContentWidth))) { mapFile = Path.GetFileName(path); try { LoadMapFile(path); } catch (Exception e) { notification = Localization.T(e.Message); } }
            GUILayout.EndScrollView();
            // If Validate throws, no copy is made and no match starts; the message is shown and an
            // error cue plays. If it passes, the custom map is selected and an offline match
            // starts.
            if (UiButton(Localization.T("Ověřit / hrát s boty"), editorButton, GUILayout.Width(editorContentWidth))) { try { editMap.Validate(true, playerCount); selectedMap = editMap.Copy(); useCustomMap = true; StartOffline(); } catch (Exception e) { notification = Localization.T(e.Message); Feedback(AudioCue.Error, notification, null, true); } }
            GUILayout.Label(Localization.T("Rozměry nové mapy"), small);
            GUILayout.BeginHorizontal();
            // These toggles act as radio buttons: clicking a size turns it on, and clicking the
            // one already chosen leaves it chosen.
            foreach (int size in new[] { 32, 64, 96, 128 })
                if (UiToggle(newMapWidth == size, size.ToString())) newMapWidth = size;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach (int size in new[] { 32, 64, 96, 128 })
                if (UiToggle(newMapHeight == size, size.ToString())) newMapHeight = size;
            GUILayout.EndHorizontal();

            // The replacement runs inside the callback given to Confirm, so RememberMap takes its
            // snapshot only at that moment and undo can bring the previous map back.
            if (UiButton(Localization.T("Nová prázdná mapa"), editorButton, GUILayout.Width(editorContentWidth))) Confirm(Localization.T("Nahradit mapu prázdnou mapou?"), () => { RememberMap(); editMap = MapDocument.Blank(playerCount, newMapWidth, newMapHeight); editMap.Name = Localization.T("Nová mapa"); editorDirty = true; RefreshEditor(); }, "Pokračovat", "Zrušit");
            // Besides loading the demo, it sets mapFile so a save goes to that name, and centres
            // the view at (32, 31).
            if (UiButton(Localization.T("Ukázková mapa PBR"), editorButton, GUILayout.Width(editorContentWidth))) Confirm(Localization.T("Nahradit mapu ukázkou všech materiálů?"), () =>
            {
                RememberMap();
                editMap = EnvironmentDemo.Create(playerCount);
                mapFile = "pbr-test.map.json";
                editorDirty = true;
                RefreshEditor();
                view.SetCenter(new Vector2(32f, 31f));
            }, "Pokračovat", "Zrušit");
            // The camera is centred at (64, 64), the middle of the 128 × 128 showcase, and zoomed
            // to an orthographic size of 28.
            if (UiButton(Localization.T("World showcase · nová mapa 128 × 128"), editorButton, GUILayout.Width(editorContentWidth))) Confirm(Localization.T("Nahradit mapu velkou ukázkou se čtyřmi starty?"), () =>
            {
                RememberMap();
                editMap = ShowcaseMap.Create();
                mapFile = ShowcaseMap.FileName;
                editorDirty = true;
                RefreshEditor();
                view.SetCenter(new Vector2(64f, 64f));
                view.Camera.orthographicSize = 28f;
            }, "Pokračovat", "Zrušit");
            if (UiButton(Localization.T("Zpět do menu · Esc"), editorButton, GUILayout.Width(editorContentWidth))) CloseEditor();
            // The last notification stays on screen until something replaces it.
            if (notification != "") GUILayout.Label(notification, small);
            GUILayout.EndVertical();

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
        /// <summary>
        /// Localizes the labels on every call and returns the index picked in the grid. Feedback
        /// plays only when that index differs from current, using the localized label.
        /// </summary>
        private int EditorGrid(int current, string[] labels, int columns)
        {
            var localized = new string[labels.Length];
            for (int i = 0; i < labels.Length; i++) localized[i] = Localization.T(labels[i]);
            int result = GUILayout.SelectionGrid(current, localized, columns, editorButton, GUILayout.Width(editorContentWidth));
            if (result != current) Feedback(AudioCue.Interface, localized[result], null, true);
            return result;
        }
        private void DrawTerrainPalette()
        {
            // Loaded once, falling back to the terrain albedo texture when the preview texture is
            // not found.
            if (terrainPreviews == null) terrainPreviews = Resources.Load<Texture2D>("Environment/EditorTerrainPreviews") ?? Resources.Load<Texture2D>("Environment/TerrainAlbedo");
            // Reserves a grid of three columns with rows 86 px high; the row count is ceil(count /
            // 3), so 7 terrains take 3 rows, or 258 px.
            Rect area = GUILayoutUtility.GetRect(editorContentWidth, Mathf.Ceil(MapTypes.TerrainNames.Length / 3f) * 86f, GUILayout.Width(editorContentWidth), GUILayout.ExpandWidth(false));
            float width = area.width / 3f;
            for (int i = 0; i < MapTypes.TerrainNames.Length; i++)
            {
                // Cells fill row by row: for i = 4 that is column 1, row 1. Each cell is 3 px
                // smaller than its slot, which leaves a gap.
                Rect rect = new Rect(area.x + i % 3 * width, area.y + i / 3 * 86f, width - 3f, 83f);
                string name = Localization.T(MapTypes.TerrainNames[i]);
                Color old = GUI.backgroundColor;
                // The tint is set only for the selected cell and put back right after its button,
                // so the other buttons are not tinted.
                if (i == terrainChoice) GUI.backgroundColor = new Color(.30f, .85f, .72f);
                // The button has no text and uses the terrain name as its tooltip. Clicking the
                // cell that is already selected plays no feedback.
                if (GUI.Button(rect, new GUIContent("", name), button) && terrainChoice != i) { terrainChoice = i; Feedback(AudioCue.Interface, name, null, true); }
                GUI.backgroundColor = old;
                // The preview is read from a 4 × 4 atlas counted from the top left: column i % 4
                // and row 3 − i / 4 in UV space. For example, i = 5 gives u 0.25 and v 0.5.
                GUI.DrawTextureWithTexCoords(new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 35f),
                    terrainPreviews, new Rect(i % 4 * .25f, (3 - i / 4) * .25f, .25f, .25f));
                GUI.Label(new Rect(rect.x + 2f, rect.yMax - 32f, rect.width - 4f, 30f), name, terrainLabel);
            }
        }
        /// <summary>
        /// Draws only on Repaint. Inside the group, GUI x equals screen x minus the sidebar width
        /// and GUI y is screen height minus screen y, because GUI y runs downward.
        /// </summary>
        private void DrawEditorOverlay()
        {
            if (Event.current.type != EventType.Repaint) return;
            float sidebar = Mathf.Min(300f, Screen.width * 0.38f);
            GUI.BeginGroup(new Rect(sidebar, 0f, Screen.width - sidebar, Screen.height));
            var map = editorState.Map;
            var clip = new Rect(2f, 2f, Screen.width - sidebar - 4f, Screen.height - 4f);
            // Outlines a rectangle through five corners: (0,0), (w,0), (w,h), (0,h) and back to
            // (0,0). Integer division centres it, so a width of 1 covers just the cell and a width
            // of 3 spans from x−1 to x+2. Each corner is raised 0.1 above the terrain at that
            // spot.
            void Outline(int cellX, int cellY, int width, int height, Color color)
            {
                Vector2 previous = default;
                for (int step = 0; step < 5; step++)
                {
                    float x = cellX - width / 2 + (step == 1 || step == 2 ? width : 0);
                    float y = cellY - height / 2 + (step >= 2 && step <= 3 ? height : 0);
                    Vector3 point = view.Camera.WorldToScreenPoint(new Vector3(x, TerrainWorld.HeightAt(map, x + .01f, y + .01f) + .1f, y));
                    Vector2 next = new Vector2(point.x - sidebar, Screen.height - point.y);
                    Vector2 lineFrom = previous, lineTo = next;
                    // Step 0 only sets the starting point. Each later segment is clipped to the
                    // inset view before it is drawn.
                    if (step > 0 && ClipEditorLine(clip, ref lineFrom, ref lineTo)) StrategyView.GuiLine(lineFrom, lineTo, color, 1.3f);
                    previous = next;
                }
            }
            // Estimates the visible cells by casting the four viewport corners onto the y = 0
            // plane and taking their bounding box. A ray that misses the plane is skipped.
            Vector2 min = new Vector2(map.Width, map.Height), max = Vector2.zero;
            var surface = new Plane(Vector3.up, Vector3.zero);
            for (int corner = 0; corner < 4; corner++)
            {
                Ray ray = view.ViewportRay(corner % 2, corner / 2);
                if (surface.Raycast(ray, out float distance)) { var point = ray.GetPoint(distance); min = Vector2.Min(min, new Vector2(point.x, point.z)); max = Vector2.Max(max, new Vector2(point.x, point.z)); }
            }
            // Widens the bounds to cover high terrain that a tilted camera shifts on screen. The
            // margin is the tallest terrain height divided by |forward.y| (floored at 0.1), plus 2
            // cells. If the tallest height is 3 and forward.y is −0.5, the margin is 8 cells.
            float lift = map.HeightLevels * TerrainWorld.LevelHeight / Mathf.Max(.1f, Mathf.Abs(view.Camera.transform.forward.y)) + 2f;
            int minX = Mathf.Clamp(Mathf.FloorToInt(min.x - lift), 0, map.Width - 1), maxX = Mathf.Clamp(Mathf.CeilToInt(max.x + lift), 0, map.Width - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(min.y - lift), 0, map.Height - 1), maxY = Mathf.Clamp(Mathf.CeilToInt(max.y + lift), 0, map.Height - 1);
            if (showPassability)
                for (int y = minY; y <= maxY; y++)
                    for (int x = minX; x <= maxX; x++)
                    {
                        int i = map.Index(x, y);
                        // A cell counts as a cliff when its right or lower neighbour has a
                        // different elevation and neither cell is a ramp, since && binds tighter
                        // than ||. The x + 1 check keeps index i + 1 from wrapping to the next
                        // row.
                        bool cliff = x + 1 < map.Width && map.Elevation[i] != map.Elevation[i + 1] && !map.Ramps[i] && !map.Ramps[i + 1] ||
                                     y + 1 < map.Height && map.Elevation[i] != map.Elevation[i + map.Width] && !map.Ramps[i] && !map.Ramps[i + map.Width];
                        // Impassable cells and cliffs are drawn orange; failing that, ramps are
                        // drawn green.
                        if (map.Impassable[i] | cliff) Outline(x, y, 1, 1, new Color(1f, .4f, .22f, .45f)); else if (map.Ramps[i]) Outline(x, y, 1, 1, new Color(.35f, 1f, .6f, .7f));
                    }
            for (int i = 0; i < editMap.Starts.Count; i++)
            {
                var start = editMap.Starts[i];
                // Start colours cycle through the palette by modulo. The 3 × 3 outline is centred
                // on the start cell.
                Outline(start.X, start.Y, 3, 3, StrategyView.PlayerColors[i % StrategyView.PlayerColors.Length]);
                Vector3 point = view.Camera.WorldToScreenPoint(new Vector3(start.X + .5f, TerrainWorld.HeightAt(map, start.X + .5f, start.Y + .5f) + .3f, start.Y + .5f));
                GUI.Label(new Rect(point.x - sidebar - 45f, Screen.height - point.y - 24f, 90f, 24f), "Start " + (i + 1), body);
            }
            // The brush preview is hidden while the pointer is over UI. For props, the prop's
            // footprint replaces the brush size.
            if (!OverUi(Input.mousePosition))
            {
                Vector2 cursor = view.GroundPoint(Input.mousePosition);
                int previewWidth = brushRadius * 2 + 1, previewHeight = previewWidth;
                if (mapTool == MapTool.Prop) MapTypes.Footprint(new MapProp { Kind = (PropKind)propChoice, Rotation = propRotation }, out previewWidth, out previewHeight);
                Outline((int)cursor.x, (int)cursor.y, previewWidth, previewHeight, Color.cyan);
            }
            GUI.EndGroup();
        }
        /// <summary>
        /// Parametric line clipping: points are from + t·direction for t in [0, 1], and each edge
        /// of the bounds narrows [enter, leave]. If from is (−10, 5), to is (10, 5) and xMin is 0,
        /// the left edge gives enter = 0.5, so from becomes (0, 5). Returns false, leaving the
        /// points as they were, when the segment lies fully outside.
        /// </summary>
        private static bool ClipEditorLine(Rect bounds, ref Vector2 from, ref Vector2 to)
        {
            Vector2 origin = from, direction = to - from;
            float enter = 0f, leave = 1f;
            bool Edge(float component, float distance)
            {
                // A segment that runs parallel to this edge is kept only if its start is on the
                // inner side.
                if (Mathf.Abs(component) < .00001f) return distance >= 0f;
                float moment = distance / component;
                if (component < 0f) { if (moment > leave) return false; enter = Mathf.Max(enter, moment); }
                else { if (moment < enter) return false; leave = Mathf.Min(leave, moment); }
                return true;
            }
            if (!Edge(-direction.x, from.x - bounds.xMin) || !Edge(direction.x, bounds.xMax - from.x) ||
                !Edge(-direction.y, from.y - bounds.yMin) || !Edge(direction.y, bounds.yMax - from.y)) return false;
            from = origin + direction * enter;
            to = origin + direction * leave;
            return true;
        }
        /// <summary>
        /// MenuWidth is min(900, W − 40) − 40. A screen 800 px wide gives exactly 720, so WideMenu
        /// is true; 799 px gives 719, so it is false.
        /// </summary>
        private float MenuWidth { get { return Mathf.Min(900, Screen.width - 40) - 40; } }
        private bool WideMenu { get { return MenuWidth >= 720; } }
        /// <summary>
        /// Builds every menu style once; the menuButton check returns early on later calls. Each
        /// swatch is a 1 × 1 texture kept in menuTextures. The other styles are copied from
        /// menuButton, so it must be set up first.
        /// </summary>
        private void MenuStyles()
        {
            Texture2D Swatch(Color color)
            {
                var texture = new Texture2D(1, 1); texture.SetPixel(0, 0, color); texture.Apply(); menuTextures.Add(texture); return texture;
            }
            if (menuButton != null) return;
            var normal = Swatch(new Color(.10f, .14f, .19f));
            var hover = Swatch(new Color(.16f, .22f, .28f));
            var selected = Swatch(new Color(.12f, .35f, .39f));
            var active = Swatch(new Color(.10f, .40f, .45f));
            menuButton = new GUIStyle(button)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                richText = true,
                margin = new RectOffset(0, 0, 3, 3),
                padding = new RectOffset(16, 16, 10, 10),
            };
            menuButton.normal.background = normal; menuButton.hover.background = hover; menuButton.active.background = selected;
            menuButton.normal.textColor = menuButton.hover.textColor = menuButton.active.textColor = new Color(.89f, .94f, .97f);
            menuButton.focused.background = hover;
            menuPrimary = new GUIStyle(menuButton) { fontSize = 18, fontStyle = FontStyle.Bold };
            menuPrimary.normal.background = active; menuPrimary.hover.background = selected;
            menuChoice = new GUIStyle(menuButton) { alignment = TextAnchor.MiddleCenter };
            // The "on" states take effect when a menuChoice is drawn as an active toggle or
            // selection.
            menuChoice.onNormal.background = selected; menuChoice.onHover.background = active;
            menuChoice.onActive.background = menuChoice.onFocused.background = selected;
            menuChoice.onNormal.textColor = menuChoice.onHover.textColor = menuChoice.onActive.textColor = Color.white;
            menuCompact = new GUIStyle(menuChoice) { fontSize = 14, wordWrap = false, padding = new RectOffset(8, 8, 3, 3) };
            menuCard = new GUIStyle(panel){padding=new RectOffset(18,18,16,16),margin=new RectOffset(0,0,0,0)}; menuCard.normal.background=Swatch(new Color(.07f,.105f,.15f));
            menuLabel = new GUIStyle(body) { fontSize = 16, margin = new RectOffset(0, 0, 3, 3) };
            menuCaption = new GUIStyle(small) { fontSize = 12, margin = new RectOffset(0, 0, 3, 3) };
            menuCaption.normal.textColor = new Color(.59f, .69f, .76f);
        }
        private void RememberCustomMenuMap()
        {
            // Keeps the selected map as the custom menu choice unless it is null or the same
            // object as the showcase menu map.
            if (selectedMap != null && selectedMap != showcaseMenuMap) { customMenuMap = selectedMap; customMenuMapFile = mapFile; }
        }
        /// <summary>
        /// Without a custom map, the name and size fall back to the built-in map chosen by
        /// fourFrontiers.
        /// </summary>
        private string MenuMapName { get { return useCustomMap && selectedMap != null ? selectedMap.Name : (fourFrontiers ? "Four Frontiers" : "Terraces"); } }
        private string MenuMapSize { get { return useCustomMap && selectedMap != null ? selectedMap.Width + " × " + selectedMap.Height : (fourFrontiers ? "64 × 64" : "48 × 48"); } }
        private void DrawMatchSummary()
        {
            GUILayout.Label(MenuMapName + " · " + MenuMapSize, body);
            GUILayout.Label(Localization.T(Catalog.FactionName(faction)) + " · " + playerCount + Localization.T(" hráči"), small);
        }
        /// <summary>
        /// Records the page to return to and resets the setup scroll before switching pages.
        /// </summary>
        private void OpenMatchSetup(Page returnTo = Page.Main) { setupReturn = returnTo; setupScroll = Vector2.zero; page = Page.Setup; }
        /// <summary>
        /// Builds a two-line rich-text label, with the description smaller and tinted. It depends
        /// on richText being enabled in the style that draws it.
        /// </summary>
        private static string MenuAction(string heading, string description) { return Localization.T(heading) + "\n<size=12><color=#B6CFD6>" + Localization.T(description) + "</color></size>"; }
    }
}
