/*
 * Turns mouse and keyboard input into camera moves, selections and queued game commands, and draws
 * the immediate-mode menus and confirmation dialog on top of the game view. UpdatePointer and
 * HandleControls read the same shared state: selection, attackMode, buildDefinition and the
 * session. A build or attack-move mode armed by a hotkey is consumed or cancelled by the next left
 * or right click. GroundCommand and UpdatePointer apply the same priority order, so the cursor
 * shown over a target matches the command a right click there would send. OnGUI draws the
 * interface first and the pending confirmation last. While a confirmation is open, every other
 * control is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Strategy.Core;
using UnityEngine;
using UnityCursor = UnityEngine.Cursor;
using UnityInput = UnityEngine.Input;

namespace Strategy.Client
{
public sealed partial class StrategyGameBehaviour : MonoBehaviour
{
    /// <summary>
    /// Chooses the cursor icon and placement preview for this frame. The cases are checked in a
    /// fixed order, and the first match wins: UI or menu blocking, build placement, attack mode,
    /// rally, attack, cargo return, gather, then select, move or normal.
    /// </summary>
    void UpdatePointer()
    {
        // Menus, replays, stopped sessions and a pointer over UI all fall back to the plain cursor
        // with no placement ghost.
        bool blockedByUi = menuOpen || session.IsReplay || !session.Running
            || OverUi(UnityInput.mousePosition);
        if (blockedByUi)
        {
            cursor.Set(CursorIntent.Normal);
            view.ShowPlacement(-1, Vector2.zero, false);
            return;
        }

        Simulation simulation = session.Game.Simulation;
        Vector2 ground = view.GroundPoint(UnityInput.mousePosition);
        // A non-negative buildDefinition means placement mode is armed. The ghost follows the
        // ground point and is tinted by PlacementAllowed.
        if (buildDefinition >= 0)
        {
            bool allowed = PlacementAllowed(ground);
            view.ShowPlacement(buildDefinition, ground, allowed, session.Game.Simulation,
                session.LocalPlayer);
            cursor.Set(allowed ? CursorIntent.Build : CursorIntent.Blocked);
            return;
        }
        // Hides any ghost left over from a placement mode that has just ended.
        view.ShowPlacement(-1, Vector2.zero, false);

        EntityState target = simulation.Find(view.Pick(
            simulation.State, perspective, UnityInput.mousePosition));
        if (attackMode)
        {
            cursor.Set(CursorIntent.Attack);
            return;
        }
        // ownBuildings is true only when some selected entity is the player's own and every
        // selected id is either gone or a building. Such a selection gets the rally cursor.
        bool ownUnits = selection.Any(id => simulation.Find(id)?.Owner == session.LocalPlayer);
        bool ownBuildings = ownUnits && selection.All(id => simulation.Find(id) is not { } entity
            || Catalog.Get(entity.DefinitionId).IsBuilding);
        if (ownUnits && ownBuildings)
        {
            cursor.Set(CursorIntent.Rally);
            return;
        }
        // Owner values below zero are treated as unowned, so neutral entities never show the
        // attack cursor.
        if (target != null && target.Owner >= 0 && target.Owner != session.LocalPlayer && ownUnits)
        {
            cursor.Set(CursorIntent.Attack);
            return;
        }
        if (ReturnDepot(simulation, target) && selection.Any(id => LoadedWorker(
            simulation.Find(id))))
        {
            cursor.Set(CursorIntent.ReturnCargo);
            return;
        }
        // Shows the gather cursor only when at least one selected entity is a worker owned by the
        // local player and the target's role is Resource.
        if (target != null && Catalog.Get(target.DefinitionId).Role ==
            EntityRole.Resource && selection.Any(id =>
                simulation.Find(id)?.Owner == session.LocalPlayer
                && Catalog.Get(simulation.Find(id).DefinitionId).Role ==
                    EntityRole.Worker))
        {
            cursor.Set(CursorIntent.Gather);
            return;
        }
        // Falls through to select when hovering any entity, otherwise to move if the player owns
        // part of the selection.
        cursor.Set(target != null
            ? CursorIntent.Select
            : ownUnits ? CursorIntent.Move : CursorIntent.Normal);
    }

    /// <summary>
    /// An empty problem text from PlacementProblem means the spot is accepted. Any other text is
    /// the reason shown to the player.
    /// </summary>
    bool PlacementAllowed(Vector2 point)
    {
        return PlacementProblem(point) == "";
    }

    /// <summary>
    /// Sends one command for a right click or an attack-move click. Only selected entities owned by
    /// the local player are included, and the kind is picked by the same priority as UpdatePointer.
    /// </summary>
    void GroundCommand(Vector2 point, int targetId, bool forceAttack,
        bool append)
    {
        Simulation simulation = session.Game.Simulation;
        // Enemy or missing ids in the selection are dropped here. An all-foreign selection stops
        // with an error cue before anything is queued.
        int[] own = selection.Where(id => simulation.Find(id)?.Owner ==
            session.LocalPlayer).ToArray();
        if (own.Length == 0)
        {
            notification = Localization.T("Nejdřív vyber vlastní jednotky.");
            Feedback(AudioCue.Error, notification);
            return;
        }
        EntityState target = simulation.Find(targetId);
        bool allBuildings = own.All(id => Catalog.Get(simulation.Find(id).DefinitionId).IsBuilding);
        // Attack-move needs at least one non-building in the owned selection, so a buildings-only
        // selection is rejected with an error.
        if (forceAttack && allBuildings)
        {
            notification = Localization.T("Pro attack move vyber armádu.");
            Feedback(AudioCue.Error, notification);
            return;
        }
        // The chain runs Rally, Attack, AttackMove, ReturnCargo, Gather and then Move. With a null
        // target, target?.Owner >= 0 compares null and is false, so the chain moves on to the
        // forced-attack test.
        CommandKind kind = allBuildings ? CommandKind.Rally
            : target?.Owner >= 0 && target.Owner != session.LocalPlayer
                ? CommandKind.Attack
                : forceAttack ? CommandKind.AttackMove
                : ReturnDepot(simulation, target) && own.Any(id => LoadedWorker(
                    simulation.Find(id)))
                ? CommandKind.ReturnCargo
                : target != null && Catalog.Get(target.DefinitionId).Role ==
                    EntityRole.Resource
                    && own.Any(id => Catalog.Get(simulation.Find(id).DefinitionId).Role ==
                        EntityRole.Worker)
                ? CommandKind.Gather
                : CommandKind.Move;
        // Ground coordinates are scaled by Coordinates.Unit and truncated to integers for the
        // command. TargetId is passed as picked, even when no entity was hit.
        session.Queue(new GameCommand
        {
            Kind = kind,
            EntityIds = own,
            TargetId = targetId,
            X = (int)(point.x * Coordinates.Unit),
            Y = (int)(point.y * Coordinates.Unit),
            Append = append
        });
        // Records a command marker that stays visible for 1.5 seconds of real time. The
        // notification gets a queue prefix when Shift appended the order.
        commandMarker = point;
        markerKind = kind;
        markerUntil = Time.realtimeSinceStartupAsDouble + 1.5;
        notification = (append ? Localization.T("Do fronty: ") : "")
            + CommandLabel(kind);
    }

    /// <summary>
    /// True for a live worker owned by the local player that carries a cargo value above zero.
    /// </summary>
    bool LoadedWorker(EntityState entity)
    {
        return entity != null && entity.Owner == session.LocalPlayer && entity.Cargo > 0
            && Catalog.Get(entity.DefinitionId).Role ==
                EntityRole.Worker;
    }

    /// <summary>
    /// A valid drop-off is the local player's own headquarters that still has hit points and has
    /// finished construction (ConstructionTicks of 0). The simulation parameter is not read.
    /// </summary>
    bool ReturnDepot(Simulation simulation, EntityState target)
    {
        return target != null && target.Owner == session.LocalPlayer
            && target.Hp > 0 && target.ConstructionTicks == 0
            && Catalog.Get(target.DefinitionId).Role ==
                EntityRole.Headquarters;
    }

    /// <summary>
    /// Processes one frame of input in this order: group hotkeys, camera slots, panning and zoom,
    /// the home key, command hotkeys, then left and right mouse buttons. Several branches return
    /// early, which skips the work after them for that frame.
    /// </summary>
    void HandleControls()
    {
        // GetKeyUp is included so that a Ctrl or Shift released in the same frame as the click
        // still counts as held.
        bool typeSelection =
            UnityInput.GetKey(KeyCode.LeftControl) || UnityInput.GetKey(KeyCode.RightControl)
            || UnityInput.GetKeyUp(KeyCode.LeftControl) || UnityInput.GetKeyUp(KeyCode.RightControl), append =
            UnityInput.GetKey(KeyCode.LeftShift) || UnityInput.GetKey(KeyCode.RightShift)
            || UnityInput.GetKeyUp(KeyCode.LeftShift) || UnityInput.GetKeyUp(KeyCode.RightShift);
        // Ten control groups, 0 to 9, each looked up by the hotkey name "Group" plus its index.
        for (int group = 0; group < 10; group++)
        {
            if (hotkeys.Down("Group" + group))
            {
                HandleGroupHotkey(group, typeSelection, append);
            }
        }
        // Four camera slots. Shift plus the key stores the current view center, and the key alone
        // jumps back to it. Messages number the slots from 1, so slot index 0 is shown as 1.
        for (int slot = 0; slot < 4; slot++)
        {
            if (!hotkeys.Down("Camera" + slot)) continue;
            if (append)
            {
                cameraSlots[slot] = view.Center;
                notification = Localization.T("Pozice kamery ") + (slot + 1)
                    + Localization.T(" uložená.");
                Feedback(AudioCue.Camera, notification);
            }
            else if (cameraSlots[slot].HasValue)
            {
                view.SetCenter(cameraSlots[slot].Value);
                Feedback(AudioCue.Camera, Localization.T("Kamera ") + (slot + 1));
            }
            else
            {
                Feedback(AudioCue.Error,
                    Localization.T("Pozice kamery ještě není uložená"));
            }
        }
        // Keyboard and screen-edge directions are summed and then clamped to length 1. For
        // example, left plus up gives (-1, 1), with length about 1.41, which is scaled to about
        // (-0.71, 0.71), so diagonals are not faster.
        Vector2 pan = Vector2.zero;
        if (hotkeys.Held("PanLeft")) pan.x -= 1;
        if (hotkeys.Held("PanRight")) pan.x += 1;
        if (hotkeys.Held("PanUp")) pan.y += 1;
        if (hotkeys.Held("PanDown")) pan.y -= 1;
        pan += CameraNavigation.EdgeDirection(UnityInput.mousePosition,
            new Vector2(Screen.width, Screen.height), edgeScroll, Application.isFocused,
            UnityInput.GetMouseButton(2));
        pan = Vector2.ClampMagnitude(pan, 1);
        // Pan speed uses unscaled delta time, so the camera still moves while the game is paused.
        view.Pan(pan * Time.unscaledDeltaTime * CameraNavigation.Speed);
        // Middle-button drag pans by mouse delta in addition to the key and edge pan, and only
        // while the window has focus.
        if (UnityInput.GetMouseButton(2) && Application.isFocused)
        {
            view.Pan(CameraNavigation.DragDelta(new Vector2(UnityInput.GetAxis("Mouse X"),
                UnityInput.GetAxis("Mouse Y")), invertMouseDrag));
        }
        if (!OverUi(UnityInput.mousePosition)) view.Zoom(-UnityInput.mouseScrollDelta.y);
        // A camera cue plays only when the pan direction changes by more than 0.1 in length, when
        // a middle-drag moves, or when the wheel scrolls. The cue is throttled to one every 0.18
        // seconds of real time.
        bool cameraIntentChanged = (pan.sqrMagnitude > 0f
            && (pan - previousCameraPan).sqrMagnitude > 0.01f)
            || (UnityInput.GetMouseButton(2)
                && Mathf.Abs(UnityInput.GetAxis("Mouse X"))
                + Mathf.Abs(UnityInput.GetAxis("Mouse Y")) > 0.01f)
            || UnityInput.mouseScrollDelta.y != 0;
        if (cameraIntentChanged
            && Time.realtimeSinceStartupAsDouble >= nextCameraCue)
        {
            Feedback(AudioCue.Camera, Localization.T("Kamera"));
            nextCameraCue = Time.realtimeSinceStartupAsDouble + .18;
        }
        // Storing this frame's pan lets a steady held direction stay silent on later frames.
        previousCameraPan = pan;
        if (hotkeys.Down("Home"))
        {
            // Jumps to the first headquarters of the local player in the entity list. Fixed-point
            // positions are divided by 256 to get view coordinates.
            EntityState headquarters = session.Game.Simulation.State.Entities.Find(e =>
                e.Owner == session.LocalPlayer && Catalog.Get(e.DefinitionId).Role ==
                    EntityRole.Headquarters);
            if (headquarters != null)
            {
                view.SetCenter(new Vector2(headquarters.X / 256f, headquarters.Y / 256f));
                Feedback(AudioCue.Camera, Localization.T("Kamera na hlavní budovu"));
            }
            else
            {
                Feedback(AudioCue.Error, Localization.T("Hlavní budova není dostupná"));
            }
        }
        // Command hotkeys are ignored during replays. Arming attack-move clears any pending build
        // placement, so only one mode is active at a time.
        if (!session.IsReplay)
        {
            if (hotkeys.Down("AttackMove"))
            {
                attackMode = true;
                buildDefinition = -1;
                Feedback(AudioCue.Command,
                    Localization.T("Útok za pohybu · klikni na cíl"));
            }
            if (hotkeys.Down("Stop")) Issue(CommandKind.Stop);
            if (hotkeys.Down("ReturnCargo")) Issue(CommandKind.ReturnCargo);
            if (hotkeys.Down("TrainWorker")) Train(EntityRole.Worker);
            if (hotkeys.Down("TrainSoldier")) Train(EntityRole.Soldier);
            if (hotkeys.Down("TrainRanged")) Train(EntityRole.Ranged);
            if (hotkeys.Down("BuildProduction")) Build(EntityRole.Production);
            if (hotkeys.Down("BuildTower")) Build(EntityRole.Tower);
            if (hotkeys.Down("BuildHeadquarters")) Build(EntityRole.Headquarters);
        }
        // Left click either spends an armed mode or starts a selection. During a replay the armed
        // modes are skipped, and the click always starts selecting.
        if (UnityInput.GetMouseButtonDown(0) && !OverUi(UnityInput.mousePosition))
        {
            if ((attackMode || buildDefinition >= 0) && !session.IsReplay)
            {
                Vector2 point = view.GroundPoint(UnityInput.mousePosition);
                if (buildDefinition >= 0)
                {
                    // A rejected spot keeps placement mode armed and returns at once, so this
                    // frame's selection and right-click handling are skipped.
                    string problem = PlacementProblem(point);
                    if (problem != "")
                    {
                        notification = problem;
                        Feedback(AudioCue.Error, notification, point);
                        return;
                    }

                    // The build command carries the whole selection. Build already required a
                    // worker to be among the selected entities.
                    session.Queue(new GameCommand
                    {
                        Kind = CommandKind.Build, EntityIds = selection.ToArray(),
                        X = (int)(point.x * Coordinates.Unit),
                        Y = (int)(point.y * Coordinates.Unit), DefinitionId = buildDefinition
                    });
                    buildDefinition = -1;
                }
                else
                {
                    GroundCommand(point, view.Pick(session.Game.Simulation.State, perspective,
                        UnityInput.mousePosition), true, append);
                    attackMode = false;
                }
            }
            else
            {
                // ClickModifiers is read as bit flags: 1 adds type selection and 2 adds to the
                // selection. Both are stored alongside the keyboard modifiers at press time.
                int modifiers = ClickModifiers();
                selecting = true;
                typeSelectionClick = typeSelection || (modifiers & 1) != 0;
                shiftSelectionClick = append || (modifiers & 2) != 0;
                dragStart = UnityInput.mousePosition;
            }
        }
        // On release, a movement under 6 pixels (squared distance below 36) counts as a
        // click-pick. Anything longer is a box selection.
        if (UnityInput.GetMouseButtonUp(0) && selecting)
        {
            selecting = false;
            Vector2 finish = UnityInput.mousePosition;
            int modifiers = ClickModifiers();
            bool addToSelection = append || shiftSelectionClick || (modifiers & 2) != 0;
            // Without an add modifier the old selection is cleared before the new one is built. An
            // empty pick therefore ends with nothing selected.
            if (!addToSelection) selection.Clear();
            if ((finish - dragStart).sqrMagnitude < 36)
            {
                int picked = view.Pick(session.Game.Simulation.State, perspective, finish);
                SelectClickedType(picked, finish, typeSelection || typeSelectionClick
                    || (modifiers & 1) != 0, addToSelection);
            }
            else
            {
                // Drag releases are registered with selectionClicks too, presumably so a following
                // click is not read as part of a double click.
                selectionClicks.Register(0, finish, Time.realtimeSinceStartupAsDouble);
                Rect bounds = SelectionRect(dragStart, finish, false);
                foreach (EntityState entity in session.Game.Simulation.State.Entities)
                {
                    // Outside replays only the local player's units can be boxed. In replays any
                    // owned unit can be. Buildings, unowned entities and entities not visible from
                    // the current perspective are always skipped.
                    if (!session.IsReplay && entity.Owner != session.LocalPlayer) continue;
                    if (Catalog.Get(entity.DefinitionId).IsBuilding || entity.Owner < 0 ||
                        !StrategyView.Visible(session.Game.Simulation.State, entity, perspective))
                    {
                        continue;
                    }
                    // Unit positions are projected to screen space and tested against the non-GUI
                    // rectangle, which uses the same bottom-left origin as Input.mousePosition.
                    Vector3 screen = view.Camera.WorldToScreenPoint(view.Position(entity));
                    if (bounds.Contains(screen) && !selection.Contains(entity.Id))
                        selection.Add(entity.Id);
                }
            }
            Feedback(AudioCue.Select, selection.Count > 0
                ? Localization.T("Vybráno ") + selection.Count + Localization.T(" objektů")
                : Localization.T("Výběr zrušen"), view.GroundPoint(finish));
        }
        // Right click first cancels an armed attack or build mode and returns. Only a right click
        // with no mode armed issues a ground command.
        if (UnityInput.GetMouseButtonDown(1) && !OverUi(UnityInput.mousePosition) && !session.IsReplay)
        {
            if (attackMode || buildDefinition >= 0)
            {
                attackMode = false;
                buildDefinition = -1;
                Feedback(AudioCue.Interface, Localization.T("Příkaz zrušen"));
                return;
            }
            Vector2 point = view.GroundPoint(UnityInput.mousePosition);
            int target = view.Pick(session.Game.Simulation.State, perspective,
                UnityInput.mousePosition);
            GroundCommand(point, target, false, append);
        }
    }

    /// <summary>
    /// Builds a rectangle from two corners given in any order. When gui is true, y is flipped with
    /// Screen.height because IMGUI measures from the top edge while Input.mousePosition measures
    /// from the bottom.
    /// </summary>
    static Rect SelectionRect(Vector2 start, Vector2 end, bool gui)
    {
        if (gui) { start.y = Screen.height - start.y; end.y = Screen.height - end.y; }
        return Rect.MinMaxRect(Mathf.Min(start.x, end.x), Mathf.Min(start.y, end.y),
            Mathf.Max(start.x, end.x), Mathf.Max(start.y, end.y));
    }

    /// <summary>
    /// Centers the view on the average position of selected entities that still exist. Ids that no
    /// longer resolve are skipped, and the camera stays put if none remain.
    /// </summary>
    void CenterSelection()
    {
        if (selection.Count == 0) return;
        Vector2 center = Vector2.zero; int count = 0;
        foreach (int id in selection)
        {
            EntityState entity = session.Game.Simulation.Find(id);
            if (entity == null) continue;
            center += new Vector2(entity.X / 256f, entity.Y / 256f);
            count++;
        }
        if (count > 0) view.SetCenter(center / count);
    }

    void Issue(CommandKind kind)
    {
        // Sends the raw selection, including ids the player does not own, and leaves filtering to
        // the receiver of the command.
        session.Queue(new GameCommand { Kind = kind, EntityIds = selection.ToArray() });
    }

    /// <summary>
    /// Trains the local faction's unit for the role. production.Choose picks the producing building
    /// and returns 0 when none can be used, which only shows an error.
    /// </summary>
    void Train(EntityRole role)
    {
        Simulation simulation = session.Game.Simulation;
        PlayerState player = simulation.Player(session.LocalPlayer);
        if (player == null) return;
        EntityDefinition definition = Catalog.Get(Catalog.Id(player.Faction,
            role));
        int producer = production.Choose(simulation, player.Id, selection, definition.Id);
        if (producer == 0)
        {
            Feedback(AudioCue.Error,
                Localization.T("Výroba není dostupná · zkontroluj budovu, zdroje, populaci a frontu"));
            return;
        }
        session.Queue(new GameCommand
            { Kind = CommandKind.Train, EntityIds = new[] { producer }, DefinitionId = definition.Id });
    }

    /// <summary>
    /// Arms placement mode for the faction's building of this role, but only when a worker owned by
    /// the player is selected. Arming it clears attack mode.
    /// </summary>
    void Build(EntityRole role)
    {
        PlayerState player = session.Game.Simulation.Player(session.LocalPlayer);
        if (player == null) return;
        bool hasWorker = selection.Any(id =>
        {
            EntityState entity = session.Game.Simulation.Find(id);
            return entity != null && entity.Owner == player.Id
                && Catalog.Get(entity.DefinitionId).Role ==
                    EntityRole.Worker;
        });
        if (!hasWorker)
        {
            Feedback(AudioCue.Error, Localization.T("Pro stavbu vyber dělníka"));
            return;
        }
        buildDefinition = Catalog.Id(player.Faction, role);
        attackMode = false;
        Feedback(AudioCue.Build, Localization.T("Umístit: ") +
            Localization.T(Catalog.Get(buildDefinition).Name));
    }

    /// <summary>
    /// Builds the GUI styles and background texture once. title works as the already-built flag, so
    /// later calls return immediately.
    /// </summary>
    void Styles()
    {
        if (title != null) return;
        background = new Texture2D(1, 1);
        background.SetPixel(0, 0, new Color(.055f, .075f, .11f, .97f));
        background.Apply();
        title = new GUIStyle(GUI.skin.label)
        {
            fontSize = 30, fontStyle = FontStyle.Bold, wordWrap = true
        };
        title.normal.textColor = new Color(.8f, .92f, 1);
        subtitle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true
        };
        body = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
        small = new GUIStyle(body) { fontSize = 12 };
        button = new GUIStyle(GUI.skin.button) { fontSize = 14,
            padding = new RectOffset(12, 12, 8, 8) };
        panel = new GUIStyle(GUI.skin.box)
        {
            padding = new RectOffset(20, 20, 16, 16), normal = { background = background }
        };
        // These lines change the shared GUI.skin defaults for labels and text fields as well as
        // the private styles.
        GUI.skin.label.fontSize = 14;
        GUI.skin.textField.fontSize = 15;
    }

    /// <summary>
    /// Runs once per IMGUI event. While a confirmation is pending, the rest of the interface is
    /// drawn disabled, and the previous GUI.enabled value is restored so the dialog drawn
    /// afterwards stays clickable.
    /// </summary>
    void OnGUI()
    {
        Styles();
        bool blockedByConfirmation = confirmedAction != null;
        bool previousGuiEnabled = GUI.enabled;
        GUI.enabled = !blockedByConfirmation;
        DrawInterface();
        GUI.enabled = previousGuiEnabled;
        SavePreferences(false);
        if (confirmedAction != null) DrawConfirmation();
    }

    /// <summary>
    /// Lets the quit through during a smoke run (unless confirmationSmoke is set) or after
    /// approval. Otherwise it opens the quit dialog and returns false to hold the quit.
    /// </summary>
    bool WantsToQuit()
    {
        if (smoke && !confirmationSmoke) return true;
        if (quitApproved) return true;
        ConfirmQuit();
        return false;
    }

    void ConfirmQuit()
    {
        // The accept action sets quitApproved before calling Application.Quit, so a repeated quit
        // check passes instead of reopening the dialog.
        Confirm(Localization.T(editing
                ? "Opravdu ukončit aplikaci? Neuložené úpravy mapy se ztratí."
                : "Opravdu ukončit aplikaci? Rozehraný zápas skončí."),
            () =>
            {
                quitApproved = true;
                Application.Quit();
            }, "Ukončit hru", editing ? "Pokračovat v editoru" :
                session?.Game != null ? "Pokračovat ve hře" : "Zrušit");
    }

    /// <summary>
    /// Opens the modal dialog. A second request is ignored while one is pending, so the first
    /// action wins. It also opens the menu, cancels any key binding in progress, and pauses offline
    /// sessions only.
    /// </summary>
    void Confirm(string text, System.Action action,
        string accept = "Pokračovat", string cancel = "Zrušit")
    {
        if (confirmedAction != null) return;
        confirmationText = text;
        confirmationAccept = accept;
        confirmationCancel = cancel;
        confirmedAction = action;
        menuOpen = true;
        bindingAction = "";
        if (session is { Online: false }) session.Paused = true;
    }

    /// <summary>
    /// Runs action directly unless something would be lost: unsaved editor changes, a running
    /// non-replay match, or an online session still waiting for its game. In those cases the player
    /// confirms first.
    /// </summary>
    void ReplaceSession(System.Action action)
    {
        if (editing && editorDirty)
        {
            Confirm(Localization.T(
                    "Opustit editor a pokračovat? Neuložené úpravy mapy nejprve ulož do souboru."),
                action, "Opustit editor",
                "Pokračovat v editoru");
        }
        else if (session is { Running: true, IsReplay: false })
        {
            Confirm(Localization.T("Opravdu opustit aktuální zápas a pokračovat?"),
                action, "Pokračovat", "Zrušit");
        }
        else if (session is { Online: true, Game: null })
        {
            Confirm(Localization.T("Opravdu opustit aktuální zápas a pokračovat?"),
                action, "Pokračovat", "Zrušit");
        }
        else action();
    }

    /// <summary>
    /// The cancel label decides what resumes. Only the editor and in-game labels restore play; any
    /// other label leaves the menu open.
    /// </summary>
    void CancelConfirmation()
    {
        confirmedAction = null;
        if (confirmationCancel == "Pokračovat v editoru") ResumeEditor();
        else if (confirmationCancel == "Pokračovat ve hře") { menuOpen = false; if (session is { Online: false }) session.Paused = false; }
        Feedback(AudioCue.Interface, Localization.T("Zrušeno"));
    }

    /// <summary>
    /// Clears the pending action before invoking it, so the action itself can open a new
    /// confirmation without Confirm's early return blocking it.
    /// </summary>
    void AcceptConfirmation()
    {
        System.Action action = confirmedAction;
        confirmedAction = null;
        action?.Invoke();
    }

    /// <summary>
    /// Dims the whole screen at 70% black and centers a 480 by 190 panel, narrowed to screen width
    /// minus 32 on small screens. The panel rect is appended to uiRects with the other drawn areas.
    /// </summary>
    void DrawConfirmation()
    {
        GUI.color = new Color(0, 0, 0, .70f);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = Color.white;
        const int width = 480, height = 190;
        float maxWidth = Mathf.Min(width, Screen.width - 32);
        Rect rect = new((Screen.width - maxWidth) / 2, (Screen.height - height) / 2, maxWidth, height);
        uiRects.Add(rect);
        GUILayout.BeginArea(rect, panel);
        GUILayout.Label(Localization.T("Potvrzení"), subtitle);
        GUILayout.Space(8);
        GUILayout.Label(confirmationText, body);
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        if (UiButton(Localization.T(confirmationCancel), button)) CancelConfirmation();
        if (UiButton(Localization.T(confirmationAccept), button)) AcceptConfirmation();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Draws one frame of interface. uiRects and queueTooltip are reset first because the HUD
    /// refills them during the draw. Editor mode, key binding, the HUD, the results screen and the
    /// menu pages are handled in that order.
    /// </summary>
    void DrawInterface()
    {
        Styles();
        uiRects.Clear();
        queueTooltip = "";
        if (editing && !menuOpen)
        {
            DrawEditor();
            DrawActionFeedback();
            return;
        }
        // While a key is being bound, the next KeyDown is consumed. Escape aborts the binding.
        // Otherwise Bind returns an error text, or empty on success, and the binding stays active
        // until a key is accepted.
        if (bindingAction != "" && Event.current.type == EventType.KeyDown)
        {
            if (Event.current.keyCode == KeyCode.Escape) bindingAction = "";
            else
            {
                notification = hotkeys.Bind(bindingAction, Event.current.keyCode);
                Feedback(notification == "" ? AudioCue.Ready : AudioCue.Error,
                    notification == "" ? Localization.T("Klávesa uložená") : notification);
                if (notification == "") bindingAction = "";
            }
            Event.current.Use();
        }
        if (session?.Game != null)
        {
            view.Overlay(session.Game.Simulation.State, perspective, selection);
            DrawHud();
            if (!menuOpen && queueTooltip != "")
            {
                // The tooltip is placed 12 pixels right of the pointer and clamped to stay 8
                // pixels inside the screen. It sits above the pointer but no higher than y = 56.
                float tooltipWidth = Mathf.Min(330, Screen.width - 16);
                GUIContent content = new(queueTooltip);
                float height = small.CalcHeight(content, tooltipWidth - 24) + 18;
                Vector2 pointer = Event.current.mousePosition;
                Rect rect = new(Mathf.Clamp(pointer.x + 12, 8,
                        Screen.width - tooltipWidth - 8),
                    Mathf.Max(56, pointer.y - height - 12), tooltipWidth, height);
                GUI.Box(rect, "", panel);
                GUI.Label(new Rect(rect.x + 12, rect.y + 9, rect.width - 24, rect.height - 18),
                    queueTooltip, small);
            }
            DrawActionFeedback();
            if (selecting)
            {
                Rect r = SelectionRect(dragStart, UnityInput.mousePosition, true);
                GUI.color = new Color(.4f, .85f, 1, .18f);
                GUI.DrawTexture(r, Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Box(r, "");
            }
            // A finished live match shows results instead of the menu. A replay keeps showing its
            // HUD.
            if (session.Game.Simulation.State.Finished && !session.IsReplay && !menuOpen)
            {
                DrawResults();
                return;
            }
            if (!menuOpen) return;
        }
        DrawActionFeedback();
        if (editing || session?.Game != null)
        {
            GUI.color = new Color(0, 0, 0, .55f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
        // The menu is at most 900 by 650 with a 20-pixel margin. On a 1920 by 1080 screen it is
        // placed at x = 510 and y = 215.
        Rect menu = new((Screen.width - Mathf.Min(900, Screen.width - 40)) / 2,
            Mathf.Max(20, (Screen.height - 650) / 2),
            Mathf.Min(900, Screen.width - 40),
            Mathf.Min(650, Screen.height - 40));
        uiRects.Add(menu);
        GUILayout.BeginArea(menu, panel);
        switch (page)
        {
            case Page.Main: DrawMain(); break;
            case Page.Setup: DrawMatchSetup(); break;
            case Page.Settings: DrawSettings(); break;
            case Page.Licenses: DrawLicenses(); break;
            case Page.Replays: DrawReplays(); break;
            case Page.Network: DrawNetwork(); break;
        }
        GUILayout.EndArea();
    }

    void DrawMain() => DrawHomeMenu();

    /// <summary>
    /// Draws a back button that switches to the target page, which is the main page by default.
    /// </summary>
    void Back(Page target = Page.Main)
    {
        if (UiButton(Localization.T("Zpět"), button, GUILayout.Width(100))) page = target;
    }

    /// <summary>
    /// Lists one toggle per LanguageChoice value. Picking a different language clears the current
    /// notification and action-feedback texts, so messages already in the old language are not left
    /// on screen.
    /// </summary>
    void DrawLanguageControls()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localization.T("Jazyk"), body, GUILayout.Width(80));
        foreach (LanguageChoice choice in Enum.GetValues(typeof(LanguageChoice)))
        {
            string label = choice == LanguageChoice.Automatic
                ? Localization.T("Automaticky podle systému")
                : choice == LanguageChoice.English ? "English" : "Čeština";
            if (UiToggle(Localization.Choice == choice, label, button)
                && Localization.Choice != choice)
            {
                Localization.SetChoice(choice);
                notification = "";
                actionFeedbackText = "";
            }
        }
        GUILayout.EndHorizontal();
        if (Localization.Choice == LanguageChoice.Automatic)
            GUILayout.Label(Localization.T("Automaticky: ") + (Localization.IsCzech
                ? "Čeština" : "English"), small);
    }
}
}
