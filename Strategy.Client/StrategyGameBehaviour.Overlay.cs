/*
 * Holds the in-game overlay state for this behaviour and draws several of its panels: the
 * production queue of a selected building, the marker at the last commanded point, the replay
 * controls and the end-of-match results. Drawing uses immediate-mode GUI, so each method runs on
 * every GUI pass and reads live values from the shared session, view and menuOpen fields. Clicks
 * are turned into queued GameCommands or direct changes to session and page state. OnDestroy saves
 * preferences, then releases the session, view, cursor, textures and any relay process this
 * behaviour started.
 */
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
        /// <summary>
        /// Four optional saved camera positions; a null entry is an empty slot.
        /// </summary>
        private readonly Vector2?[] cameraSlots = new Vector2?[4];
        /// <summary>
        /// DrawResults adds its panel rectangle here on each draw.
        /// </summary>
        private readonly List<Rect> uiRects = new List<Rect>();
        private string playerName = "Commander", relayUrl = "ws://127.0.0.1:17840/ws", roomCode = "", notification = "", bindingAction = "", licenseText = "";
        private int playerCount = 2, buildDefinition = -1, desiredRate = 20, desiredDelay = 2;
        private bool edgeScroll = true, fourFrontiers = true, showPassability = true, propBlocking = true;
        private int terrainChoice = 2, resourceAmount = 6000, newMapWidth = 64, newMapHeight = 64;
        private bool compressMaps = true;
        /// <summary>
        /// Undo and redo stacks of map snapshots for the map editor.
        /// </summary>
        private readonly List<MapDocument> undoMaps = new List<MapDocument>();
        private readonly List<MapDocument> redoMaps = new List<MapDocument>();
        /// <summary>
        /// Listed in the same order as MapTool below, nine entries each, so a tool's position also
        /// picks its label.
        /// </summary>
        private static readonly string[] toolNames = { "Terén", "Výška", "Rampa", "Blokování", "Minerály", "Geoplyn", "Objekty", "Start hráče", "Guma" };
        private enum MapTool { Terrain, Height, Ramp, Block, Minerals, Gas, Prop, Start, Erase }
        private string mapFile = "test-map.map.json";
        private double screenshotAt = -1;
        private string uiSmoke = "";
        private readonly List<Texture2D> menuTextures = new List<Texture2D>();
        private double preferencesDirtyAt = -1;
        /// <summary>
        /// Draws one 44-pixel slot per queued item in a single row. Slot 0 is the item being
        /// produced, so it gets the cyan frame and a progress bar. A click on a slot queues
        /// CancelProduction, and DefinitionId carries the slot index rather than a catalog id.
        /// </summary>
        private void DrawProductionQueue(EntityState building)
        {
            GUILayout.BeginHorizontal();
            for (var slot = 0; slot < building.ProductionQueue.Count; slot++)
            {
                var definition = Catalog.Get(building.ProductionQueue[slot]);
                var rect = GUILayoutUtility.GetRect(44, 44, GUILayout.Width(44), GUILayout.Height(44));
                var hover = rect.Contains(Event.current.mousePosition) && !menuOpen;
                // Cancelling is only possible in a live game, for the local owner's building, with
                // the menu closed.
                var enabled = GUI.enabled && !session.IsReplay && building.Owner == session.LocalPlayer && !menuOpen;
                // Slot 0 keeps its highlight even under the mouse, because that check comes before
                // hover.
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
                    // The cast to float keeps the division from rounding to zero. With TrainTicks
                    // 200 and ProductionTicks 50, the width is 40 * 0.75 = 30 pixels. The clamp
                    // keeps the width between 0 and 40.
                    GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 40, 40 * Mathf.Clamp01(1 - (float)building.ProductionTicks / definition.TrainTicks), 2), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
                // Seconds come from integer division, so at a rate of 20 ticks per second, 250
                // ticks show as 12 s. The cancel hint is added only when the slot can be clicked.
                if (hover)
                    queueTooltip = Localization.T(definition.Name) + (slot == 0 ? Localization.T(" · vyrábí se") : Localization.T(" · čeká ve frontě")) + "\n" + definition.Cost + " M / " + definition.GasCost + " G · " + (definition.TrainTicks / Rules.TickRate) + " s" + (enabled ? Localization.T("\nKliknutím zrušíš a získáš zdroje zpět.") : "");
                // The button has no style, so it is invisible. It is placed after the drawing and
                // covers the same rect, which lets it catch the click without changing the slot's
                // look.
                if (enabled && GUI.Button(rect, GUIContent.none, GUIStyle.none))
                    session.Queue(new GameCommand { Kind = CommandKind.CancelProduction, EntityIds = new[] { building.Id }, DefinitionId = slot });
                GUILayout.Space(4);
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Five order kinds have their own label; any other kind falls back to the waiting label.
        /// </summary>
        private static string OrderLabel(OrderKind order)
        {
            switch (order) { case OrderKind.Move: return Localization.T("Pohyb"); case OrderKind.Gather: return Localization.T("Těžba"); case OrderKind.ReturnCargo: return Localization.T("Doručuje suroviny"); case OrderKind.AttackMove: return Localization.T("Útok za pohybu"); case OrderKind.Attack: return Localization.T("Útok na cíl"); }
            return Localization.T("Čeká");
        }
        private string queueTooltip = "", confirmationText = "", confirmationAccept = "", confirmationCancel = "";
        private readonly GameCursor cursor = new GameCursor();
        private SelectionClicks selectionClicks = new SelectionClicks();
        private string actionFeedbackText = "";
        /// <summary>
        /// Draws a cross at the last command point until the realtime clock reaches markerUntil.
        /// </summary>
        private void DrawCommandMarker()
        {
            if (Time.realtimeSinceStartupAsDouble >= markerUntil) return;
            var state = session.Game.Simulation.State;
            // The clamped cell is used only to sample terrain height, so a point at the map edge
            // still finds a cell; the marker itself keeps the unclamped position.
            var x = Mathf.Clamp((int)commandMarker.x, 0, state.Map.Width - 1);
            var y = Mathf.Clamp((int)commandMarker.y, 0, state.Map.Height - 1);
            var point = view.Camera.WorldToScreenPoint(new Vector3(commandMarker.x, TerrainWorld.HeightAt(state.Map, x + .5f, y + .5f) + .1f, commandMarker.y));
            // A point with z at or below zero is behind the camera and is skipped.
            if (point.z <= 0) return;
            // Screen coordinates start at the bottom, GUI coordinates at the top, so y is flipped.
            var screen = new Vector2(point.x, Screen.height - point.y);
            // Red is for both attack kinds, green for gather, and cyan for every other command.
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
            // Mathf.Max keeps the slider range at least 1 even when the replay's final tick is 0.
            var target = UiSlider(tick, 0, Mathf.Max(1, final));
            // A seek happens only when the slider is more than 6 ticks from the current tick.
            // Small differences, such as the tick advancing during playback, then start no seek. A
            // failed seek shows its message as a notification instead of throwing.
            if (Mathf.Abs(target - tick) > 6) { try { session.SeekReplay((int)target); } catch (Exception error) { notification = Localization.T(error.Message); } }
            GUILayout.BeginHorizontal();
            // A perspective of -1 selects the all-players view; each other button selects that
            // player's id.
            if (UiButton(Localization.T("Všichni"), button)) perspective = -1;
            foreach (var player in session.Setup.Players) if (UiButton(player.Name, button)) perspective = player.Id;
            GUILayout.EndHorizontal();
        }
        private void DrawResults()
        {
            var state = session.Game.Simulation.State;
            // Centers an 850 by 430 panel and keeps its top at least 70 pixels down. On a 1920 by
            // 1080 screen it sits at x 535, y 325.
            var rect = new Rect((Screen.width - 850) / 2, Mathf.Max(70, (Screen.height - 430) / 2), 850, 430);
            uiRects.Add(rect);
            GUILayout.BeginArea(rect, panel);
            // The heading shows victory when the winner is the local player, a draw when Winner is
            // negative, and otherwise that the match ended.
            GUILayout.Label(state.Winner == session.LocalPlayer ? Localization.T("Vítězství") : state.Winner < 0 ? Localization.T("Remíza") : Localization.T("Zápas skončil"), title);
            GUILayout.Label(Localization.T("Výsledky · herní čas ") + (state.Tick / Rules.TickRate) + " s", subtitle);
            GUILayout.Space(12);
            GUILayout.Label(Localization.T("Hráč                            Zabití   Ztráty   Vyrobeno   Vytěženo   APM"), body);
            foreach (var player in state.Players)
                GUILayout.Label(player.Name + " · " + player.Faction + "     " + player.Kills + "       " + player.Losses + "        " + player.UnitsCreated + "          " + player.Gathered + " / " + player.GasGathered + "        " + session.Game.Simulation.Apm(player.Id, false), body);
            GUILayout.Space(16);
            if (UiButton(Localization.T("Uložit replay"), button)) SaveReplay();
            // The recorded document is read from the current session before NewSession runs, and
            // is then passed to StartReplay.
            if (UiButton(Localization.T("Přehrát tento zápas"), button)) { var document = session.Recorder.Document; NewSession(); session.StartReplay(document); }
            if (UiButton(Localization.T("Zpět do menu"), button)) { menuOpen = true; page = Page.Main; }
            if (notification != "") GUILayout.Label(notification, small);
            GUILayout.EndArea();
        }
        /// <summary>
        /// Preferences are saved first, then the quit handler is unsubscribed and owned resources
        /// are released.
        /// </summary>
        private void OnDestroy()
        {
            SavePreferences(true);
            Application.wantsToQuit -= WantsToQuit;
            session?.Dispose(); view?.Dispose(); cursor.Dispose();
            if (background != null) Destroy(background);
            foreach (var texture in menuTextures) UnityLifetime.Release(texture);
            if (ownedRelay != null)
            {
                // Errors from killing the relay process are ignored, so Dispose still runs.
                try { if (!ownedRelay.HasExited) ownedRelay.Kill(); }
                catch { }
                ownedRelay.Dispose();
            }
        }
        /// <summary>
        /// Preferences stored as public fields. Several defaults (Name, Relay, Players, TurnRate,
        /// Delay) match the starting values of the matching fields above.
        /// </summary>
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
}
