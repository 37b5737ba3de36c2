using System;
using System.IO;
using System.Linq;
using Strategy.Core;
using UnityEngine;

namespace Strategy.Client {
public sealed partial class StrategyGameBehaviour : MonoBehaviour {
 /// <summary>
 /// Resets all client-side state around a fresh GameSession. The previous session is disposed
 /// before the new one is assigned, and production tracking is cleared before it is subscribed
 /// again. Handlers are attached only to the new instance, before any of its updates run.
 /// </summary>
 void NewSession() {
  editing=false;session?.Dispose();session=new GameSession();production.Clear();
  session.ChangedGame+=OnChangedGame;
  // Two handlers share CommandQueued. They run in subscription order: feedback first, then
  // production tracking.
  session.CommandQueued+=CommandFeedback;
  session.CommandQueued+=production.Queued;
  session.CommandFailed+=t=>Feedback(AudioCue.Error,t);
  // Before each turn is processed, the view captures the simulation state.
  session.BeforeTurn+=()=>view.Capture(session.Game.Simulation.State);
  groups=new ControlGroups();
  selection.Clear();
  Array.Clear(cameraSlots,0,cameraSlots.Length);
  // buildDefinition -1 means no building placement is pending; the Escape handling in Update tests
  // it with >= 0.
  notification="";attackMode=false;buildDefinition=-1;
  // Clearing sessionHasFrame makes the next Update pass a zero delta, so the time spent before the
  // reset is not fed into the new session.
  sessionHasFrame=false;cursor.Set(CursorIntent.Normal);
 }
 /// <summary>
 /// Sets the world camera's normalized viewport around the HUD. In the editor, a left panel takes
 /// min(300, 38% of width): at 1920 px that is 300 px, giving x = 0.156 and width 0.844. In play, a
 /// bottom bar of min(220, 40%) and a top bar of min(52, 12%) are removed: at 1080 px high, y =
 /// 220/1080 ≈ 0.204 and height = 808/1080 ≈ 0.748. Max(1, ...) avoids dividing by a zero screen
 /// size.
 /// </summary>
 void UpdateWorldViewport(bool editor) {
  if(editor) {
   float width=Mathf.Min(300f,Screen.width*.38f)/Mathf.Max(1,Screen.width);
   view.WorldViewport=new Rect(width,0,1-width,1);
  } else {
   float bottom=Mathf.Min(220f,Screen.height*.4f);
   float top=Mathf.Min(52f,Screen.height*.12f);
   view.WorldViewport=new Rect(0,bottom/Mathf.Max(1,Screen.height),1,(Screen.height-bottom-top)/Mathf.Max(1,Screen.height));
  }
  view.RefreshCamera();
 }
 /// <summary>
 /// Runs when the session reports a changed game. Replays use perspective -1; otherwise the view
 /// follows the local player. Selection, groups and click tracking are rebuilt so that no ids carry
 /// over from the previous game.
 /// </summary>
 void OnChangedGame() {
  perspective=session.IsReplay?-1:session.LocalPlayer;
  UpdateWorldViewport(false);
  view.Begin(session.Game.Simulation.State,perspective);
  // Subscribes to the new Game's CommandApplied. Only the local player's commands resolve
  // production entries. A rejection raises an error message, except during replays.
  session.Game.CommandApplied+=(c,ok)=>{if(c.PlayerId==session.LocalPlayer) { production.Resolve(c); if(!ok && !session.IsReplay) Feedback(AudioCue.Error,Localization.T("Příkaz odmítnut: ")+CommandLabel(c.Kind)+Localization.T(". Zkontroluj zdroje, výběr, místo a frontu.")); }};
  selection.Clear();
  groups=new ControlGroups();
  selectionClicks=new SelectionClicks();
  selecting=false;
 }
 void Update() {
  // Smoothed FPS as an exponential moving average with weight 0.08 per frame; Max prevents
  // division by a zero delta.
  fps=Mathf.Lerp(fps,1f/Mathf.Max(.0001f,Time.unscaledDeltaTime),.08f);
  // While editing, the session is not advanced, and the Escape and smoke handling below is
  // skipped.
  if(editing) { UpdateEditor(); return; }
  // Unscaled time keeps session timing independent of Time.timeScale. The first frame after
  // NewSession advances by zero.
  session?.Update(sessionHasFrame?Time.unscaledDeltaTime:0);sessionHasFrame=true;
  if(session?.Game!=null) {
   // Drops selected ids that the simulation no longer finds, before they reach Draw.
   selection.RemoveAll(id=>session.Game.Simulation.Find(id)==null);
   // Recomputed every frame so that screen size changes apply immediately.
   UpdateWorldViewport(false);
   view.Draw(session.Game.Simulation.State,perspective,selection,(float)session.Interpolation,!session.Paused);
   // Gameplay input is read only when no menu, confirmation or key-binding capture is active, and
   // only while the session is running or replaying.
   if(!menuOpen && confirmedAction==null && bindingAction==""){ if(session.Running || session.IsReplay) HandleControls(); }
   UpdatePointer();
  }
  // Escape has a fixed priority. A pending confirmation is cancelled first, returning before the
  // feedback and smoke checks. Otherwise attack or build mode is dropped, then the menu is toggled
  // if a game exists, and failing that the menu page returns to Main. Offline sessions pause while
  // the menu is open.
  if(Input.GetKeyDown(KeyCode.Escape) && bindingAction=="") {
   if(confirmedAction!=null) { CancelConfirmation(); return; }
   else if(attackMode || buildDefinition>=0) {attackMode=false;buildDefinition=-1;}
   else if(session?.Game!=null) { menuOpen=!menuOpen;page=Page.Main; if(!session.Online) session.Paused=menuOpen; }
   else if(page!=Page.Main) page=Page.Main;
   Feedback(AudioCue.Interface,Localization.T("Menu / zrušení příkazu"));
  }
  // In the feedback smoke, the capture waits while player 0 lacks either an entity that attacked
  // within the last 6 ticks or a gathering entity with WorkTicks. The wait is capped at 5 seconds
  // past screenshotAt.
  bool awaitingFeedback=feedbackSmoke &&(!session.Game.Simulation.State.Entities.Any(e=>e.Owner==0&&session.Game.Simulation.State.Tick-e.LastAttackTick<6)||!session.Game.Simulation.State.Entities.Any(e=>e.Owner==0&&e.Order==OrderKind.Gather&&e.WorkTicks>0))&&Time.realtimeSinceStartupAsDouble<=screenshotAt+5;
  // A positive screenshotAt marks a scheduled capture; resetting it to -1 makes the capture run
  // once.
  if(smoke && screenshotAt>0 && Time.realtimeSinceStartupAsDouble>=screenshotAt && !awaitingFeedback) {
   CaptureWorldPreview(screenshotPath);screenshotAt=-1;if(uiSmoke!="") {
    if(uiSmoke=="quit") ConfirmQuit();
    StartCoroutine(CaptureEditorUi());
   }
   Debug.Log("STRATEGY_SMOKE hash="+session.Game.Simulation.Hash()+" tick="+session.Game.Simulation.State.Tick);
   if(workerSmoke) {
    var entities=session.Game.Simulation.State.Entities;
    int mining=entities.Count(e=>e.Owner==0&&WorkerVisual.Working(e));
    int carrying=entities.Count(e=>e.Owner==0&&e.Cargo>0);
    // PrepareWorkerSmoke creates one miner and one carrier per faction, so exactly three of each
    // are required.
    if(mining!=3||carrying!=3) throw new System.Exception("Worker preview did not contain all three mining and carrying factions.");
    session.Paused=true;
    Debug.Log("STRATEGY_WORKER_SMOKE mining="+mining+" carrying="+carrying);
   }
   // Without --smoke-keep-open, QuitSmoke runs two seconds later.
   if(!Environment.GetCommandLineArgs().Contains("--smoke-keep-open")) Invoke(nameof(QuitSmoke),2);
  }
 }
 /// <summary>
 /// In the confirmation smoke, bindingAction is set to simulate an active key capture before
 /// quitting. CheckConfirmationSmoke then runs 0.2 s later and requires a pending confirmation with
 /// the capture cleared.
 /// </summary>
 void QuitSmoke() {
  if(confirmationSmoke && confirmedAction==null) bindingAction="AttackMove";
  Application.Quit();
  if(confirmationSmoke) Invoke(nameof(CheckConfirmationSmoke),.2f);
 }
 void CheckConfirmationSmoke() {
  if(confirmedAction==null||session?.Game==null||bindingAction!="") throw new System.Exception("OS quit bypassed confirmation or left key capture active.");
  if(confirmationAccept!="Ukončit hru"||confirmationCancel!="Pokračovat ve hře") throw new System.Exception("Quit confirmation labels are ambiguous.");
  // The session reference is kept so the check can prove that cancelling resumed the same session:
  // no confirmation, menu closed, not paused.
  var retained=session; CancelConfirmation();
  if(confirmedAction!=null || session!=retained || menuOpen || session.Paused) throw new System.Exception("Continue playing did not resume the preserved session.");
  // The reset callback must not run until AcceptConfirmation, so the session is compared again
  // immediately after Confirm.
  Confirm(Localization.T("Smoke: opustit zápas"),()=>{NewSession();menuOpen=true;page=Page.Main;},"Pokračovat","Zrušit");
  if(session!=retained) throw new System.Exception("Leave executed before confirmation.");
  AcceptConfirmation();
  if(session==retained || session.Game!=null) throw new System.Exception("Confirmed leave did not reset the session.");
  Debug.Log("STRATEGY_CONFIRMATION_SMOKE osQuitBlocked=true cancelPreservedSession=true confirmedLeave=true");
  // The final quit is issued only after every confirmation check has passed.
  quitApproved=true;Application.Quit();
 }
 /// <summary>
 /// Creates three attacker–target pairs on rows 9, 11 and 13, plus one player-0 worker of
 /// definition 0 moved onto the first definition-100 entity and ordered to gather. These are the
 /// recent attacks and gathering work that Update's awaitingFeedback condition waits for.
 /// </summary>
 void PrepareFeedbackSmoke() {
  var simulation=session.Game.Simulation;
  for(int i=0;i<3;i++) {
   var attacker=simulation.AddEntity(0,i==1?12:i==0?1:22,3456,(9+i*2)*Coordinates.Unit+Coordinates.Half);
   var target=simulation.AddEntity(1,10,4480,(9+i*2)*Coordinates.Unit+Coordinates.Half);
   // Before the attack commands are applied, targets get large Hp and ConstructionTicks values and
   // no shield.
   target.Hp=10000;target.Shield=0;target.ConstructionTicks=10000;
   simulation.Apply(new GameCommand{PlayerId=0,Kind=CommandKind.Attack,EntityIds=new[]{attacker.Id},TargetId=target.Id});
  }
  var worker=simulation.State.Entities.First(e=>e.Owner==0&&e.DefinitionId==0);
  var patch=simulation.State.Entities.First(e=>e.DefinitionId==100);
  worker.X=patch.X;worker.Y=patch.Y;
  simulation.Apply(new GameCommand{PlayerId=0,Kind=CommandKind.Gather,EntityIds=new[]{worker.Id},TargetId=patch.Id});
  view.SetCenter(new Vector2(11,10));
 }
 /// <summary>
 /// Issues one ground command and then two appended ones for the first production entity. The
 /// commands go through the client input path and the session, not straight into the simulation.
 /// The checks expect a rally point at x 14.5 and two rally orders whose second point has x 20.5.
 /// </summary>
 void PrepareRallySmoke() {
  var simulation=session.Game.Simulation;
  var factory=simulation.State.Entities.First(e=>e.Owner==0&&Catalog.Get(e.DefinitionId).Role==EntityRole.Production);
  selection.Clear();selection.Add(factory.Id);GroundCommand(new Vector2(14.5f,7.5f),0,false,false);GroundCommand(new Vector2(14.5f,12.5f),0,false,true);GroundCommand(new Vector2(20.5f,12.5f),0,false,true);
  // 30 updates of 0.05 s advance 1.5 s of session time, so the queued commands can be applied.
  for(int i=0;i<30;i++) session.Update(.05);
  if(!factory.HasRally || factory.RallyOrders.Count!=2 || factory.RallyX!=14.5f*Coordinates.Unit || factory.RallyOrders[1].X!=20.5f*Coordinates.Unit)
   throw new System.Exception("Client input did not append rally waypoints through lockstep.");
  simulation.Apply(new GameCommand{PlayerId=0,Kind=CommandKind.Train,EntityIds=new[]{factory.Id},DefinitionId=1});
  // ProductionTicks is zeroed before six further updates. If no matching unit exists afterwards,
  // Last throws.
  factory.ProductionTicks=0;
  for(int i=0;i<6;i++) session.Update(.05);
  var produced=simulation.State.Entities.Last(e=>e.Owner==0&&e.DefinitionId==1);
  if(produced.Orders.Count!=2) throw new System.Exception("Produced unit lost client rally route.");
  view.SetCenter(new Vector2(14,10));view.Camera.orthographicSize=9;
  Debug.Log("STRATEGY_RALLY_SMOKE clientAppend=true lockstep=true routePoints=3 inheritedOrders=3");
 }
 /// <summary>
 /// Places a player-0 worker 896 units left of the headquarters carrying 3 gas. A ground command is
 /// aimed at the headquarters entity, and the queued command kind is recorded by a temporary
 /// handler. After 6 s of updates, the cargo must be delivered and the worker idle.
 /// </summary>
 void PrepareResourceSmoke() {
  var simulation=session.Game.Simulation;
  var worker=simulation.State.Entities.First(e=>e.Owner==0&&Catalog.Get(e.DefinitionId).Role==EntityRole.Worker);
  var command=simulation.State.Entities.First(e=>e.Owner==0&&Catalog.Get(e.DefinitionId).Role==EntityRole.Headquarters);
  worker.X=command.X-896;worker.Y=command.Y;worker.Cargo=3;worker.CargoKind=ResourceKind.Gas;
  selection.Clear();selection.Add(worker.Id);
  int gas=simulation.Player(0).Gas;CommandKind? issued=null;Action<GameCommand> observe=c=>issued=c.Kind;session.CommandQueued+=observe;
  // Coordinates are divided by 256 to match the world positions GroundCommand takes. The observer
  // is removed right away so that only this command is recorded.
  GroundCommand(new Vector2(command.X/256f,command.Y/256f),command.Id,false,false);session.CommandQueued-=observe;
  if(issued!=CommandKind.ReturnCargo) throw new System.Exception("Right click on a depot did not issue ReturnCargo.");
  for(int i=0;i<120;i++) session.Update(.05);
  if(worker.Cargo!=0||simulation.Player(0).Gas!=gas+3||worker.Order!=OrderKind.Idle) throw new System.Exception("Native right-click cargo delivery failed.");
  if(hotkeys.Key("ReturnCargo")==KeyCode.None) throw new System.Exception("Return cargo hotkey missing.");
  Debug.Log("STRATEGY_RESOURCE_SMOKE rightClickReturn=true partialGasDelivered=3 hotkey="+hotkeys.Key("ReturnCargo"));
  view.SetCenter(new Vector2(command.X/256f,command.Y/256f));
 }
 /// <summary>
 /// For each of three factions, builds a row at y = 9, 12 and 15 units plus Half. Each row holds an
 /// unowned definition-100 patch, a miner 180 below it already gathering with WorkTicks 1, and a
 /// carrier holding 8 cargo on a ReturnCargo order.
 /// </summary>
 void PrepareWorkerSmoke() {
  var simulation=session.Game.Simulation;selection.Clear();
  for(int i=0;i<3;i++) {
   int y=(9+i*3)*Coordinates.Unit+Coordinates.Half;
   var patch=simulation.AddEntity(-1,100,3968,y);
   var miner=simulation.AddEntity(0,Catalog.Id((Faction)i,EntityRole.Worker),patch.X,patch.Y-180);
   miner.Order=OrderKind.Gather;miner.TargetId=patch.Id;miner.HarvestX=patch.X;miner.HarvestY=patch.Y;miner.WorkTicks=1;
   var carrier=simulation.AddEntity(0,miner.DefinitionId,4992,y);
   carrier.Cargo=8;carrier.Order=OrderKind.ReturnCargo;carrier.TargetId=patch.Id;carrier.HarvestX=patch.X;carrier.HarvestY=patch.Y;
   selection.Add(miner.Id);selection.Add(carrier.Id);
  }
  view.SetCenter(new Vector2(14,12));view.Zoom(-2);
 }
 /// <summary>
 /// An Interface cue never replaces a cue already pending; other cues do. For example, Error
 /// followed by Interface in one frame still plays Error. Text stays visible for 1.2 s, and a given
 /// point also gets a pulse.
 /// </summary>
 void Feedback(AudioCue cue,string text,Vector2? point=null,bool sound=true) {
  if(sound&&(!pendingCue.HasValue||cue!=AudioCue.Interface)) pendingCue=cue;
  actionFeedbackText=text;actionFeedbackUntil=Time.realtimeSinceStartupAsDouble+1.2;feedbackError=cue==AudioCue.Error;
  if(point!=null) view.Pulse(point.Value,feedbackError);
 }
 /// <summary>
 /// LateUpdate runs after every Update, so at most one queued cue plays per frame.
 /// </summary>
 void LateUpdate() { if(pendingCue!=null) { view.Audio.Play(pendingCue.Value); pendingCue=null; } view.Audio.Refresh(); }

 /// <summary>
 /// Any command kind not listed falls through to the default label.
 /// </summary>
 static string CommandLabel(CommandKind kind) {
  switch(kind) { case CommandKind.ReturnCargo:return Localization.T("Vrátit náklad");case CommandKind.Attack:return Localization.T("Útok");case CommandKind.AttackMove:return Localization.T("Útok za pohybu");case CommandKind.Gather:return Localization.T("Těžba");case CommandKind.Rally:return "Rally point";case CommandKind.Move:return Localization.T("Pohyb");case CommandKind.CancelProduction:return Localization.T("Zrušení výroby");case CommandKind.Build:return "Stavba";case CommandKind.Train:return Localization.T("Výroba");case CommandKind.Stop:return"Stop";default:return Localization.T("Vzdání se"); }
 }
 /// <summary>
 /// The marker position depends on the kind. Positional commands use the command's own X/Y.
 /// Targeted commands use the target's position, and only while it is still found. Other commands
 /// use the first subject entity, if there is one.
 /// </summary>
 void CommandFeedback(GameCommand command) {
  var cue=command.Kind==CommandKind.Train?AudioCue.Train:command.Kind==CommandKind.Build?AudioCue.Build:command.Kind==CommandKind.Stop?AudioCue.Stop:AudioCue.Command;
  Vector2? point=null;var subject=command.EntityIds.Length>0?session.Game.Simulation.Find(command.EntityIds[0]):null;
  if(command.Kind==CommandKind.Move||command.Kind==CommandKind.AttackMove||command.Kind==CommandKind.Rally||command.Kind==CommandKind.Build) point=new Vector2(command.X/256f,command.Y/256f);
  else if(command.Kind==CommandKind.Attack||command.Kind==CommandKind.Gather||command.Kind==CommandKind.ReturnCargo) { var target=session.Game.Simulation.Find(command.TargetId);if(target!=null) point=new Vector2(target.X/256f,target.Y/256f); }
  else if(subject!=null) point=new Vector2(subject.X/256f,subject.Y/256f);
  Feedback(cue,(command.Append?Localization.T("Do fronty: "):"")+CommandLabel(command.Kind)+(command.Kind==CommandKind.Train?" · "+Localization.T(Catalog.Get(command.DefinitionId).Name):""),point);
 }
 /// <summary>
 /// These wrappers sound an interface cue only when a button is pressed or a value actually
 /// changes.
 /// </summary>
 bool UiButton(string text,GUIStyle style,params GUILayoutOption[] options) { bool pressed=GUILayout.Button(text,style,options); if(pressed) Feedback(AudioCue.Interface,text); return pressed; }
 bool UiToggle(bool value,string text,params GUILayoutOption[] options) { bool next=GUILayout.Toggle(value,text,options); if(next!=value) Feedback(AudioCue.Interface,text); return next; }
 bool UiToggle(bool value,string text,GUIStyle style,params GUILayoutOption[] options) { bool next=GUILayout.Toggle(value,text,style,options); if(next!=value) Feedback(AudioCue.Interface,text); return next; }
 string UiTextField(string value) { string next=GUILayout.TextField(value); if(next!=value) Feedback(AudioCue.Interface,Localization.T("Nastavení změněno")); return next; }
 string UiTextField(string value,int maxLength,params GUILayoutOption[] options) { string next=GUILayout.TextField(value,maxLength,options); if(next!=value) Feedback(AudioCue.Interface,Localization.T("Nastavení změněno")); return next; }
 /// <summary>
 /// Slider cues are throttled to one every 0.18 s, so dragging does not produce a cue every frame.
 /// </summary>
 float UiSlider(float value,float min,float max,params GUILayoutOption[] options) { float next=GUILayout.HorizontalSlider(value,min,max,options); if(next!=value&&Time.realtimeSinceStartupAsDouble>=nextCameraCue){Feedback(AudioCue.Interface,Localization.T("Nastavení změněno"));nextCameraCue=Time.realtimeSinceStartupAsDouble+.18;} return next; }
 void DrawActionFeedback() { if(Time.realtimeSinceStartupAsDouble>=actionFeedbackUntil)return;
  Color old=GUI.color;GUI.color=feedbackError?new Color(1,.4f,.3f):new Color(.5f,1,.9f);
  GUI.DrawTexture(new Rect(0,Screen.height-3,Screen.width,3),Texture2D.whiteTexture);GUI.Label(new Rect(215,Screen.height-25,Mathf.Max(250,Screen.width-230),22),actionFeedbackText,small);GUI.color=old;
 }
 /// <summary>
 /// Centers the view on the four map corners. At each corner, one world unit along X and along Z
 /// must project to equal, axis-aligned screen steps. Rays through the four viewport corners must
 /// hit the ground inside the map. The original zoom and center are restored afterwards.
 /// </summary>
 void CheckSquareCameraSmoke() {
  view.RefreshCamera();var camera=view.Camera;
  var original=view.Center;float originalZoom=camera.orthographicSize;
  var plane=new Plane(Vector3.up,Vector3.zero);
  var map=session.Game.Simulation.State.Map;
  var probes=new Vector2[]{Vector2.zero,new Vector2(map.Width,map.Height),new Vector2(0,map.Height),new Vector2(map.Width,0)};
  foreach(var probe in probes) {
   view.SetCenter(probe);
   // Map +X is screen-right with +Y screen-up. Require equal world/screen
   // scale and zero off-axis movement for both map directions simultaneously.
   Vector3 center=camera.WorldToScreenPoint(new Vector3(view.Center.x,0,view.Center.y));
   Vector3 stepX=camera.WorldToScreenPoint(new Vector3(view.Center.x+1,0,view.Center.y))-center;
   Vector3 stepZ=camera.WorldToScreenPoint(new Vector3(view.Center.x,0,view.Center.y+1))-center;
   if(Mathf.Abs(stepX.y)>.01f||Mathf.Abs(stepZ.x)>.01f||Mathf.Abs(stepX.x-stepZ.y)>.01f) throw new System.Exception("Native square camera aspect mismatch.");
   // Verify all four viewport corners stay inside the map bounds.
   for(int i=0;i<4;i++) {
    // i%2 and i/2 enumerate the viewport corners (0,0), (1,0), (0,1) and (1,1).
    Ray ray=view.ViewportRay(i%2,i/2);float distance;
    if(!plane.Raycast(ray,out distance)) throw new System.Exception("Native viewport misses ground.");
    Vector3 hit=ray.GetPoint(distance);
    if(hit.x<-.001f||hit.z<-.001f||hit.x>map.Width+.001f||hit.z>map.Height+.001f) throw new System.Exception("Native viewport exposes outside map.");
   }
  }
  camera.orthographicSize=originalZoom;view.SetCenter(original);
  Debug.Log("STRATEGY_SQUARE_CAMERA_SMOKE square=true axisAligned=true edges=true hudViewport=true");
 }
 /// <summary>
 /// Renders the camera into a temporary texture and saves only the WorldViewport region as a PNG,
 /// which leaves out the HUD bands. At 1920×1080 with y 0.204 and height 0.748, the crop is
 /// 1920×808 starting at row 220.
 /// </summary>
 void CaptureWorldPreview(string path) {
  var camera=view.Camera;
  var target=RenderTexture.GetTemporary(Mathf.Max(1,camera.pixelWidth),Mathf.Max(1,camera.pixelHeight),24,RenderTextureFormat.ARGB32);
  var previousTarget=camera.targetTexture;var previousActive=RenderTexture.active;Texture2D image=null;
  try {
   camera.targetTexture=target;camera.Render();RenderTexture.active=target;
   var rect=view.WorldViewport;
   int px=Mathf.RoundToInt(rect.x*target.width),py=Mathf.RoundToInt(rect.y*target.height),pw=Mathf.RoundToInt(rect.width*target.width),ph=Mathf.RoundToInt(rect.height*target.height);
   image=new Texture2D(pw,ph,TextureFormat.RGB24,false);image.ReadPixels(new Rect(px,py,pw,ph),0,0);image.Apply();
   // The target directory is created first, so a nested path does not fail on write.
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));File.WriteAllBytes(path,image.EncodeToPNG());
   Debug.Log("STRATEGY_WORLD_PREVIEW "+path);
  } finally {
   // Runs even if the capture throws: restores the camera target and the active texture, then
   // releases the temporary texture.
   camera.targetTexture=previousTarget;RenderTexture.active=previousActive;RenderTexture.ReleaseTemporary(target);
   if(image!=null) Destroy(image);
  }
 }
 /// <summary>
 /// Mouse coordinates start at the bottom left, while GUI rects start at the top left. At 1080 px
 /// high, a mouse y of 100 is therefore tested as 980.
 /// </summary>
 bool OverUi(Vector2 mouse) { Vector2 screen=new Vector2(mouse.x,Screen.height-mouse.y);foreach(Rect r in uiRects)if(r.Contains(screen))return true;return false; }
}
}
