/*
 * Draws the home menu and match-setup pages, shows a build-placement hint beside the cursor,
 * stores menu and view preferences in PlayerPrefs, and runs a production smoke check. The GUI is
 * immediate-mode, so each Draw call both lays out its controls and reacts to clicks by changing
 * shared fields such as page, faction, playerCount, selectedMap and useCustomMap. LoadPreferences
 * fills those same fields from saved JSON, and SavePreferences serializes them back.
 * PlacementProblem returns an empty string when a build spot is valid and a message otherwise;
 * DrawPlacementHint shows that result in a box near the mouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client
{
    public sealed partial class StrategyGameBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Picks one of three modes: the editor if editing is set, otherwise a running match if
        /// session?.Game is non-null, otherwise the plain start menu. In the wide layout the
        /// actions sit in a left column about 52% of (MenuWidth − 24) wide, with a summary card on
        /// the right. The narrow layout has no card and instead shows a single "new game" button
        /// during a match.
        /// </summary>
        void DrawHomeMenu()
        {
            MenuStyles();
            RememberCustomMenuMap();
            bool active = session?.Game!=null; mainScroll=GUILayout.BeginScrollView(mainScroll);
            GUILayout.Label(editing?Localization.T("Menu editoru"):active?Localization.T("Menu zápasu"):"STRATEGY",title);
            GUILayout.Label(editing?Localization.T("Mapa, historie úprav a kamera zůstávají otevřené."):active?Localization.T("Tvůj zápas zůstává otevřený."):Localization.T("Vybuduj základnu. Veď armádu. Ovládni mapu."),menuCaption); GUILayout.Space(18);
            // This BeginHorizontal/BeginVertical pair is closed by the block that tests WideMenu
            // again below. Both tests must see the same value within one pass, or the layout
            // groups stop matching.
            if (WideMenu) { GUILayout.BeginHorizontal(); GUILayout.BeginVertical(GUILayout.Width((MenuWidth - 24) * .52f)); }
            if(editing){
                if(UiButton(Localization.T("Pokračovat v editoru"),menuPrimary,GUILayout.Height(54))) ResumeEditor();
                if(UiButton(Localization.T("Uložit mapu"),menuButton,GUILayout.Height(38))) SaveMap();
                GUILayout.Label(editMap.Name+" · "+editMap.Width+" × "+editMap.Height+(editorDirty?Localization.T(" · neuloženo"): ""),menuCaption);
                if(UiButton(MenuAction("Hra s boty","Vyber mapu, rasu a soupeře."),menuButton,GUILayout.Height(62))) OpenMatchSetup(Page.Main);
            }else if(active){
                // Resuming unpauses only offline sessions. An online session's pause state is left
                // untouched here.
                if(UiButton(Localization.T("Pokračovat ve hře"),menuPrimary,GUILayout.Height(54))){menuOpen=false;if(!session.Online)session.Paused=false;}
                if(UiButton(Localization.T("Uložit replay"),menuButton,GUILayout.Height(38))) SaveReplay();
                // Surrender is offered only in a live, running, non-replay match and goes through
                // Confirm first. It is queued as a GameCommand instead of ending the game
                // directly, then the menu closes and the session unpauses.
                if(!session.IsReplay&&session.Running&&UiButton(Localization.T("Vzdát se"),menuButton,GUILayout.Height(38))) Confirm(Localization.T("Opravdu se vzdát tohoto zápasu?"),()=>{session.Queue(new GameCommand{Kind=CommandKind.Surrender});menuOpen=false;session.Paused=false;},"Vzdát se","Pokračovat ve hře");
                // Leaving swaps in a fresh session through NewSession and keeps the menu open on
                // the main page.
                if(UiButton(Localization.T("Opustit zápas"),menuButton,GUILayout.Height(38))) Confirm(Localization.T("Opravdu opustit zápas? Neuložený replay se ztratí."),()=>{NewSession();menuOpen=true;page=Page.Main;},"Opustit zápas","Pokračovat ve hře");
            }else{
                if(UiButton(MenuAction("Hra s boty","Vyber mapu, rasu a soupeře."),menuPrimary,GUILayout.Height(72))) OpenMatchSetup(Page.Main);
                if(UiButton(MenuAction("Multiplayer","Založ místnost nebo se připoj k přátelům."),menuButton,GUILayout.Height(72))) page=Page.Network;
            }
            if(WideMenu){GUILayout.EndVertical();GUILayout.Space(24);GUILayout.BeginVertical(menuCard,GUILayout.ExpandWidth(true));
                GUILayout.Label(Localization.T(active?"Aktuální zápas":"Příští zápas"),subtitle);GUILayout.Space(8);
                // A custom map shows its own name; a built-in map falls back to its MapId.
                if(active){var setup=session.Setup;GUILayout.Label(setup.CustomMap?.Name??setup.MapId,menuLabel);GUILayout.Label(setup.Width+" × "+setup.Height+" · "+setup.Players.Count+Localization.T(" hráči"),menuCaption);}else DrawMatchSummary();
                GUILayout.Space(12);
                if(UiButton(Localization.T(active?"Nová hra":"Upravit nastavení zápasu"),menuButton,GUILayout.Height(40))) OpenMatchSetup(Page.Main);
                GUILayout.EndVertical();GUILayout.EndHorizontal();
            }
            else if(active&&UiButton(Localization.T("Nová hra"),menuButton,GUILayout.Height(38))) OpenMatchSetup(Page.Main);
            GUILayout.Space(20);GUILayout.Label(Localization.T("Nástroje"),menuCaption);GUILayout.BeginHorizontal();
            // The same button either resumes the current editor or opens the editor through
            // ReplaceSession, depending on the editing flag.
            if(UiButton(Localization.T(editing?"Pokračovat v editoru":"Editor map"),menuButton,GUILayout.Height(44))){if(editing)ResumeEditor();else ReplaceSession(OpenEditor);}GUILayout.Space(8);
            if(UiButton(Localization.T("Replaye"),menuButton,GUILayout.Height(44))) page=Page.Replays;GUILayout.Space(8);
            if(UiButton(Localization.T("Nastavení"),menuButton,GUILayout.Height(44))) page=Page.Settings;GUILayout.EndHorizontal();
            if(active&&UiButton(Localization.T("Multiplayer"),menuButton,GUILayout.Height(36))) page=Page.Network;
            GUILayout.Space(20);DrawCompactLanguage();GUILayout.Space(8);GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.T("Prototyp")+" · "+Rules.Version,menuCaption);GUILayout.FlexibleSpace();
            if(UiButton(Localization.T("Licence a poděkování"),menuButton,GUILayout.Height(34))) page=Page.Licenses;GUILayout.Space(8);
            if(UiButton(Localization.T("Ukončit hru"),menuButton,GUILayout.Height(34))) ConfirmQuit();GUILayout.EndHorizontal();
            // The notification line appears only when the string is non-empty.
            if(notification!=""){GUILayout.Space(8);GUILayout.Label(notification,menuCaption);}GUILayout.EndScrollView();
        }
        /// <summary>
        /// Draws one toggle for each LanguageChoice value. Choosing a different language calls
        /// SetChoice(choice, true) and clears both notification and actionFeedbackText. The Choice
        /// != choice test stops a click on the already-selected option from being applied again.
        /// </summary>
        void DrawCompactLanguage()
        {
            MenuStyles(); GUILayout.BeginHorizontal(); GUILayout.Label(Localization.T("Jazyk"),menuCaption,GUILayout.Width(56));
            foreach(LanguageChoice choice in Enum.GetValues(typeof(LanguageChoice))){string label=choice==LanguageChoice.English?"English":choice==LanguageChoice.Automatic?Localization.T("Systém"):"Čeština";if(UiToggle(Localization.Choice==choice,label,menuCompact,GUILayout.Width(82),GUILayout.Height(30))&&Localization.Choice!=choice){Localization.SetChoice(choice,true);notification="";actionFeedbackText="";}GUILayout.Space(4);}
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Back returns to setupReturn. The bottom button either goes back to the network page,
        /// when setup was opened from there, or starts an offline game with bots.
        /// </summary>
        void DrawMatchSetup()
        {
            MenuStyles();RememberCustomMenuMap();
            GUILayout.BeginHorizontal();GUILayout.Label(Localization.T("Nová hra"),title);GUILayout.FlexibleSpace();Back(setupReturn);GUILayout.EndHorizontal();
            GUILayout.Label(Localization.T("Nastav zápas a potom ho spusť."),menuCaption);GUILayout.Space(12);
            setupScroll=GUILayout.BeginScrollView(setupScroll);
            GUILayout.Label(Localization.T("Tvoje rasa"),subtitle);
            if(WideMenu) GUILayout.BeginHorizontal();
            // Any faction other than Frontier or Aegis gets the third description. The spacing is
            // skipped after Mire, so Mire is treated as the last entry.
            foreach(Faction f in Enum.GetValues(typeof(Faction))){string description=f==Faction.Frontier?"Lidé a moderní technologie":f==Faction.Aegis?"Magie a ochranné štíty":"Slizcí mimozemšťané";if(UiToggle(faction==f,MenuAction(Catalog.FactionName(f),description),menuChoice,GUILayout.Height(58)))faction=f;if(WideMenu&&f!=Faction.Mire)GUILayout.Space(8);}
            if(WideMenu) GUILayout.EndHorizontal();
            GUILayout.Space(14);GUILayout.BeginHorizontal();GUILayout.Label(Localization.T("Celkem hráčů"),menuLabel,GUILayout.Width(145));
            // Only 2, 3 or 4 players can be chosen, which matches the clamp in LoadPreferences.
            for(int i=2;i<=4;i++){if(UiToggle(playerCount==i,i.ToString(),menuChoice,GUILayout.Width(56),GUILayout.Height(34)))playerCount=i;GUILayout.Space(6);}
            GUILayout.EndHorizontal();GUILayout.Label(Localization.T("V lokální hře ostatní hráče ovládají boti."),menuCaption);
            botAttacks=UiToggle(botAttacks,Localization.T("Povolit útoky AI soupeřů"));GUILayout.Label(Localization.T(botAttacks?"AI zahájí první výpad nejdřív ve 2:00.":"AI těží a vyrábí, ale její jednotky ani věže neútočí. Platí pro nový lokální zápas."),menuCaption);
            GUILayout.Space(14);GUILayout.Label(Localization.T("Mapa"),subtitle);GUILayout.Label(MenuMapName+" · "+MenuMapSize,menuLabel);GUILayout.Space(6);
            if(WideMenu) GUILayout.BeginHorizontal();
            // Map choices are compared by reference. The showcase map is
            // built once and reused, so its identity matches on later frames and when saving.
            if(UiToggle(useCustomMap&&selectedMap==showcaseMenuMap,MenuAction("World showcase","128 × 128 · všechny terény a objekty"),menuChoice,GUILayout.Height(58))){showcaseMenuMap= showcaseMenuMap ?? ShowcaseMap.Create();selectedMap=showcaseMenuMap;useCustomMap=true;mapFile=ShowcaseMap.FileName;}if(WideMenu)GUILayout.Space(8);
            // The two built-in maps are encoded as useCustomMap false together with the
            // fourFrontiers flag: true means Four Frontiers and false means Terraces.
            if(UiToggle(!useCustomMap&&fourFrontiers,MenuAction("Four Frontiers","64 × 64 · čtyři rohové základny"),menuChoice,GUILayout.Height(58))){fourFrontiers=true;useCustomMap=false;}if(WideMenu)GUILayout.Space(8);
            if(UiToggle(!useCustomMap&&!fourFrontiers,MenuAction("Terraces","48 × 48 · jednoduchá testovací mapa"),menuChoice,GUILayout.Height(58))){fourFrontiers=false;useCustomMap=false;}
            if(WideMenu) GUILayout.EndHorizontal();
            // The editor-map choice is shown only after a custom map has been remembered or
            // loaded. It is matched by reference, just like the showcase map.
            if(customMenuMap!=null&&UiToggle(useCustomMap&&selectedMap==customMenuMap,Localization.T("Mapa z editoru: ")+customMenuMap.Name,menuChoice,GUILayout.Height(38))){selectedMap=customMenuMap;mapFile=customMenuMapFile;useCustomMap=true;}
            GUILayout.Space(10);showQuickHelp=UiToggle(showQuickHelp,Localization.T("Základní ovládání"));
            if(showQuickHelp){
                GUILayout.Label(Localization.T("LMB výběr / box · Ctrl + klik nebo dvojklik vybere stejný typ · RMB pohyb, útok, těžba nebo rally · A + LMB útok za pohybu\nShift řadí rozkazy. Ctrl + číslo uloží skupinu, Shift + číslo přidává, dvojí číslo centruje.\nShift + F5–F8 uloží kameru, F5–F8 ji vyvolá. Okraje nebo šipky posouvají, prostřední tlačítko táhne, kolečko přibližuje."),menuCaption);
                GUILayout.Label(Localization.T("Začínáš se 4 dělníky, hlavní a výrobní budovou."),menuCaption);
            }
            GUILayout.EndScrollView();GUILayout.Space(12);if(notification!="")GUILayout.Label(notification,menuCaption);
            // When setup was opened from multiplayer, the main button returns there instead of
            // starting a local game.
            if(setupReturn==Page.Network){if(UiButton(Localization.T("Zpět k multiplayeru"),menuPrimary,GUILayout.Height(46)))page=Page.Network;}
            else if(UiButton(Localization.T("Spustit hru s boty"),menuPrimary,GUILayout.Height(46)))ReplaceSession(StartOffline);
        }

        /// <summary>
        /// Runs its checks in a fixed order and returns the first failure: builder selected and a
        /// definition chosen, the simulation's placement result, the entity limit, minerals, a
        /// usable worker, and finally worker range. An empty string means the building can be
        /// placed. The order matters because only one message is shown.
        /// </summary>
        string PlacementProblem(Vector2 point)
        {
            // Reads session.Game without a null check. DrawPlacementHint performs that check
            // before calling this method.
            Simulation simulation=session.Game.Simulation;PlayerState player=simulation.Player(session.LocalPlayer);
            if(player==null||buildDefinition<0)return Localization.T("Pro stavbu vyber dělníka");
            BuildPlacement placement=simulation.CheckBuildPlacement(player.Id,buildDefinition,Mathf.FloorToInt(point.x),Mathf.FloorToInt(point.y));
            if(!placement.Allowed)return Localization.T(placement.Reason==BuildBlock.OutsideMap?"Půdorys přesahuje okraj mapy.":placement.Reason==BuildBlock.Unseen?"Nejdřív odkryj celý půdorys budovy.":placement.Reason==BuildBlock.Water?"Půdorys zasahuje do vody.":placement.Reason==BuildBlock.Lava?"Půdorys zasahuje do lávy.":placement.Reason==BuildBlock.Resource?"Místo zabírá ložisko surovin.":placement.Reason==BuildBlock.Building?"Půdorys se překrývá s budovou.":placement.Reason==BuildBlock.Prop?"Místo blokuje neutrální objekt.":placement.Reason==BuildBlock.Unit?"Na půdorysu stojí jednotka. Přesuň ji stranou.":placement.Reason==BuildBlock.Height?"Celý půdorys musí být ve stejné výšce.":"Terén na půdorysu není zastavitelný.");
            if(simulation.State.Entities.Count>=Rules.MaximumEntities)return Localization.T("Byl dosažen limit objektů ve hře.");
            if(player.Resources<Catalog.Get(buildDefinition).Cost)return Localization.T("Na stavbu chybí minerály.");
            bool workerAvailable=false;bool buildRange=false;
            // A worker counts only if it is alive, owned by the local player, fully built
            // (ConstructionTicks 0) and has the Worker role. Range is compared in fixed-point
            // units squared against (8·Unit)². For example, a worker 6 tiles away gives 36·Unit² ≤
            // 64·Unit² and passes, while one 9 tiles away gives 81·Unit² and fails. The 8L literal
            // makes the limit a long product, and one worker in range is enough.
            foreach(int id in selection){EntityState worker=simulation.Find(id);if(worker==null||worker.Hp<=0||worker.Owner!=player.Id||worker.ConstructionTicks!=0||Catalog.Get(worker.DefinitionId).Role!=EntityRole.Worker)continue;workerAvailable=true;if(Rules.DistanceSquared(worker.X,worker.Y,(int)(point.x*Coordinates.Unit),(int)(point.y*Coordinates.Unit))<=8L*8*Coordinates.Unit*Coordinates.Unit)buildRange=true;}
            if(!workerAvailable)return Localization.T("Pro stavbu vyber dělníka");if(!buildRange)return Localization.T("Stavitel je příliš daleko. Přibliž ho na nejvýše 8 polí.");return"";
        }
        /// <summary>
        /// Skips drawing when there is no pending build, when a menu, the editor or a replay is
        /// active, when no game exists, or when the cursor is over UI.
        /// </summary>
        void DrawPlacementHint()
        {
            if(buildDefinition<0||menuOpen||editing||session?.Game==null||session.IsReplay||OverUi(Input.mousePosition))return;
            string problem=PlacementProblem(view.GroundPoint(Input.mousePosition));
            string text=problem==""?Localization.T("Kliknutím umístíš budovu · Esc zruší stavbu"):problem;
            // The box is 440 wide, or the screen width minus 24 if that is smaller. Input's
            // bottom-left Y is flipped to GUI top-left with Screen.height − y. For example, on
            // 1920×1080 with the mouse at (1900, 100): x = clamp(1920, 12, 1468) = 1468 and y =
            // clamp(1002, 60, 785) = 785.
            float width=Mathf.Min(440,Screen.width-24);Rect box=new Rect(Mathf.Clamp(Input.mousePosition.x+20,12,Screen.width-width-12),Mathf.Clamp(Screen.height-Input.mousePosition.y+22,12+48,Screen.height-295),width,64);
            // The text is tinted green when placement is valid and orange-red when there is a
            // problem. GUI.color is reset to white afterwards so later GUI drawing is not tinted.
            GUI.color=new Color(.035f,.05f,.07f,.94f);GUI.DrawTexture(box,Texture2D.whiteTexture);GUI.color=problem==""?new Color(.50f,1,.65f):new Color(1,.62f,.50f);GUI.Label(new Rect(box.x+10,box.y+8,width-20,48),text,body);GUI.color=Color.white;
        }
        /// <summary>
        /// NaN or infinity becomes the fallback value; anything else is clamped to the 0–120 slider
        /// range. For example, 300 becomes 120 and −5 becomes 0.
        /// </summary>
        static float SafeDuration(float value,float fallback){return float.IsNaN(value)||float.IsInfinity(value)?fallback:Mathf.Clamp(value,0,120);}
        /// <summary>
        /// An empty or missing stored string yields no preferences, and the method returns early.
        /// Any exception is logged as a warning, but fields assigned before the failure keep their
        /// new values.
        /// </summary>
        void LoadPreferences()
        {
            try{Preferences p=JsonUtility.FromJson<Preferences>(PlayerPrefs.GetString("Strategy.Preferences.v1",""));if(p==null)return;
                // Only the listed turn rates are accepted; anything else becomes 20. Player count
                // is clamped to the 2–4 offered in match setup. An unknown faction number becomes
                // Frontier.
                playerCount=Mathf.Clamp(p.Players,2,4);faction=Enum.IsDefined(typeof(Faction),p.Faction)?(Faction)p.Faction:Faction.Frontier;botAttacks=p.BotAttacks;desiredRate=new[]{8,12,16,20,24,30,60}.Contains(p.TurnRate)?p.TurnRate:20;desiredDelay=Mathf.Clamp(p.Delay,1,8);automatic=p.Automatic;showQuickHelp=p.QuickHelp;playerName=p.Name??"Commander";if(!string.IsNullOrEmpty(p.Relay))relayUrl=p.Relay;
                // A volume of NaN becomes 0.8. Saves with CameraVersion below 1 force edge
                // scrolling on and mouse-drag inversion off, ignoring whatever the stored flags
                // say.
                view.RemainsSeconds=SafeDuration(p.RemainsSeconds,30);view.StainSeconds=SafeDuration(p.StainSeconds,20);view.Audio.Volume=float.IsNaN(p.Volume)?.8f:Mathf.Clamp01(p.Volume);edgeScroll=p.CameraVersion<1||p.EdgeScroll;invertMouseDrag=p.CameraVersion>=1&&p.InvertMouseDrag;
                // Only "frontiers", "terraces" and "custom" are restored here, so any other stored
                // map value leaves the current selection unchanged. A custom map comes from its
                // own key and is validated. It is then assigned to selectedMap, customMenuMap and
                // savedCustomMap, so the next save does not write it straight back.
                if(p.Map=="frontiers"||p.Map=="terraces"){useCustomMap=false;fourFrontiers=p.Map=="frontiers";}
                else if(p.Map=="custom"){MapDocument saved=JsonUtility.FromJson<MapDocument>(PlayerPrefs.GetString("Strategy.LastCustomMap.v1",""));if(saved!=null){saved.Validate(false);selectedMap=saved;customMenuMap=saved;savedCustomMap=saved;customMenuMapFile=p.MapFile;mapFile=p.MapFile;useCustomMap=true;}}
            }catch(Exception exception){Debug.LogWarning("Saved preferences ignored: "+exception.Message);} }
        /// <summary>
        /// Does nothing in smoke mode or before the view exists. The map is stored as "showcase",
        /// "custom", "frontiers" or "terraces". CameraVersion is always written as 1, which makes
        /// the loader trust the stored camera flags.
        /// </summary>
        void SavePreferences(bool flush=true)
        {
            if(smoke||view==null)return;
            string value=JsonUtility.ToJson(new Preferences{Players=playerCount,Faction=(int)faction,TurnRate=desiredRate,Delay=desiredDelay,Automatic=automatic,QuickHelp=showQuickHelp,Map=useCustomMap?selectedMap==showcaseMenuMap?"showcase":"custom":fourFrontiers?"frontiers":"terraces",MapFile=mapFile,Name=playerName,Relay=relayUrl,RemainsSeconds=view.RemainsSeconds,StainSeconds=view.StainSeconds,Volume=view.Audio.Volume,CameraVersion=1,EdgeScroll=edgeScroll,InvertMouseDrag=invertMouseDrag,BotAttacks=botAttacks});
            // Writes only when the JSON differs from the last written value, or when a
            // non-showcase custom map differs by reference from the last one stored. Name, relay
            // URL and volume also get their own separate keys. Writing then marks the preferences
            // dirty with the current time.
            if(savedPreferences!=value||(useCustomMap&&selectedMap!=showcaseMenuMap&&savedCustomMap!=selectedMap)){PlayerPrefs.SetString("Strategy.Preferences.v1",value);PlayerPrefs.SetString("Strategy.Name",playerName);PlayerPrefs.SetString("Strategy.Relay",relayUrl);PlayerPrefs.SetFloat("Strategy.AudioVolume",view.Audio.Volume);if(useCustomMap&&selectedMap!=showcaseMenuMap&&selectedMap!=null&&savedCustomMap!=selectedMap){PlayerPrefs.SetString("Strategy.LastCustomMap.v1",JsonUtility.ToJson(selectedMap));savedCustomMap=selectedMap;}savedPreferences=value;preferencesDirtyAt=Time.realtimeSinceStartupAsDouble;}
            // Disk writes are batched: PlayerPrefs.Save runs when flush is true, or once the
            // pending change is more than 0.5 s old. A value of −1 means nothing is pending. For
            // example, with a change at 10.0 s, a call at 10.3 s does not save but a call at 10.6
            // s does.
            if(preferencesDirtyAt>=0&&(flush||Time.realtimeSinceStartupAsDouble-preferencesDirtyAt>.5)){PlayerPrefs.Save();preferencesDirtyAt=-1;}
        }
        /// <summary>
        /// Flushes the preferences when the application is paused.
        /// </summary>
        void OnApplicationPause(bool paused){if(paused)SavePreferences();}
        /// <summary>
        /// Flushes the preferences when the application loses focus.
        /// </summary>
        void OnApplicationFocus(bool focused){if(!focused)SavePreferences();}
        void DrawRemainsSettings()
        {
            GUILayout.Space(12);GUILayout.Label(Localization.T("Stopy po boji"),subtitle);GUILayout.Label(Localization.T("Po uplynutí této doby zbytky klesnou do země a skvrny vyblednou. 0 je vypne."),small);
            // Slider values are rounded to whole seconds within 0–120, the same bounds that
            // SafeDuration enforces on load.
            GUILayout.BeginHorizontal();GUILayout.Label(Localization.T("Zničené jednotky a budovy"),body,GUILayout.Width(235));view.RemainsSeconds=Mathf.Round(UiSlider(view.RemainsSeconds,0,120,GUILayout.Width(160)));GUILayout.Label(view.RemainsSeconds+" s",body);GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();GUILayout.Label(Localization.T("Krev a stopy zásahů"),body,GUILayout.Width(235));view.StainSeconds=Mathf.Round(UiSlider(view.StainSeconds,0,120,GUILayout.Width(160)));GUILayout.Label(view.StainSeconds+" s",body);GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Gives player 0 ample resources, then spawns three entities of definition 4 on tile
        /// centres at x = 14, 18 and 22, y = 14, and selects all three. Six Train clicks are
        /// followed by 120 updates of 0.05 (6 s). The check passes only if every queue holds
        /// exactly 2, which means the clicks were spread across the factories; otherwise it throws.
        /// </summary>
        void CheckProductionSmoke()
        {
            Simulation simulation=session.Game.Simulation;simulation.Player(0).Resources=10000;simulation.Player(0).Gas=10000;selection.Clear();
            EntityState[] factories=Enumerable.Range(0,3).Select(i=>simulation.AddEntity(0,4,(14+i*4)*Coordinates.Unit+Coordinates.Half,14*Coordinates.Unit+Coordinates.Half)).ToArray();
            foreach(EntityState factory in factories)selection.Add(factory.Id);
            for(int click=0;click<6;click++)Train(EntityRole.Soldier);
            for(int tick=0;tick<120;tick++)session.Update(.05);
            if(factories.Any(e=>e.ProductionQueue.Count!=2))throw new Exception("UI production did not spread through delayed lockstep commands.");
            Debug.Log("STRATEGY_PRODUCTION_SMOKE rapidClicks=6 queues=2,2,2 delayedCommands=true");
        }
    }
}
