/*
 * Draws cursor images in code and turns game state snapshots into combat and harvesting visuals
 * and sounds. GameCursor draws a 32x32 texture for an intent the first time it is needed and keeps
 * it until Dispose. GameFeedback keeps one effect object per entity that has attacked, harvested
 * or mined recently, updates its flash, spark and beam on every Draw call, and releases effects
 * whose entity has left the state. When Draw sees a first frame, a backwards tick or a jump of
 * more than 120 ticks, it marks past events as already heard, so a replay or seek does not set off
 * old sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Strategy.Core;
using Object=UnityEngine.Object;
using Random=System.Random;
namespace Strategy.Client
{
public sealed class GameCursor:IDisposable
{
readonly Dictionary<CursorIntent,Texture2D> textures=new Dictionary<CursorIntent,Texture2D>();
/// <summary>
/// Starts at the enum's default value, so a first Set with that value does nothing.
/// </summary>
CursorIntent current;
public void Set(CursorIntent intent)
{
if(intent==current)return;
current=intent;
// A null texture restores the system cursor, so Normal never gets a cached texture.
if(intent==CursorIntent.Normal)Cursor.SetCursor(null,Vector2.zero,CursorMode.Auto);
else
{
Texture2D texture;
if(!textures.TryGetValue(intent,out texture))
{
texture=Make(intent);
textures.Add(intent,texture);
}
// The hotspot at 16,16 is the texture centre, so each glyph is centred on the pointer.
Cursor.SetCursor(texture,new Vector2(16,16),CursorMode.Auto);
}
}
static Texture2D Make(CursorIntent intent)
{
Color[] pixels=new Color[32*32];
// Attack and Blocked draw in red, Gather and Build in green, Select in white, and every other
// intent in light blue.
Color ink=intent==CursorIntent.Attack||intent==CursorIntent.Blocked?new Color(1,0.25f,0.2f):
intent==CursorIntent.Gather||intent==CursorIntent.Build?new Color(0.38f,1f,0.5f):
intent==CursorIntent.Select?Color.white:new Color(0.35f,0.82f,1f);
void Pixel(int x,int y,Color color)
{
// Drawing uses y growing downward, and the row is flipped because SetPixels fills rows from the
// bottom; pixel (0,0) lands at index 992. Pixels already in ink are skipped, so a later stroke's
// dark outline never erases an earlier stroke.
if(x<0||x>31||y<0||y>31||pixels[(31-y)*32+x]==ink)return;
pixels[(31-y)*32+x]=color;
}
void Line(int x0,int y0,int x1,int y1)
{
// Bresenham line; every step first stamps a dark 3x3 outline and then the ink pixel on top; an
// outline never covers ink already drawn.
int dx=Math.Abs(x1-x0),dy=-Math.Abs(y1-y0),sx=x0<x1?1:-1,sy=y0<y1?1:-1,error=dx+dy;
// The loop stamps the end point too and stops only after reaching it exactly.
while(true)
{
for(int ox=-1;ox<=1;ox++)
for(int oy=-1;oy<=1;oy++)
Pixel(x0+ox,y0+oy,new Color(0.02f,0.03f,0.04f));
Pixel(x0,y0,ink);
if(x0==x1&&y0==y1)break;
// Example for Line(16,3,16,11): dx=0, dy=-8, error=-8, doubled=-16, so only y steps, nine times in
// all.
int doubled=2*error;
if(doubled>=dy){error+=dy;x0+=sx;}
if(doubled<=dx){error+=dx;y0+=sy;}
}
}
// Glyph coordinates sit inside the 32x32 grid, leaving room for the one-pixel outline.
if(intent==CursorIntent.Attack)
{
Line(16,3,16,11);Line(16,21,16,29);Line(3,16,11,16);Line(21,16,29,16);
Line(12,12,20,12);Line(20,12,20,20);Line(20,20,12,20);Line(12,20,12,12);
}
else if(intent==CursorIntent.Gather){Line(9,25,23,9);Line(6,11,14,5);Line(14,5,27,9);Line(16,7,25,17);}
else if(intent==CursorIntent.Rally){Line(12,28,12,4);Line(12,4,26,8);Line(26,8,12,14);Line(7,28,19,28);}
else if(intent==CursorIntent.ReturnCargo)
{Line(5,15,16,5);Line(16,5,27,15);Line(8,14,8,27);Line(8,27,24,27);Line(24,27,24,14);Line(16,23,16,13);Line(16,13,12,17);Line(16,13,20,17);}
else if(intent==CursorIntent.Build||intent==CursorIntent.Blocked)
{
Line(5,7,27,7);Line(27,7,27,25);Line(27,25,5,25);Line(5,25,5,7);
if(intent==CursorIntent.Blocked){Line(8,10,24,23);Line(24,10,8,23);}else{Line(16,11,16,21);Line(11,16,21,16);}
}
else if(intent==CursorIntent.Move)
{Line(16,5,16,27);Line(5,16,27,16);Line(16,5,12,9);Line(16,5,20,9);Line(27,16,23,12);Line(27,16,23,20);}
else
{
// Select and any intent not listed above get four corner brackets.
Line(6,6,6,13);Line(6,6,13,6);Line(26,6,19,6);Line(26,6,26,13);
Line(6,26,6,19);Line(6,26,13,26);Line(26,26,19,26);Line(26,26,26,19);
}
// There are no mipmaps, and point filtering keeps the pixel edges sharp at any scale.
Texture2D result=new Texture2D(32,32,TextureFormat.RGBA32,false);
result.name="Strategy cursor "+intent;
result.filterMode=FilterMode.Point;
result.SetPixels(pixels);
result.Apply();
return result;
}
public void Dispose()
{
// The cursor is reset first so it no longer uses a texture that is about to be released.
Cursor.SetCursor(null,Vector2.zero,CursorMode.Auto);
foreach(Texture2D texture in textures.Values)UnityLifetime.Release(texture);
}
}
public sealed class GameFeedback:IDisposable
{
/// <summary>
/// HeardAttack and HeardHarvest hold the last event tick already handled; -10000 makes any real
/// tick count as new.
/// </summary>
sealed class Effect
{
public GameObject Root,Flash,Spark;
public LineRenderer Mining;
public int HeardAttack=-10000,HeardHarvest=-10000;
}
readonly GameObject root;
readonly Dictionary<int,Effect> effects=new Dictionary<int,Effect>();
/// <summary>
/// present and removed are reused on each Draw call to find effects whose entity has gone.
/// </summary>
readonly HashSet<int> present=new HashSet<int>();
readonly List<int> removed=new List<int>();
readonly Camera camera;
public readonly FeedbackAudio Audio;
readonly Material[] attackMaterials=new Material[3];
readonly Material miningMaterial;
readonly CombatEffects combat;
/// <summary>
/// lastTick -1 forces the reset path on the first Draw. createdUnits -1 means there is no baseline
/// yet, so the first frame cannot play Ready.
/// </summary>
int lastTick=-1,createdUnits=-1,damageWarningTick=-10000;
bool finished;
public event Action<AudioCue> ImportantEvent;
public float StainSeconds{get{return combat.StainSeconds;}set{combat.StainSeconds=value;}}
public int ActiveDestructions{get{return combat.ActiveDestructions;}}
public GameFeedback(GameObject parent,Camera camera,MeshFractureCache fractures=null)
{
this.camera=camera;
root=new GameObject("Combat and harvesting feedback");root.transform.SetParent(parent.transform);
Audio=new FeedbackAudio(root);
combat=new CombatEffects(root.transform,fractures);
if(camera.GetComponent<AudioListener>()==null)camera.gameObject.AddComponent<AudioListener>();
Color[] colours={new Color(1,0.80f,0.25f),new Color(0.84f,0.55f,1),new Color(0.65f,1,0.25f)};
// The array is indexed by the entity's Faction value, so the three colours match faction values 0
// to 2.
for(int index=0;index<3;index++){attackMaterials[index]=new Material(Shader.Find("Strategy/CombatFX")){color=colours[index]};attackMaterials[index].SetFloat("_Shape",1);}
miningMaterial=new Material(Shader.Find("Strategy/Flat")){color=new Color(0.32f,0.8f,0.74f)};
}
// Kind 0-2=faction attack, 3=soft harvest tap.
public static AudioClip Synthesize(int kind)
{
const int Rate=22050;
float duration=kind==0?0.12f:kind==1?0.23f:kind==2?0.18f:0.14f;
float[] samples=new float[(int)(Rate*duration)];
uint noise=71513u;double phase=0;
for(int index=0;index<samples.Length;index++)
{
float t=(float)index/Rate,u=t/duration;
noise^=noise<<13;noise^=noise>>17;noise^=noise<<5;
// The low 16 bits are mapped to about -1 to 1.
float hiss=((noise&0xFFFF)/32767.5f)-1;
double frequency=kind==0?140:kind==1?1200-(800*u):kind==2?120+(150*Math.Sin(u*Math.PI)):1650;
phase+=2*Math.PI*frequency/Rate;
double tone=kind==0?0.72*hiss+0.28*Math.Sin(phase):kind==1?0.8*Math.Sin(phase)+0.2*hiss:kind==2?0.75*Math.Sin(phase)+0.25*hiss:Math.Sin(phase)*0.45+Math.Sin(phase*1.5)*0.15;
// A 4 ms linear attack, then exponential decay times a linear fade that reaches zero at the end.
// For kind 0 at u=0.5 that is exp(-2)*0.5, about 0.068.
double envelope=Math.Min(1,t/0.004)*Math.Exp(-u*(kind==3?6:4))*(1-u);
samples[index]=(float)(tone*envelope*0.65);
}
AudioClip clip=AudioClip.Create(kind==3?"Original soft harvest tap":"Original faction attack "+kind,samples.Length,1,Rate,false);
clip.SetData(samples,0);
return clip;
}
GameObject Ball(string name,Transform parent,Material material)
{
GameObject result=GameObject.CreatePrimitive(PrimitiveType.Sphere);result.name=name;result.transform.SetParent(parent);
// The collider is removed, so the spark has no physics collider. Spheres start inactive until Draw
// turns them on.
UnityLifetime.Release(result.GetComponent<Collider>());result.GetComponent<MeshRenderer>().sharedMaterial=material;result.SetActive(false);
return result;
}
Effect Create(EntityState entity)
{
Effect effect=new Effect{Root=new GameObject("Feedback #"+entity.Id)};effect.Root.transform.SetParent(root.transform);
// The muzzle flare uses the material of the attacker's faction.
Material material=attackMaterials[(int)Catalog.Get(entity.DefinitionId).Faction];
effect.Flash=GameObject.CreatePrimitive(PrimitiveType.Quad);effect.Flash.name="Weapon muzzle flare";effect.Flash.transform.SetParent(effect.Root.transform);
UnityLifetime.Release(effect.Flash.GetComponent<Collider>());effect.Flash.GetComponent<MeshRenderer>().sharedMaterial=material;effect.Flash.SetActive(false);
effect.Spark=Ball("Quiet mining spark",effect.Root.transform,miningMaterial);
GameObject beamObject=new GameObject("Quiet mining beam");beamObject.transform.SetParent(effect.Root.transform);
effect.Mining=beamObject.AddComponent<LineRenderer>();effect.Mining.sharedMaterial=miningMaterial;effect.Mining.useWorldSpace=true;effect.Mining.positionCount=2;effect.Mining.startWidth=effect.Mining.endWidth=0.018f;effect.Mining.enabled=false;
effects.Add(entity.Id,effect);
return effect;
}
Vector3 Ground(GameState state,int x,int y)
{
return new Vector3(x/256f,TerrainWorld.HeightAt(state.Map,x/256f,y/256f)+0.12f,y/256f);
}
bool InView(Vector3 position)
{
Vector3 point=camera.WorldToViewportPoint(position);
// Points behind the camera, in the bottom 220 pixels or in the top 52 pixels count as out of view.
return point.z>0&&point.x>=0&&point.x<=1&&point.y>=220/(float)Screen.height&&point.y<=1-52f/Screen.height;
}
public void Destruction(EntityState entity,Vector3 point,int tick,bool audible,Mesh source,Quaternion rotation,Vector3 scale)
{
combat.EmitDestruction(entity,point,tick,source,rotation,scale);
if(audible&&InView(point))
{
AudioCue cue=AudioCue.DestroyHuman+(int)Catalog.Get(entity.DefinitionId).Faction;
// The viewport x range of 0 to 1 becomes a stereo pan from -0.6 to 0.6.
Audio.Play(cue,(camera.WorldToViewportPoint(point).x-0.5f)*1.2f);
}
}
public void Draw(GameState state,int perspective,Func<EntityState,Vector3> position,bool audible,Func<EntityState,Vector3> miningOrigin=null)
{
// No earlier frame, a tick going backwards, or a gap of more than 120 ticks is treated as a seek.
bool rewindOrReset=lastTick<0||state.Tick<lastTick||state.Tick-lastTick>120;
if(rewindOrReset)
{
Audio.Stop();combat.Reset();
createdUnits=-1;damageWarningTick=state.Tick;
foreach(Effect reset in effects.Values){reset.HeardAttack=state.Tick;reset.HeardHarvest=state.Tick;}
}
lastTick=state.Tick;
PlayerState player=state.Players.Find(candidate=>candidate.Id==perspective);
if(player!=null)
{
// Ready plays only when UnitsCreated grows between two continuous frames.
if(audible&&!rewindOrReset&&createdUnits>=0&&player.UnitsCreated>createdUnits){Audio.Play(AudioCue.Ready,0f);ImportantEvent?.Invoke(AudioCue.Ready);}
createdUnits=player.UnitsCreated;
// Comparing with the previous finished value plays Victory or Defeat once, on the frame where the
// game ends.
if(audible&&!rewindOrReset&&state.Finished&&!finished)
{AudioCue cue=state.Winner==perspective?AudioCue.Victory:AudioCue.Defeat;Audio.Play(cue,0f);ImportantEvent?.Invoke(cue);}
}
finished=state.Finished;
present.Clear();
foreach(EntityState entity in state.Entities)
{
present.Add(entity.Id);
// The warning needs damage newer than the last warning, damage within the last 18 ticks, and 180
// ticks since the last warning. Only one warning can play per frame.
if(audible&&!rewindOrReset&&entity.Owner==perspective&&entity.LastDamageTick>damageWarningTick&&state.Tick-entity.LastDamageTick<18&&state.Tick-damageWarningTick>=180)
{Audio.Play(AudioCue.Warning,0f);ImportantEvent?.Invoke(AudioCue.Warning);damageWarningTick=state.Tick;}
int sinceAttack=state.Tick-entity.LastAttackTick,sinceHarvest=state.Tick-entity.LastHarvestTick;
bool mining=WorkerVisual.Working(entity);
Effect effect;
if(!effects.TryGetValue(entity.Id,out effect))
{
// Idle entities get no effect, but an effect already made stays until its entity leaves the state.
if(sinceAttack>18&&sinceHarvest>12&&!mining)continue;
effect=Create(entity);
if(rewindOrReset){effect.HeardAttack=state.Tick;effect.HeardHarvest=state.Tick;}
}
Vector3 origin=position(entity);
bool visible=StrategyView.Visible(state,entity,perspective);
// Frontier flares last 5 ticks and the others 10.
int flashTicks=Catalog.Get(entity.DefinitionId).Faction==Faction.Frontier?5:10;
effect.Flash.SetActive(visible&&sinceAttack>=0&&sinceAttack<flashTicks);
if(effect.Flash.activeSelf)
{
Vector3 target=Ground(state,entity.LastAttackX,entity.LastAttackY)-origin;target.y=0;target=target.normalized;
effect.Flash.transform.position=origin+target*0.45f+Vector3.up*(Catalog.Get(entity.DefinitionId).IsBuilding?1.8f:0.75f);
effect.Flash.transform.rotation=camera.transform.rotation;
// Scale shrinks linearly from 0.29 at the attack tick toward 0.04.
effect.Flash.transform.localScale=Vector3.one*(0.25f*(1-sinceAttack/(float)flashTicks)+0.04f);
}
effect.Mining.enabled=visible&&mining;
effect.Spark.SetActive(visible&&(mining||(sinceHarvest>=0&&sinceHarvest<12)));
if(effect.Spark.activeSelf)
{
Vector3 target=Ground(state,entity.HarvestX,entity.HarvestY)+Vector3.up*0.95f;
// The mining pulse repeats every 30 work ticks.
float pulse=0.5f+0.5f*Mathf.Sin(entity.WorkTicks*Mathf.PI/15);
effect.Spark.transform.position=target;effect.Spark.transform.localScale=Vector3.one*(mining?0.045f+pulse*0.035f:0.1f*(1-sinceHarvest/12f));
effect.Mining.SetPosition(0,miningOrigin!=null?miningOrigin(entity):origin+new Vector3(0.25f,0.7f,0));
effect.Mining.SetPosition(1,target);
}
// Each new attack tick is handled once, including while seeking, so HeardAttack stays current even
// when nothing plays.
if(entity.LastAttackTick>effect.HeardAttack)
{
Vector3 impact=Ground(state,entity.LastAttackX,entity.LastAttackY);
// Attack coordinates are turned into a map cell and clamped to the map bounds.
int impactCell=state.Map.Index(Rules.Clamp(entity.LastAttackX/Coordinates.Unit,0,state.Map.Width-1),Rules.Clamp(entity.LastAttackY/Coordinates.Unit,0,state.Map.Height-1));
// A negative perspective sees everything. Otherwise the cell's visibility bit for that player must
// be set.
bool impactVisible=perspective<0||(state.Map.Visible[impactCell]&(1<<perspective))!=0;
if(!rewindOrReset&&sinceAttack>=0&&sinceAttack<18&&impactVisible)
{
Vector3 direction=origin-impact;direction.y=0;
float targetRadius=Catalog.Get(entity.LastAttackTargetDefinitionId).IsBuilding?1:0.38f;
// The impact point moves from the target's ground position toward the attacker by 1 for buildings
// or 0.38 for units, at a height of 0.7.
combat.Emit(entity,impact+direction.normalized*targetRadius+Vector3.up*0.7f,entity.LastAttackTick);
}
if(audible&&!rewindOrReset&&visible&&InView(origin)&&sinceAttack<18)
Audio.Play(AudioCue.AttackHuman+(int)Catalog.Get(entity.DefinitionId).Faction,(camera.WorldToViewportPoint(origin).x-0.5f)*1.2f);
effect.HeardAttack=entity.LastAttackTick;
}
if(entity.LastHarvestTick>effect.HeardHarvest)
{
if(audible&&!rewindOrReset&&visible&&InView(origin)&&sinceHarvest<12)Audio.Play(AudioCue.Harvest,(camera.WorldToViewportPoint(origin).x-0.5f)*1.2f);
effect.HeardHarvest=entity.LastHarvestTick;
}
}
removed.Clear();
// Ids are collected first because the dictionary cannot be changed while it is being enumerated.
foreach(int id in effects.Keys)if(!present.Contains(id))removed.Add(id);
foreach(int id in removed){UnityLifetime.Release(effects[id].Root);effects.Remove(id);}
// Shared combat effects are drawn after all per-entity state is updated.
combat.Draw(state,perspective,camera);
}
public void Reset()
{
Audio.Stop();combat.Reset();
foreach(Effect effect in effects.Values)UnityLifetime.Release(effect.Root);
// Resetting the counters makes the next Draw take the reset path.
effects.Clear();lastTick=-1;createdUnits=-1;damageWarningTick=-10000;finished=false;
}
public void Dispose()
{
// Reset runs first so effect roots are released before the shared materials and the root object.
Reset();
combat.Dispose();
Audio.Dispose();
foreach(Material material in attackMaterials)UnityLifetime.Release(material);
UnityLifetime.Release(miningMaterial);
UnityLifetime.Release(root);
}
}
}
