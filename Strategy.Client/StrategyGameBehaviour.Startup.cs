/*
 * Bootstraps the strategy game client and, when started with --smoke, runs self-checks against a
 * live offline match. Bootstrap adds the component after the first scene loads. Awake then sets
 * frame pacing, localization, hotkeys, the view and stored settings, and reads command-line flags
 * that pick maps and checks. In smoke mode it starts an offline session first, because every Check
 * and Prepare method reads session.Game and changes the shared simulation, view, selection, groups
 * and perspective. Each check throws on a mismatch or logs one STRATEGY_* line. The remaining
 * methods handle control-group hotkeys, same-type click selection and the fading minimap command
 * marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public sealed partial class StrategyGameBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads and adds the component only when no instance
        /// exists, so a scene that already holds one is not given a second.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (FindAnyObjectByType<StrategyGameBehaviour>() == null)
                new GameObject("StrategyGame").AddComponent<StrategyGameBehaviour>();
        }

        /// <summary>
        /// Adds one owner-1 entity of definition 11 and three of definitions 4, 14 and 24 at cell
        /// centres, then kills all four. The first draw lets the view see them alive before the
        /// step turns zero Hp into deaths. The second draw must then report four remains and three
        /// destruction effects.
        /// </summary>
        private void CheckRemainsSmoke()
        {
            var game = session.Game.Simulation;
            var flattened = game.AddEntity(1, 11, 14 * Coordinates.Unit + Coordinates.Half, 12 * Coordinates.Unit + Coordinates.Half);
            // Index 0, 1 and 2 give definitions 4, 14 and 24 at cells x = 18, 22 and 26 on row 12.
            // Half moves each point into the middle of its cell.
            var factionCorpses = Enumerable.Range(0, 3)
                .Select(index => game.AddEntity(1, 4 + index * 10, (18 + index * 4) * Coordinates.Unit + Coordinates.Half, 12 * Coordinates.Unit + Coordinates.Half))
                .ToArray();
            view.Draw(game.State, -1, selection, 1, false, null);
            flattened.Hp = 0;
            foreach (var corpse in factionCorpses) corpse.Hp = 0;
            game.Step();
            view.Draw(game.State, -1, selection, 1, false, null);
            if (view.ActiveRemains != 4 || view.ActiveDestructions != 3) throw new Exception("Real deaths did not leave remains and three faction destruction effects.");
            Debug.Log("STRATEGY_REMAINS_SMOKE actualDeath=true corpseCount=4 factionDestructions=3");
        }

        /// <summary>
        /// Saves a set of distinct values, overwrites them in memory, reloads and compares the
        /// results. The finally block puts each touched PlayerPrefs key back as it was, or deletes
        /// it if it was absent.
        /// </summary>
        private void CheckPreferencesSmoke()
        {
            string[] keys = { "Strategy.Preferences.v1", "Strategy.Name", "Strategy.Relay", "Strategy.AudioVolume" };
            var oldValues = new Dictionary<string, string>();
            foreach (string key in keys) if (PlayerPrefs.HasKey(key)) oldValues[key] = PlayerPrefs.GetString(key);
            // The volume key holds a float, so its presence and value are kept apart from the
            // string snapshot. GetFloat gives 0 for a missing key, and the flag decides whether
            // that value is ever written back.
            bool oldVolume = PlayerPrefs.HasKey(keys[3]);
            float oldVolumeValue = PlayerPrefs.GetFloat(keys[3]);
            try
            {
                // smoke stays false until the finally block sets it back to true. This matches
                // Awake, which calls LoadPreferences only outside smoke mode.
                smoke = false;
                botAttacks = true;
                desiredRate = 24;
                desiredDelay = 5;
                automatic = true;
                faction = Faction.Mire;
                playerCount = 4;
                fourFrontiers = false;
                useCustomMap = false;
                view.RemainsSeconds = 47;
                view.StainSeconds = 19;
                view.Audio.Volume = .37f;
                showQuickHelp = true;
                playerName = "Preference test";
                edgeScroll = false;
                invertMouseDrag = true;
                SavePreferences(true);
                // Every saved field gets a different value here, so a passing comparison can only
                // come from the stored data.
                desiredRate = 8;
                desiredDelay = 1;
                automatic = false;
                faction = Faction.Aegis;
                playerCount = 2;
                view.RemainsSeconds = view.StainSeconds = view.Audio.Volume = 0;
                showQuickHelp = false;
                playerName = "";
                LoadPreferences();
                if (desiredRate != 24 || desiredDelay != 5 || !automatic || faction != Faction.Mire || playerCount != 4 || useCustomMap || fourFrontiers || view.RemainsSeconds != 47 || view.StainSeconds != 19 || Mathf.Abs(view.Audio.Volume - .37f) > .001f || !showQuickHelp || playerName != "Preference test") throw new Exception("Saved preferences did not survive reloading.");
                // botAttacks is flipped after the save, so the reload must bring true back.
                // SelectedSetup must then build no bot player that has NoAttacks set.
                botAttacks = false;
                LoadPreferences();
                if (!botAttacks || SelectedSetup().Players.Any(player => player.IsBot && player.NoAttacks)) throw new Exception("AI attack preference did not survive reloading or setup construction.");
                Debug.Log("STRATEGY_PREFERENCES_SMOKE saved=true reloaded=true match=true network=true audio=true durations=true botAttacks=true");
                // Both camera flags are set opposite to the saved values, so the reload must
                // restore false and true.
                edgeScroll = true;
                invertMouseDrag = false;
                LoadPreferences();
                if (edgeScroll || !invertMouseDrag) throw new Exception("Camera settings did not survive reloading.");
                // Replaces the stored preferences with a document that holds only Version 1. Every
                // field it lacks must then fall back: bots become passive, edge scrolling turns on
                // and drag inversion turns off.
                PlayerPrefs.SetString(keys[0], "{\"Version\":1}");
                LoadPreferences();
                if (botAttacks || SelectedSetup().Players.Any(player => player.IsBot && !player.NoAttacks)) throw new Exception("Missing AI preference did not default to no attacks.");
                Debug.Log("STRATEGY_PASSIVE_BOT_PREFERENCES_SMOKE default=true saved=true setup=true legacyPreferences=true");
                if (!edgeScroll || invertMouseDrag) throw new Exception("Old camera preferences did not migrate to the defaults.");
                Debug.Log("STRATEGY_CAMERA_PREFERENCES_SMOKE invertedDrag=true edgeDisabled=true oldPreferencesMigrated=true");
            }
            finally
            {
                // Strings are restored first and the float after them, so the volume key ends up
                // with its float value. Save flushes the writes to disk.
                smoke = true;
                foreach (string key in keys)
                    if (oldValues.TryGetValue(key, out string value)) PlayerPrefs.SetString(key, value);
                    else PlayerPrefs.DeleteKey(key);
                if (oldVolume) PlayerPrefs.SetFloat(keys[3], oldVolumeValue); else PlayerPrefs.DeleteKey(keys[3]);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Checks edge panning and mouse-drag inversion on a 1360×840 virtual screen. The centre is
        /// reset before each pan, so the expected centre is always the start point plus the pan
        /// vector. A match within a squared error of 0.0001 passes.
        /// </summary>
        private void CheckCameraSmoke()
        {
            var oldCenter = view.Center;
            var screenSize = new Vector2(1360, 840);
            var center = new Vector2(session.Game.Simulation.State.Map.Width * .5f, session.Game.Simulation.State.Map.Height * .5f);
            // The four pixel corners of the screen, where EdgeDirection must return a diagonal
            // whose pan moves the camera by exactly twice the vector.
            foreach (var corner in new[] { new Vector2(0, 0), new Vector2(1359, 0), new Vector2(0, 839), new Vector2(1359, 839) })
            {
                view.SetCenter(center);
                var direction = CameraNavigation.EdgeDirection(corner, screenSize, true, true, false);
                view.Pan(direction * 2);
                if ((view.Center - center - direction * 2).sqrMagnitude > .0001f) throw new Exception("Camera did not pan diagonally at a corner.");
            }
            view.SetCenter(center);
            view.Pan(CameraNavigation.DragDelta(Vector2.right, false));
            var normalMove = view.Center - center;
            view.SetCenter(center);
            view.Pan(CameraNavigation.DragDelta(Vector2.right, true));
            // Passes only when the inverted move equals the negated normal move, that is when new
            // centre minus centre plus normalMove is about zero.
            if ((view.Center - center + normalMove).sqrMagnitude > .0001f) throw new Exception("Inverted mouse drag did not reverse camera motion.");
            view.SetCenter(oldCenter);
            Debug.Log("STRATEGY_CAMERA_SMOKE corners=4 diagonalSpeed=true invertedDrag=true");
        }

        /// <summary>
        /// Places owner-0 units near the map centre, one unit to the right and one far off at cell
        /// (1,1), plus an owner-1 unit one unit up. Ctrl-click must select only visible owned units
        /// of the same type inside the viewport.
        /// </summary>
        private void CheckControlsSmoke()
        {
            var game = session.Game.Simulation;
            var map = game.State.Map;
            var center = new Vector2(map.Width * .5f, map.Height * .5f);
            var oldCenter = view.Center;
            int oldPerspective = perspective;
            var oldSelection = selection.ToArray();
            // The centre in cells is scaled by Unit into fixed-point coordinates and then
            // truncated to int.
            var first = game.AddEntity(0, 1, (int)(center.x * Coordinates.Unit), (int)(center.y * Coordinates.Unit));
            var second = game.AddEntity(0, 1, first.X + Coordinates.Unit, first.Y);
            var enemy = game.AddEntity(1, 1, first.X, first.Y + Coordinates.Unit);
            var farAway = game.AddEntity(0, 1, Coordinates.Unit, Coordinates.Unit);
            perspective = -1;
            view.SetCenter(center);
            selection.Clear();
            SelectClickedType(first.Id, Vector2.zero, true, false);
            if (!selection.Contains(first.Id) || !selection.Contains(second.Id) || selection.Contains(enemy.Id) || selection.Contains(farAway.Id)) throw new Exception("Ctrl click did not select only same-type owned units in the visible viewport.");
            var firstBuilding = game.AddEntity(0, 4, first.X, first.Y + 2 * Coordinates.Unit);
            var secondBuilding = game.AddEntity(0, 4, first.X + 3 * Coordinates.Unit, first.Y + 2 * Coordinates.Unit);
            selection.Clear();
            SelectClickedType(firstBuilding.Id, Vector2.zero, true, false);
            if (!selection.Contains(firstBuilding.Id) || !selection.Contains(secondBuilding.Id)) throw new Exception("Ctrl click did not select same-type buildings.");

            // Ctrl stores {first} in group 1. Shift then appends {second, enemy}, but
            // HandleGroupHotkey drops the enemy as not owned, so recalling the group must give
            // first and second.
            selection.Clear();
            selection.Add(first.Id);
            HandleGroupHotkey(1, true, false);
            selection.Clear();
            selection.Add(second.Id);
            selection.Add(enemy.Id);
            HandleGroupHotkey(1, false, true);
            HandleGroupHotkey(1, false, false);
            if (selection.Count != 2 || !selection.Contains(first.Id) || !selection.Contains(second.Id)) throw new Exception("Shift number did not append the current selection to the group.");
            selection.Clear();
            selection.Add(second.Id);
            HandleGroupHotkey(1, true, false);
            HandleGroupHotkey(1, false, false);
            if (selection.Count != 1 || selection[0] != second.Id) throw new Exception("Ctrl number did not replace the group.");
            // Shift on the unused group 2 must create it from the current selection rather than
            // ignore the key.
            selection.Clear();
            selection.Add(first.Id);
            HandleGroupHotkey(2, false, true);
            HandleGroupHotkey(2, false, false);
            if (selection.Count != 1 || selection[0] != first.Id) throw new Exception("Shift number did not create an empty group.");

            // A point three cells diagonally from the centre. A plain command must leave a Move
            // marker there that expires in the future, and the attack flag must turn it into
            // AttackMove.
            var point = center + Vector2.one * 3;
            GroundCommand(point, 0, false, false);
            if (markerKind != CommandKind.Move || commandMarker != point || markerUntil <= Time.realtimeSinceStartupAsDouble) throw new Exception("Minimap move did not set confirmation marker.");
            GroundCommand(point, 0, true, false);
            if (markerKind != CommandKind.AttackMove) throw new Exception("Minimap attack move did not set confirmation marker.");
            // Restores camera, perspective and selection, and replaces groups with a fresh
            // instance. The entities added here stay in the simulation.
            view.SetCenter(oldCenter);
            perspective = oldPerspective;
            selection.Clear();
            selection.AddRange(oldSelection);
            groups = new ControlGroups();
            Debug.Log("STRATEGY_CONTROLS_SMOKE ctrlClickUnits=true ctrlClickBuildings=true outsideViewportExcluded=true enemyExcluded=true shiftAppend=true ctrlReplace=true shiftCreates=true moveMarker=true attackMoveMarker=true");
        }

        /// <summary>
        /// Puts neutral minerals (100) and gas (101) 8 cells east of the centre, with gas 2 rows
        /// higher, and an enemy 7 cells east. Fog is then built by hand as an explored disk of
        /// radius 15 and a visible disk of radius 10. At that first draw both resources and the
        /// enemy lie inside the visible disk, because 8² = 64 &lt; 100.
        /// </summary>
        private void CheckFogSmoke()
        {
            var game = session.Game.Simulation;
            var map = game.State.Map;
            int centerX = map.Width/2, centerY = map.Height/2;
            EntityState resourceMinerals = game.AddEntity(-1, 100, (centerX+8)*Coordinates.Unit+Coordinates.Half, centerY*Coordinates.Unit+Coordinates.Half), resourceGas = game.AddEntity(-1, 101, (centerX+8)*Coordinates.Unit+Coordinates.Half, (centerY+2)*Coordinates.Unit+Coordinates.Half);
            var hiddenEnemy = game.AddEntity(1, 11, (centerX+7)*Coordinates.Unit+Coordinates.Half, centerY*Coordinates.Unit+Coordinates.Half);
            Array.Clear(map.Visible,0,map.Visible.Length);
            Array.Clear(map.Explored,0,map.Explored.Length);
            for(int y=0;y<map.Height;y++) for(int x=0;x<map.Width;x++) { int distance=(x-centerX)*(x-centerX)+(y-centerY)*(y-centerY); if(distance<15*15) map.Explored[map.Index(x,y)]=1; if(distance<10*10) map.Visible[map.Index(x,y)]=1; }
            perspective=0;
            view.SetCenter(new Vector2(centerX,centerY));
            view.Draw(game.State,0,selection,1,false,0);
            // Remembers the amount the view saw while the minerals were visible. The view must
            // keep reporting it after the hidden stock drops by 8.
            int mineralAmount=resourceMinerals.Hp;
            Array.Clear(map.Visible,0,map.Visible.Length);
            // The new visible disk is centred at centerX − 6 with radius 7. The minerals are 14
            // cells from it and the enemy 13, so both fall out of sight.
            for(int y=0;y<map.Height;y++) for(int x=0;x<map.Width;x++) if((x-centerX+6)*(x-centerX+6)+(y-centerY)*(y-centerY)<7*7) map.Visible[map.Index(x,y)]=1;
            resourceMinerals.Hp-=8;
            game.State.Tick++;
            view.Draw(game.State,0,selection,1,false,.5f);
            if(!view.ResourceShown(resourceMinerals.Id) || !view.ResourceShown(resourceGas.Id) || view.KnownResourceAmount(resourceMinerals)!=mineralAmount || StrategyView.Visible(game.State,hiddenEnemy,0)) throw new Exception("Known resources or hidden information leaked through fog.");
            // Removing the unseen minerals must leave them shown, because depletion out of sight
            // must not be revealed until the cell is visible again.
            game.State.Entities.Remove(resourceMinerals);
            game.State.Tick++;
            view.Draw(game.State,0,selection,1,false,.7f);
            if(!view.ResourceShown(resourceMinerals.Id)) throw new Exception("Unseen resource depletion leaked.");
            // Making the minerals' cell visible again must drop the remembered resource now that
            // its absence can be seen.
            map.Visible[map.Index(centerX+8,centerY)]=1;
            game.State.Tick++;
            view.Draw(game.State,0,selection,1,false,.8f);
            if(view.ResourceShown(resourceMinerals.Id)) throw new Exception("Revealed depleted resource stayed visible.");
            // Puts the minerals back with their first amount and hides their cell again before the
            // last draw, then pauses the session.
            game.State.Entities.Add(resourceMinerals);
            resourceMinerals.Hp=mineralAmount;
            map.Visible[map.Index(centerX+8,centerY)]=0;
            game.State.Tick++;
            view.Draw(game.State,0,selection,1,false,1.9f);
            session.Paused=true;
            Debug.Log("STRATEGY_FOG_SMOKE knownMinerals=true knownGas=true hiddenEnemyExcluded=true amountRemembered=true depletionRemembered=true depletionOnReveal=true");
        }

        private static int ClickModifiers()
        {
            return 0;
        }

        /// <summary>
        /// With ctrl or shift, stores only the selected ids whose entity exists and belongs to the
        /// local player; a missing entity gives a null owner and is dropped. Shift is passed as the
        /// append flag. Without modifiers, replaces the selection with the group members that still
        /// exist. It centres the camera when Recall reports so, and gives error feedback if the
        /// group is empty.
        /// </summary>
        private void HandleGroupHotkey(int index, bool ctrl, bool shift)
        {
            if (ctrl || shift)
            {
                groups.Assign(index, selection.Where(id => session.Game.Simulation.Find(id)?.Owner == session.LocalPlayer), shift);
                notification = Localization.T("Skupina ") + index + Localization.T(" uložená.");
                Feedback(AudioCue.Group, notification, null, true);
                return;
            }
            selection.Clear();
            selection.AddRange(groups.Recall(index, id => session.Game.Simulation.Find(id) != null, Time.realtimeSinceStartupAsDouble, out bool centered));
            if (centered) CenterSelection();
            Feedback(selection.Count > 0 ? AudioCue.Select : AudioCue.Error, selection.Count > 0 ? Localization.T("Skupina ") + index + " · " + selection.Count + Localization.T(" objektů") : Localization.T("Skupina ") + index + Localization.T(" je prázdná"), default, true);
        }

        /// <summary>
        /// Registers the click for double-click detection. Ctrl or a double click on an existing
        /// entity, owned locally or any entity during a replay, adds every same-type entity that
        /// passes the filter to the current selection without duplicates. Otherwise a non-zero pick
        /// is toggled off with shift or added when absent.
        /// </summary>
        private void SelectClickedType(int picked, Vector2 screenPoint, bool ctrl, bool shift)
        {
            var game = session.Game.Simulation;
            var selected = game.Find(picked);
            bool doubleClick = selectionClicks.Register(picked, screenPoint, Time.realtimeSinceStartupAsDouble);
            if ((ctrl || doubleClick) && selected != null && (session.IsReplay || selected.Owner == session.LocalPlayer))
            {
                foreach (int id in SelectionClicks.SameType(game.State, selected, e =>
                {
                    // Entities hidden from the current perspective are skipped before any screen
                    // projection.
                    if (!StrategyView.Visible(game.State, e, perspective)) return false;
                    var screen = view.Camera.WorldToScreenPoint(view.Position(e));
                    Rect rectangle = view.WorldViewport;
                    // WorldViewport is in normalized 0–1 units, so its edges are scaled by the
                    // screen size to compare with pixel positions. z > 0 drops points behind the
                    // camera.
                    return screen.z > 0 && screen.x >= rectangle.xMin * Screen.width && screen.x <= rectangle.xMax * Screen.width && screen.y >= rectangle.yMin * Screen.height && screen.y <= rectangle.yMax * Screen.height;
                }))
                    if (!selection.Contains(id)) selection.Add(id);
                notification = Localization.T("Vybráno ") + selection.Count + Localization.T(" objektů stejného typu.");
                return;
            }
            if (picked != 0)
            {
                if (shift && selection.Contains(picked)) selection.Remove(picked);
                else if (!selection.Contains(picked)) selection.Add(picked);
            }
        }

        /// <summary>
        /// Draws nothing once markerUntil has passed. Cell coordinates are scaled into the minimap,
        /// with y flipped because GUI y grows downward.
        /// </summary>
        private void DrawMinimapCommandMarker(Rect mini)
        {
            if (Time.realtimeSinceStartupAsDouble >= markerUntil) return;
            var map = session.Game.Simulation.State.Map;
            var marker = new Vector2(Mathf.Clamp01(commandMarker.x / map.Width) * mini.width, (1 - Mathf.Clamp01(commandMarker.y / map.Height)) * mini.height);
            // progress runs from 0, 1.5 s before expiry, to 1 at expiry. With 0.75 s left it is
            // (−0.75 + 1.5) / 1.5 = 0.5, which gives a radius of 7.5 and alpha 0.5.
            float progress=Mathf.Clamp01((float)((Time.realtimeSinceStartupAsDouble - markerUntil + 1.5) / 1.5));
            float radius=Mathf.Lerp(4,11,progress);
            // Attack and AttackMove draw red-orange, Gather green, and every other kind cyan.
            var color = markerKind == CommandKind.Attack || markerKind == CommandKind.AttackMove ? new Color(1, .30f, .2f) : markerKind == CommandKind.Gather ? Color.green : Color.cyan;
            color.a = 1 - progress;
            // The group makes the marker coordinates relative to the minimap's top-left corner.
            GUI.BeginGroup(mini);
            // Sixteen chords of π/8 each approximate the ring; an 8-pixel cross marks the exact
            // point.
            for (int i = 0; i < 16; i++)
            {
                float angleStart = i * Mathf.PI / 8, angleEnd = (i + 1) * Mathf.PI / 8;
                StrategyView.GuiLine(marker + new Vector2(Mathf.Cos(angleStart), Mathf.Sin(angleStart)) * radius, marker + new Vector2(Mathf.Cos(angleEnd), Mathf.Sin(angleEnd)) * radius, color, 2);
            }
            StrategyView.GuiLine(marker - Vector2.right * 4, marker + Vector2.right * 4, color, 2);
            StrategyView.GuiLine(marker - Vector2.up * 4, marker + Vector2.up * 4, color, 2);
            GUI.EndGroup();
        }

        /// <summary>
        /// A 180-pixel square 12 px from the left, whose bottom edge sits 24 px above the screen
        /// bottom (height − 204 + 180).
        /// </summary>
        private Rect MinimapRect => new Rect(12, Screen.height - 204, 180, 180);

        /// <summary>
        /// Order matters: the view must exist before the volume is written into view.Audio. Map
        /// flags are handled before the smoke block, so the offline session starts on the chosen
        /// map.
        /// </summary>
        private void Awake()
        {
            Application.targetFrameRate = 144;
            QualitySettings.vSyncCount = 0;
            Localization.Initialize();
            hotkeys = HotkeySettings.Load();
            view = new StrategyView();
            // Map compression stays on unless the stored int is 0.
            compressMaps = PlayerPrefs.GetInt("Strategy.CompressMaps",1)!=0;
            view.Audio.Volume = PlayerPrefs.GetFloat("Strategy.AudioVolume", .8f);
            // Maps the three named cues to their messages; any other cue gets the final text.
            view.ImportantFeedback += cue=>Feedback(cue,Localization.T(cue==AudioCue.Victory?"Vítězství":cue==AudioCue.Warning?"Naše jednotky jsou pod útokem":cue==AudioCue.Ready?"Jednotka dokončena":"Zápas skončil"),null,false);
            var notice = Resources.Load<TextAsset>("ThirdPartyNotices");
            licenseText = notice == null ? Localization.T("Licence se nepodařilo načíst.") : notice.text;
            relayUrl = PlayerPrefs.GetString("Strategy.Relay", relayUrl);
            playerName = PlayerPrefs.GetString("Strategy.Name", playerName);
            string[] args = Environment.GetCommandLineArgs();
            // When both language flags are given, Czech is applied last and wins. Likewise,
            // settings wins over quit for --ui-smoke.
            if (args.Contains("--language=en")) Localization.SetChoice(LanguageChoice.English,false);
            if (args.Contains("--language=cs")) Localization.SetChoice(LanguageChoice.Czech,false);
            smoke = args.Contains("--smoke");
            if (args.Contains("--ui-smoke=quit")) uiSmoke="quit";
            if (args.Contains("--ui-smoke=settings")) uiSmoke="settings";
            Application.wantsToQuit += WantsToQuit;
            feedbackSmoke = args.Contains("--feedback-smoke");
            queueSmoke = args.Contains("--queue-smoke");
            confirmationSmoke = args.Contains("--confirmation-smoke");
            workerSmoke = args.Contains("--worker-smoke");
            // The showcase map is chosen for normal play and for the showcase check. Environment
            // and rally checks replace it afterwards.
            if(!smoke || args.Contains("--showcase-smoke")) { selectedMap=ShowcaseMap.Create(); showcaseMenuMap=selectedMap; useCustomMap=true; mapFile=ShowcaseMap.FileName; }
            if(!smoke) LoadPreferences();
            if(args.Contains("--environment-smoke")) { selectedMap=EnvironmentDemo.Create(playerCount); useCustomMap=true; }
            if(args.Contains("--rally-smoke")) { selectedMap=MapDocument.Blank(2,64,64); useCustomMap=true; }
            if (smoke)
            {
                // Starts the match, then schedules a screenshot 3 s later. First throws if player
                // 0 has no building to select.
                StartOffline();
                screenshotAt = Time.realtimeSinceStartupAsDouble + 3;
                if (uiSmoke == "settings") { menuOpen=true; page=Page.Settings; session.Paused=true; }
                selection.Add(session.Game.Simulation.State.Entities.First(e => e.Owner == 0 && Catalog.Get(e.DefinitionId).IsBuilding).Id);
                if(args.Contains("--environment-smoke")) { perspective=-1; view.Begin(session.Game.Simulation.State,-1,false); view.SetCenter(new Vector2(32,31)); view.Zoom(3); }
                if(args.Contains("--showcase-smoke")) { perspective=-1; view.Begin(session.Game.Simulation.State,-1,false); view.SetCenter(new Vector2(72,65)); view.Camera.orthographicSize=28; CheckSquareCameraSmoke(); Debug.Log("STRATEGY_SHOWCASE_SMOKE map=128x128 starts=4 resources="+selectedMap.Resources.Count+" props="+selectedMap.Props.Count);}
                if(feedbackSmoke) PrepareFeedbackSmoke();
                if(args.Contains("--production-smoke")) CheckProductionSmoke();
                if(args.Contains("--remains-smoke")) CheckRemainsSmoke();
                if(args.Contains("--preferences-smoke")) CheckPreferencesSmoke();
                if(args.Contains("--camera-smoke")) CheckCameraSmoke();
                if(args.Contains("--controls-smoke")) CheckControlsSmoke();
                if(args.Contains("--fog-smoke")) CheckFogSmoke();
                if(args.Contains("--resource-smoke")) PrepareResourceSmoke();
                if(args.Contains("--rally-smoke")) PrepareRallySmoke();
                if(workerSmoke) { PrepareWorkerSmoke(); screenshotAt = Time.realtimeSinceStartupAsDouble + 1; }
                if (queueSmoke)
                {
                    var game = session.Game.Simulation;
                    var producers = game.State.Entities.Where(e => e.Owner == 0 && (Catalog.Get(e.DefinitionId).Role == EntityRole.Headquarters || Catalog.Get(e.DefinitionId).Role == EntityRole.Production)).ToArray();
                    selection.Clear();
                    foreach (var producer in producers)
                    {
                        selection.Add(producer.Id);
                        // Rally x alternates between cells 14 and 15 by id parity, so neighbouring
                        // producers get separate flags on row 11.
                        game.Apply(new GameCommand { PlayerId=0, Kind=CommandKind.Rally, EntityIds=new[]{producer.Id}, X=(14+producer.Id%2)*Coordinates.Unit+Coordinates.Half, Y=11*Coordinates.Unit+Coordinates.Half });
                    }
                    // Funds are raised so that cost does not limit the five training commands that
                    // follow.
                    game.Player(0).Resources=10000; game.Player(0).Gas=10000;
                    // First throws without a production building. The forge is moved to the front
                    // of the selection.
                    var forge = producers.First(e => Catalog.Get(e.DefinitionId).Role == EntityRole.Production);
                    selection.Remove(forge.Id);
                    selection.Insert(0, forge.Id);
                    // Queues definitions 1 and 2 alternately, five orders in all; the log reports
                    // the queue length the forge actually has.
                    foreach (int unit in new[] { 1, 2, 1, 2, 1 })
                        game.Apply(new GameCommand { PlayerId=0, Kind=CommandKind.Train, EntityIds=new[]{forge.Id}, DefinitionId=unit });
                    // Every definition that is neither a building nor a resource must have a
                    // production icon.
                    foreach (var definition in Catalog.All.Where(d => !d.IsBuilding && d.Role != EntityRole.Resource))
                    {
                        if (UnitIcons.Get(definition.Id) == null) throw new Exception("Missing production icon: " + Localization.T(definition.Name));
                    }
                    Debug.Log("STRATEGY_QUEUE_SMOKE icons=9 queued=" + forge.ProductionQueue.Count + " rallyFlags=" + producers.Length);
                }
                // Uses the argument after --screenshot when one follows. Otherwise the path is
                // prototype.png under persistentDataPath.
                int screenshotArgument = Array.IndexOf(args, "--screenshot");
                screenshotPath = screenshotArgument >= 0 && screenshotArgument + 1 < args.Length ? args[screenshotArgument + 1] : Path.Combine(Application.persistentDataPath, "prototype.png");
                if (args.Contains("--map-editor-smoke")) { OpenEditor(); EditorSmoke(); }
            }
        }

        /// <summary>
        /// Builds the setup before replacing the session. Any exception is shown as a localized
        /// error and the menu state stays as it was.
        /// </summary>
        private void StartOffline()
        {
            try
            {
                var setup=SelectedSetup(); NewSession(); editing=false; session.StartOffline(setup,NewConfig());
                menuOpen=false; page=Page.Main;
            }
            catch (Exception error) { notification = Localization.T(error.Message); Feedback(AudioCue.Error, notification, null, true); }
        }

        /// <summary>
        /// Copies the current turn rate, delay and automatic flag into a new network config.
        /// </summary>
        private NetworkConfig NewConfig()=>new NetworkConfig { TurnRate=desiredRate, DelayTurns=desiredDelay, Automatic=automatic };
    }
}
