/*
 * Draws the client's menu pages and the in-game HUD with Unity's immediate-mode GUI: settings,
 * multiplayer lobby, licenses, replay browser, the bottom info panel and the command buttons. Each
 * Draw method runs on every GUI pass and reads or writes fields of the partial class, such as
 * page, notification, session, scroll positions, selection and desiredRate/desiredDelay, so UI
 * state carries over between frames. The network controls feed a configuration built by NewConfig
 * into either Connect or ChangeConfiguration. Replays are written as JSON from the session
 * recorder and are checked by ReplayPlayer before ReplaceSession starts playback. The HUD turns
 * minimap clicks into world coordinates, and ActionButton enables training and building only when
 * the player can afford them and has a suitable selected entity.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client;

public sealed partial class StrategyGameBehaviour : MonoBehaviour
{
    /// <summary>
    /// Settings page. Volume is written to the audio object and to PlayerPrefs only when the slider
    /// value differs from the current volume, so preferences are not rewritten on every GUI pass.
    /// </summary>
    private void DrawSettings()
    {
        GUILayout.BeginHorizontal(); GUILayout.Label(Localization.T("Nastavení"), title); GUILayout.FlexibleSpace(); Back(Page.Main); GUILayout.EndHorizontal();
        preferencesScroll = GUILayout.BeginScrollView(preferencesScroll);
        DrawCompactLanguage();
        GUILayout.BeginHorizontal(); GUILayout.Label(Localization.T("Hlasitost"), GUILayout.Width(100));
        // view is dereferenced with the null-forgiving operator, so this page expects the view to
        // exist already.
        var volume = UiSlider(view!.Audio.Volume, 0, 1, GUILayout.Width(220));
        GUILayout.Label(Mathf.RoundToInt(volume * 100) + " %", body); GUILayout.EndHorizontal();
        if (volume != view.Audio.Volume) { view.Audio.Volume = volume; PlayerPrefs.SetFloat("Strategy.AudioVolume", volume); }
        GUILayout.Label(Localization.T("Nejvýše 10 zvuků současně. Těžba má menší prioritu; důležité události mají vyhrazený prostor."), small);
        DrawCameraSettings();
        DrawRemainsSettings();
        GUILayout.Space(12); GUILayout.Label(Localization.T("Síť"), subtitle);
        DrawConfigControls();
        // Live network changes are offered only in a running, non-replay session where the local
        // player is offline or is player 0 of an online match. The new configuration comes from
        // the same fields that DrawConfigControls edits.
        if (session?.Running == true && !session.IsReplay && (!session.Online || session.LocalPlayer == 0) && UiButton(Localization.T("Použít turn rate a delay během hry"), button)) session.ChangeConfiguration(NewConfig());
        GUILayout.Label(Localization.T("Síťové parametry se mění společně pro všechny hráče. Nemění rychlost hry ani FPS."), small);
        GUILayout.Space(8); GUILayout.Label(Localization.T("Změnitelné hotkeys"), subtitle);
        // A non-empty bindingAction marks the action waiting for a new key. Clicking a binding's
        // button below sets it.
        if (bindingAction.Length > 0) GUILayout.Label(Localization.T("Stiskni novou klávesu pro: ") + HotkeySettings.Label(bindingAction) + Localization.T(". Escape zruší."), body);
        foreach (var binding in hotkeys.Bindings)
        {
            GUILayout.BeginHorizontal(); GUILayout.Label(HotkeySettings.Label(binding.Action), body, GUILayout.ExpandWidth(true));
            // Keys are stored as integers and cast to KeyCode only to show their name.
            if (UiButton(((KeyCode)binding.Key).ToString(), button, GUILayout.Width(150))) bindingAction = binding.Action;
            GUILayout.EndHorizontal();
        }
        // The defaults replace the current bindings and are saved at once, so the reset survives a
        // restart.
        if (UiButton(Localization.T("Obnovit výchozí hotkeys"), button)) { hotkeys = HotkeySettings.Defaults(); hotkeys.Save(); }
        if (notification.Length > 0) GUILayout.Label(notification, small);
        GUILayout.EndScrollView();
    }
    /// <summary>
    /// Shared by the settings and multiplayer pages, so both edit the same desiredRate,
    /// desiredDelay and automatic fields.
    /// </summary>
    private void DrawConfigControls()
    {
        GUILayout.BeginHorizontal(); GUILayout.Label("Turn rate", GUILayout.Width(100));
        foreach (var value in new[] { 8, 12, 16, 20, 24, 30, 60 })
            if (UiToggle(desiredRate == value, value.ToString(), button, GUILayout.Width(Mathf.Min(65, (MenuWidth - 120) / 7)))) desiredRate = value;
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal(); GUILayout.Label(Localization.T("Delay v turnech"), GUILayout.Width(140));
        // The slider returns a float, which is rounded so the delay is a whole number of turns
        // between 1 and 8.
        desiredDelay = Mathf.RoundToInt(UiSlider(desiredDelay, 1, 8, GUILayout.Width(220)));
        // Integer milliseconds from turns and turn rate. For example, 3 turns at rate 12 gives
        // 3000 / 12 = 250 ms, and 2 turns at rate 30 gives 2000 / 30 = 66 ms after truncation.
        var totalDelayMs = desiredDelay * 1000 / desiredRate;
        GUILayout.Label(desiredDelay + Localization.T(" turny ≈ ") + totalDelayMs + " ms", body);
        GUILayout.EndHorizontal(); automatic = UiToggle(automatic, Localization.T("Automaticky přizpůsobovat spojení (online relay)"));
    }
    private void DrawNetwork()
    {
        GUILayout.BeginHorizontal(); GUILayout.Label("Multiplayer", title); GUILayout.FlexibleSpace(); Back(Page.Main); GUILayout.EndHorizontal();
        networkScroll = GUILayout.BeginScrollView(networkScroll);
        DrawMatchSummary();
        // setupReturn records where the setup page should return to, which here is this
        // multiplayer page.
        if (UiButton(Localization.T("Upravit nastavení zápasu"), button)) { setupReturn = Page.Network; page = Page.Setup; }
        GUILayout.Label(Localization.T("První transport: TCP/WebSocket relay. Hráči počítají simulaci lokálně."), body);
        GUILayout.Label(Localization.T("Relay musí být dostupný všem účastníkům. Lokální adresa slouží pro testy na tomto PC."), small);
        GUILayout.Label(Localization.T("Adresa relay"), body); relayUrl = UiTextField(relayUrl);
        GUILayout.Label(Localization.T("Jméno hráče"), body); playerName = UiTextField(playerName, 32);
        DrawConfigControls();
        GUILayout.BeginHorizontal();
        if (UiButton(Localization.T("Založit místnost pro ") + playerCount + Localization.T(" hráče"), button)) Connect(true);
        GUILayout.Label(Localization.T("Kód"), GUILayout.Width(40)); roomCode = UiTextField(roomCode, 6, GUILayout.Width(100));
        if (UiButton(Localization.T("Připojit"), button)) Connect(false); GUILayout.EndHorizontal();
        if (UiButton(Localization.T("Spustit lokální relay pro testování"), button)) StartLocalRelay();
        // Lobby players and status are shown only once a session object exists, whether or not it
        // is connected yet.
        if (session is not null) { GUILayout.Label(session.Status, subtitle); foreach (var p in session.LobbyPlayers) GUILayout.Label(p.Name + " · " + Localization.T(Catalog.FactionName(p.Faction)), body); }
        if (notification.Length > 0) GUILayout.Label(notification, body);
        GUILayout.EndScrollView();
    }
    /// <summary>
    /// Hosts (create true) or joins (create false) a relay room. Only an absolute URI with the ws
    /// or wss scheme is accepted; any other input leaves the session unchanged and sets a
    /// notification.
    /// </summary>
    private void Connect(bool create)
    {
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var uri) || uri.Scheme != "ws" && uri.Scheme != "wss") { notification = Localization.T("Použij adresu ws:// nebo wss:// zakončenou /ws."); return; }
        // Relay address and player name are persisted before connecting, so they are kept even if
        // the connection later fails.
        PlayerPrefs.SetString("Strategy.Relay", relayUrl); PlayerPrefs.SetString("Strategy.Name", playerName);
        MatchSetup? setup = null;
        // Only the host needs a match setup. If SelectedSetup throws, the error is reported with
        // an error cue and the method returns before any session is replaced.
        try { if (create) setup = SelectedSetup(); }
        catch (Exception error) { notification = Localization.T(error.Message); Feedback(AudioCue.Error, notification, null, true); return; }
        // ReplaceSession receives a callback that creates the new session, connects it and
        // subscribes to ChangedGame. When that event fires, the menu closes and the page returns
        // to Main.
        ReplaceSession(() => { NewSession(); session!.Connect(relayUrl, create, roomCode, playerName, playerCount, faction, NewConfig(), setup); session.ChangedGame += () => { menuOpen = false; page = Page.Main; }; });
    }
    /// <summary>
    /// Starts at most one relay process owned by this client. A process that has exited can be
    /// started again. Any failure, such as a missing file or a failed process start, ends up in
    /// notification.
    /// </summary>
    private void StartLocalRelay()
    {
        try {
            if (ownedRelay is not null && !ownedRelay.HasExited) { notification = Localization.T("Lokální relay už běží."); return; }
            // The relay executable is looked up in a Relay folder one level above
            // Application.dataPath.
            var relay = Path.GetFullPath(Path.Combine(Application.dataPath, "../Relay/Strategy.Relay.exe"));
            if (!File.Exists(relay)) { notification = Localization.T("Relay není sestavený. Spusť scripts/build.ps1 nebo scripts/run-relay.ps1."); return; }
            // The process runs without a shell or window, inside its own folder, with a URL
            // argument binding all IPv6 interfaces on port 17840.
            ownedRelay = Process.Start(new ProcessStartInfo(relay, "--urls http://[::]:17840") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(relay)! });
            notification = Localization.T("Relay spuštěný na portu 17840. Druhý klient může použít stejnou adresu.");
        } catch (Exception error) { notification = Localization.T(error.Message); }
    }
    /// <summary>
    /// Shows the license text in pages of 10000 characters, each page inside its own scroll view.
    /// </summary>
    private void DrawLicenses()
    {
        GUILayout.Label(Localization.T("Licence a poděkování"), title); Back(Page.Main);
        GUILayout.Label(Localization.T("Pouze nástroje a komponenty použitelné bez licenčních poplatků za podmínek uvedených níže. Placeholdery jsou vlastní."), small);
        // Ceiling division with a minimum of one page. For example, 25000 characters give (25000 +
        // 9999) / 10000 = 3 pages, and empty text gives 1 page.
        var pages = Math.Max(1, (licenseText.Length + 9999) / 10000);
        GUILayout.BeginHorizontal();
        // Paging buttons ignore clicks past either end and reset the scroll position, so a new
        // page opens at its top.
        if (UiButton(Localization.T("Předchozí"), button) && licensePage > 0) { licensePage--; licenseScroll = Vector2.zero; }
        GUILayout.Label(Localization.T("Strana ") + (licensePage + 1) + " / " + pages, body);
        if (UiButton(Localization.T("Další"), button) && licensePage + 1 < pages) { licensePage++; licenseScroll = Vector2.zero; }
        GUILayout.EndHorizontal();
        licenseScroll = GUILayout.BeginScrollView(licenseScroll);
        // The slice length is capped by the remaining text. Page 3 of 25000 characters starts at
        // 20000 and takes 5000 characters.
        var start = licensePage * 10000; GUILayout.Label(licenseText.Substring(start, Math.Min(10000, licenseText.Length - start)), small);
        GUILayout.EndScrollView();
    }
    /// <summary>
    /// Replays live in a Replays folder under the platform's persistent data path.
    /// </summary>
    private string ReplayDirectory => Path.Combine(Application.persistentDataPath, "Replays");
    /// <summary>
    /// Writes the recorder's document as JSON only when at least one turn has been recorded.
    /// </summary>
    private void SaveReplay()
    {
        if (session?.Recorder is null || session.Recorder.Document.Turns.Count == 0) { notification = Localization.T("Zatím není co uložit."); return; }
        var saveJson = JsonUtility.ToJson(session.Recorder.Document);
        // The file name uses the UTC time to the second, for example
        // strategy-20240101-120000.replay.json.
        var saveName = "strategy-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".replay.json";
        // CreateDirectory does nothing if the folder already exists, so it is safe before every
        // save.
        Directory.CreateDirectory(ReplayDirectory); var path = Path.Combine(ReplayDirectory, saveName); File.WriteAllText(path, saveJson);
        notification = Localization.T("Replay uložen: ") + path;
    }
    /// <summary>
    /// Public entry point that takes replay JSON text and loads it the same way as a file picked
    /// from the list.
    /// </summary>
    public void OnReplayUpload(string text) => LoadReplay(text);
    private void LoadReplay(string text)
    {
        ReplayPlayer validated;
        // Parsing and building the ReplayPlayer happen before ReplaceSession. A document that
        // fails either step throws into the catch, and the current session stays in place.
        try { var document = JsonUtility.FromJson<ReplayDocument>(text); validated = new ReplayPlayer(document); ReplaceSession(() => { NewSession(); session!.StartReplay(validated.Document); menuOpen = false; page = Page.Main; }); }
        catch (Exception error) { notification = Localization.T("Replay nelze otevřít: ") + Localization.T(error.Message); }
    }
    private void DrawReplays()
    {
        GUILayout.Label(Localization.T("Přehrávač replayů"), title); Back(Page.Main);
        GUILayout.Label(ReplayDirectory, small);
        replayScroll = GUILayout.BeginScrollView(replayScroll);
        // Replay files are listed newest first by last write time. The folder is read again on
        // every GUI pass.
        if (Directory.Exists(ReplayDirectory)) foreach (var path in Directory.GetFiles(ReplayDirectory, "*.json").OrderByDescending(File.GetLastWriteTimeUtc))
            if (UiButton(Path.GetFileName(path), button)) { if (new FileInfo(path).Length > 52428800L) notification = Localization.T("Replay je příliš velký."); else { LoadReplay(File.ReadAllText(path)); break; } }
        GUILayout.EndScrollView();
        GUILayout.Label(Localization.T("Pauza, rychlost 0.5–8×, přetáčení a pohled jednotlivých hráčů. Replay vyžaduje kompatibilní verzi simulace."), body);
        if (notification.Length > 0) GUILayout.Label(notification, body);
    }
    /// <summary>
    /// Draws the top bar, the minimap with its input, the selection info panel and the command
    /// panel. It expects session to be non-null.
    /// </summary>
    private void DrawHud()
    {
        var game = session!.Game.Simulation; var state = game.State;
        // Each HUD panel rectangle is added to uiRects when it is drawn.
        var top = new Rect(0, 0, Screen.width, 52); uiRects.Add(top); GUI.Box(top, "", panel);
        GUI.Label(new Rect(18, 10, 160, 32), "STRATEGY", subtitle);
        // Converts ticks to whole seconds and shows them as mm:ss. For example, 125 seconds shows
        // 02:05.
        var seconds = state.Tick / Rules.TickRate; GUI.Label(new Rect(175, 14, 100, 25), $"{seconds/60:00}:{seconds%60:00}", body);
        var player = game.Player(session.LocalPlayer);
        if (player is not null) GUI.Label(new Rect(280, 14, 480, 25), $"M {player.Resources}   G {player.Gas}   Pop {game.Population(player.Id, false)}/{Rules.PopulationLimit}   APM {game.Apm(player.Id, false)} / 60s {game.Apm(player.Id, true)}", body);
        GUI.Label(new Rect(Screen.width - 360, 14, 250, 25), "TR " + session!.Config.TurnRate + " · delay " + session.Config.DelayMilliseconds + " ms · " + Mathf.RoundToInt(fps) + " FPS", small);
        // Toggling the menu pauses the simulation only in offline sessions. Online sessions keep
        // running.
        if (GUI.Button(new Rect(Screen.width - 100, 9, 88, 34), "Menu", button)) { menuOpen = !menuOpen; page = Page.Main; if (!session.Online) session.Paused = menuOpen; Feedback(AudioCue.Interface, "Menu", null, true); }
        var bottom = new Rect(0, Screen.height - 220, Screen.width, 220); uiRects.Add(bottom); GUI.Box(bottom, "", panel);
        var minimap = MinimapRect;
        if (view!.Minimap != null) { GUI.DrawTexture(minimap, view.Minimap); view.DrawMinimapViewport(minimap); }
        // Minimap input is handled only with the menu closed, no pending confirmation, and a
        // running or replaying session.
        if (!menuOpen && confirmedAction == null && (session.Running || session.IsReplay))
        {
            if (Event.current.type is EventType.MouseDown or EventType.MouseDrag && minimap.Contains(Event.current.mousePosition))
            {
                var position = Event.current.mousePosition;
                // Maps the click to map coordinates. X scales directly, while Y is flipped because
                // GUI Y grows downward. A click at the minimap centre gives (Width/2, Height/2),
                // and one at its top edge gives Y = Height.
                var world = new UnityEngine.Vector2((position.x - minimap.x) / minimap.width * state.Map.Width, (1 - (position.y - minimap.y) / minimap.height) * state.Map.Height);
                // A left press or drag without attack mode recentres the camera. The camera sound
                // is limited to once every 0.18 seconds of real time.
                if (Event.current.button == 0 && !attackMode)
                {
                    view.SetCenter(world);
                    if (Time.realtimeSinceStartupAsDouble >= nextCameraCue) { Feedback(AudioCue.Camera, Localization.T("Kamera na minimapě"), null, true); nextCameraCue = Time.realtimeSinceStartupAsDouble + 0.18; }
                }
                else if (!session.IsReplay && Event.current.type == EventType.MouseDown && (Event.current.button == 1 || Event.current.button == 0 && attackMode)) { GroundCommand(world, 0, attackMode, Event.current.shift); attackMode = false; }
                // The event is consumed so the same click is not handled again later in this GUI
                // pass.
                Event.current.Use();
            }
        }
        DrawMinimapCommandMarker(minimap); DrawCommandMarker(); DrawPlacementHint();
        // The info area grows with screen width but is never narrower than 280 pixels.
        GUILayout.BeginArea(new Rect(214, Screen.height - 204, Mathf.Max(280, Screen.width - 720), 170));
        if (selection.Count == 0) GUILayout.Label(Localization.T("Vyber jednotky nebo budovu"), subtitle);
        else { var e = game.Find(selection[0]); var d = Catalog.Get(e.DefinitionId); var selectedBuildings = selection.Count > 1 && selection.All(id => Catalog.Get(game.Find(id).DefinitionId).IsBuilding);
            // One selected entity shows its name, and several show a count. The building wording
            // is used only when more than one entity is selected and all of them are buildings.
            GUILayout.Label(selection.Count == 1 ? Localization.T(d.Name) : selection.Count + Localization.T(selectedBuildings ? " vybraných budov" : " vybraných jednotek"), subtitle);
            if (selectedBuildings) GUILayout.Label(Localization.T("Výroba: ") + selection.Count(id => game.Find(id).ProductionQueue.Count > 0) + " / " + selection.Count + Localization.T(" aktivních budov · ve frontách ") + selection.Sum(id => game.Find(id).ProductionQueue.Count), body);
            else GUILayout.Label("HP " + (d.Role == EntityRole.Resource ? view.KnownResourceAmount(e) : e.Hp) + " / " + d.Hp + (d.Shield > 0 ? Localization.T("   štít ") + e.Shield + " / " + d.Shield : ""), body);
            // For a building, construction time wins over production, and production shows the
            // first queued item with a bar filled by 1 − remaining / total ticks.
            if (d.IsBuilding) {
                // Remaining construction ticks are divided by 60 and rounded up, so 61 ticks show
                // as 2 s.
                if (e.ConstructionTicks > 0) GUILayout.Label(Localization.T("Výstavba · ") + Mathf.CeilToInt(e.ConstructionTicks / 60f) + " s", body);
                else if (e.ProductionQueue.Count > 0) { var trained = Catalog.Get(e.ProductionQueue[0]); GUILayout.Label(Localization.T("Vyrábí se: ") + Localization.T(trained.Name) + " · " + Mathf.CeilToInt(e.ProductionTicks / 60f) + " s", body); var progressRect = GUILayoutUtility.GetRect(180, 7); GUI.color = new Color(.12f,.2f,.25f); GUI.DrawTexture(progressRect, Texture2D.whiteTexture); GUI.color = new Color(.3f,.85f,.95f); GUI.DrawTexture(new Rect(progressRect.x, progressRect.y, progressRect.width * (1 - (float)e.ProductionTicks / trained.TrainTicks), progressRect.height), Texture2D.whiteTexture); GUI.color = Color.white; DrawProductionQueue(e); }
                else GUILayout.Label(Localization.T("Výrobní fronta je prázdná"), small);
                // Towers get no rally text. The rally position is divided by Coordinates.Unit, and
                // the point count is the main rally point plus any queued rally orders.
                if (d.Role != EntityRole.Tower) { GUILayout.Label(e.HasRally ? "Rally point: " + (e.RallyX / Coordinates.Unit) + ", " + e.RallyY / Coordinates.Unit + " · " + (1 + (e.RallyOrders?.Count ?? 0)) + Localization.T(" bodů") : Localization.T("Pravý klik na zem / suroviny nastaví rally point."), small); GUILayout.Label(Localization.T("Shift + pravý klik přidá bod rally trasy."), small); }
            } else GUILayout.Label(Localization.T("Rozkaz: ") + OrderLabel(e.Order) + (e.Orders.Count > 0 ? Localization.T(" · dalších ve frontě ") + e.Orders.Count : ""), body);
        }
        // The hint line has a fixed priority: attack-mode prompt first, then the placement prompt
        // when buildDefinition is set, then notification, then session status.
        GUILayout.Label(attackMode ? Localization.T("Klikni na cíl útoku za pohybu") : buildDefinition >= 0 ? Localization.T("Klikni pro umístění: ") + Localization.T(Catalog.Get(buildDefinition).Name) : notification.Length > 0 ? notification : session.Status, small);
        GUILayout.Label(session.Stalled ? Localization.T("Čekám na příkazy ostatních hráčů…") : "RTT relay " + session.RttMilliseconds + " ms · turn " + session.LastTurnMilliseconds.ToString("F2") + " ms", small);
        GUILayout.EndArea();
        GUILayout.BeginArea(new Rect(Screen.width - 448, Screen.height - 204, 434, 186));
        // In a replay the right panel shows playback controls, and command buttons are never
        // drawn.
        if (session.IsReplay) DrawReplayControls();
        else if (selection.Count > 0)
        {
            var me = game.Find(selection[0]); var d = Catalog.Get(me.DefinitionId);
            // Commands are offered only when the first selected entity belongs to the local
            // player, and that entity's role decides which buttons appear.
            if (me.Owner == session.LocalPlayer) {
                if (!d.IsBuilding) { GUILayout.BeginHorizontal(); if (UiButton(Localization.T("Útok za pohybu [") + hotkeys.Key("AttackMove")+ "]", button)) { attackMode = true; buildDefinition = -1; } if (UiButton("Stop [" + hotkeys.Key("Stop")+ "]", button)) Issue(CommandKind.Stop); GUILayout.EndHorizontal(); }
                // Return cargo is enabled only if a selected entity is a loaded worker. The outer
                // GUI.enabled is restored afterwards so later buttons are not affected.
                if (d.Role == EntityRole.Worker) { var returning = GUI.enabled; GUI.enabled = returning && selection.Any(id => LoadedWorker(game.Find(id))); if (UiButton(Localization.T("Vrátit náklad [") + hotkeys.Key("ReturnCargo")+ "]", button)) Issue(CommandKind.ReturnCargo); GUI.enabled = returning; }
                if (d.Role == EntityRole.Headquarters) ActionButton(EntityRole.Worker, false);
                if (d.Role == EntityRole.Production) { GUILayout.BeginHorizontal(); ActionButton(EntityRole.Soldier, false); ActionButton(EntityRole.Ranged, false); GUILayout.EndHorizontal(); }
                if (d.Role == EntityRole.Worker) { GUILayout.BeginHorizontal(); ActionButton(EntityRole.Production, true); ActionButton(EntityRole.Tower, true); GUILayout.EndHorizontal(); ActionButton(EntityRole.Headquarters, true); }
            }
        }
        GUILayout.EndArea();
    }
    /// <summary>
    /// Draws one train or build button for the local player's faction version of the role, with the
    /// matching hotkey name.
    /// </summary>
    private void ActionButton(EntityRole role, bool build)
    {
        var player = session!.Game.Simulation.Player(session.LocalPlayer)!; var definition = Catalog.Get(Catalog.Id(player.Faction, role));
        var hotkey = build ? (role == EntityRole.Tower ? "BuildTower" : role == EntityRole.Production ? "BuildProduction" : "BuildHeadquarters") : role == EntityRole.Soldier ? "TrainSoldier" : role == EntityRole.Worker ? "TrainWorker" : "TrainRanged";
        // Requires enough minerals and gas and a selected, finished entity. For training, that
        // entity must also be able to produce the unit and have fewer than 5 queued items.
        var enabled = GUI.enabled; GUI.enabled = enabled && player.Resources >= definition.Cost && player.Gas >= definition.GasCost && selection.Any(id => { var e = session.Game.Simulation.Find(id); return e is not null && e.ConstructionTicks == 0 && (build || Catalog.CanProduce(Catalog.Get(e.DefinitionId), definition) && e.ProductionQueue.Count < 5); });
        // For training, this replaces the previous check: the button is enabled whenever
        // production.Choose returns a nonzero result for the selection.
        if (!build) GUI.enabled = enabled && production.Choose(session.Game.Simulation, player.Id, selection, definition.Id) != 0;
        // The label shows the cost and the train time, converted from ticks to seconds with
        // Rules.TickRate.
        if (UiButton(Localization.T(definition.Name) + " [" + hotkeys.Key(hotkey)+ "]\n" + definition.Cost + " M / " + definition.GasCost + " G · " + definition.TrainTicks / Rules.TickRate + " s", button)) { if (build) Build(role); else Train(role); }
        // Restores the caller's enabled state so the next controls are not greyed out by this
        // button's checks.
        GUI.enabled = enabled;
    }
}
