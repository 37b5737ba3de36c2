/*
 * Pools short-lived weapon-impact and building-destruction effects, plus longer-lived ground
 * stains, and animates them from the game tick. Emit and EmitDestruction claim a burst from the
 * pool and set its flags and colours from the attacker, target or building definitions. Both then
 * pass the burst to EmitStain, which claims a stain only for blood or explosive bursts. Draw must
 * run every frame: it derives each effect's age from state.Tick at 60 ticks per second, retires
 * expired effects, hides those in cells the perspective player cannot see, and places and tints
 * plumes, sparks, debris and stain cards. Reset deactivates everything and Dispose releases the
 * pooled objects and materials.
 */
using System;
using System.Collections.Generic;
using Strategy.Core;
using UnityEngine;
namespace Strategy.Client { public sealed class CombatEffects : IDisposable {
 /// <summary>
 /// The stain pool grows up to StainCapacity and then recycles its oldest entry, by the same policy
 /// Acquire uses for bursts.
 /// </summary>
 readonly List<Stain> stains=new List<Stain>();
 /// <summary>
 /// Capacity caps the burst pool at 64. The single property block is shared by every Tint call, so
 /// it is overwritten before each renderer receives its values.
 /// </summary>
 public const int Capacity=64,StainCapacity=256; readonly List<Burst> bursts=new List<Burst>(); readonly MeshFractureCache fractureCache; readonly bool ownsFractures; readonly Transform parent; readonly Material material,lineMaterial; readonly MaterialPropertyBlock property=new MaterialPropertyBlock();
 /// <summary>
 /// One pooled effect. Create builds Clouds and Sparks up front, while EmitDestruction builds
 /// Debris on first use and keeps it. Tick is the emission tick that Draw measures age from, and
 /// Seed varies angles and the shader seed.
 /// </summary>
 sealed class Burst { public GameObject Root; public Vector3 Point, DebrisOrigin; public Quaternion DebrisRotation; public Vector3 DebrisScale; public MeshPiece[] Pieces; public int Tick,Seed; public bool Active,Blood,Alien,Shield,Explosion,Destruction; public Color Color; public readonly GameObject[] Clouds=new GameObject[4]; public readonly LineRenderer[] Sparks=new LineRenderer[5]; public readonly GameObject[] Debris=new GameObject[4]; public float Scale=1; }
 /// <summary>
 /// A ground card that outlives its burst. Tick and Seed are copied from the burst that produced
 /// it.
 /// </summary>
 sealed class Stain { public GameObject Card; public Vector3 Point; public int Tick,Seed; public bool Active; public Color Color; }
 /// <summary>Seconds that soot or biomass stains stay on the terrain; zero disables them.</summary>
 public float StainSeconds=20;
 /// <summary>
 /// A cache created here is marked as owned and disposed in Dispose, while a caller-supplied cache
 /// is left alone. Plume cards share material with the ImpactSmoke texture, and sparks and debris
 /// use the instanced lineMaterial.
 /// </summary>
 public CombatEffects(Transform parent,MeshFractureCache fractures=null){ fractureCache=fractures??new MeshFractureCache(); ownsFractures=fractures==null; this.parent=parent; material=new Material(Shader.Find("Strategy/CombatFX")); lineMaterial=new Material(Shader.Find("Strategy/Flat")); lineMaterial.enableInstancing=true; material.SetTexture("_MainTex",Resources.Load<Texture2D>("Environment/ImpactSmoke")); }
 /// <summary>Only human rockets and missiles use blast presentation.</summary>
 public static bool Explosive(EntityDefinition weapon){ return weapon.Faction==Faction.Frontier && (weapon.Role==EntityRole.Soldier||weapon.Role==EntityRole.Ranged); }
 /// <summary>Damage releasing living material is dark human blood or green alien sap.</summary>
 public static bool Biological(EntityDefinition target){ return !target.IsBuilding && target.Role!=EntityRole.Ranged && (target.Faction!=Faction.Frontier || target.Role!=EntityRole.Soldier); }
 /// <summary>
 /// Builds a quad parented under root, releases its collider and turns shadows off. Every card
 /// shares the plume material, so Tint's property block is the only per-card variation.
 /// </summary>
 GameObject Card(string name,Transform root){ var go=GameObject.CreatePrimitive(PrimitiveType.Quad); go.name=name; go.transform.SetParent(root); UnityLifetime.Release(go.GetComponent<Collider>()); var r=go.GetComponent<MeshRenderer>(); r.sharedMaterial=material; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows=false; return go; }
 /// <summary>
 /// Adds a burst to the pool with four plume cards and five two-point world-space line renderers
 /// whose width tapers from 0.026 to 0.008.
 /// </summary>
 Burst Create(){ var b=new Burst { Root=new GameObject("Pooled weapon impact") }; b.Root.transform.SetParent(parent); for(int i=0;i<4;i++) b.Clouds[i]=Card("Impact plume "+i,b.Root.transform); for(int i=0;i<5;i++){ var line=new GameObject("Impact fragment "+i).AddComponent<LineRenderer>(); line.transform.SetParent(b.Root.transform); line.sharedMaterial=lineMaterial; line.useWorldSpace=true; line.positionCount=2; line.startWidth=0.026f; line.endWidth=0.008f; b.Sparks[i]=line; } bursts.Add(b); return b; }
 /// <summary>
 /// Takes the first inactive burst, then a new one while the pool is under Capacity, and otherwise
 /// steals the burst with the smallest Tick (the earliest in the list on ties). Destruction and
 /// Scale are reset because a reused burst keeps its old values, and the caller sets the other
 /// flags.
 /// </summary>
 Burst Acquire(Vector3 impact,int tick,int seed){ Burst burst=null; foreach(var b in bursts) if(!b.Active){burst=b;break;} if(burst==null&&bursts.Count<Capacity)burst=Create(); if(burst==null){burst=bursts[0];foreach(var b in bursts)if(b.Tick<burst.Tick)burst=b;} burst.Point=impact;burst.Tick=tick;burst.Seed=seed;burst.Active=true;burst.Destruction=false;burst.Scale=1;return burst; }
 /// <summary>
 /// The seed is attacker.Id*31+LastAttackTick: attacker 5 hitting at tick 100 gives 255, so the
 /// same attack always draws the same shapes.
 /// </summary>
 public void Emit(EntityState attacker,Vector3 impact,int tick){ Burst burst=Acquire(impact,tick,attacker.Id*31+attacker.LastAttackTick); EntityDefinition weapon=Catalog.Get(attacker.DefinitionId), target=Catalog.Get(attacker.LastAttackTargetDefinitionId);
  // Damage absorbed entirely by a shield, or hitting a building or harvester, releases no blood or biomass.
  burst.Blood=Biological(target)&&attacker.LastAttackAbsorbed<weapon.Damage;
  // Colour follows the weapon's faction: orange for Frontier, blue for Aegis, green otherwise.
  // Shield is set whenever any damage was absorbed, so a partly absorbed hit shows both a shield
  // flash and blood.
  burst.Alien=target.Faction==Faction.Mire;burst.Shield=attacker.LastAttackAbsorbed>0;burst.Explosion=Explosive(weapon);burst.Color=weapon.Faction==Faction.Frontier?new Color(1,.72f,.2f):weapon.Faction==Faction.Aegis?new Color(.55f,.55f,1):new Color(.5f,.85f,.12f); EmitStain(burst);
 }
 /// <summary>Smoke, sparks and flying sliced fragments of the destroyed building's mesh.</summary>
 public void EmitDestruction(EntityState building,Vector3 point,int tick,Mesh source=null,Quaternion? rotation=null,Vector3? scale=null){ var def=Catalog.Get(building.DefinitionId); if(!def.IsBuilding)return; var burst=Acquire(point+Vector3.up*Mathf.Max(.7f,def.Footprint*.55f),tick,building.Id*31+tick); burst.Destruction=true;burst.Scale=Mathf.Max(1,def.Footprint*.9f);burst.Explosion=def.Faction==Faction.Frontier;burst.Shield=def.Faction==Faction.Aegis;burst.Blood=burst.Alien=def.Faction==Faction.Mire;burst.Color=burst.Explosion?new Color(1,.58f,.12f):burst.Shield?new Color(.63f,.52f,1):new Color(.34f,.65f,.09f);burst.DebrisOrigin=point;burst.DebrisRotation=rotation??Quaternion.identity;burst.DebrisScale=scale??Vector3.one;burst.Pieces=source==null?null:fractureCache.Get(source);for(int i=0;i<4;i++){if(burst.Debris[i]==null){var go=new GameObject("Pooled sliced destruction fragment");go.transform.SetParent(burst.Root.transform);go.AddComponent<MeshFilter>();var renderer=go.AddComponent<MeshRenderer>();renderer.sharedMaterial=lineMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;burst.Debris[i]=go;}burst.Debris[i].GetComponent<MeshFilter>().sharedMesh=burst.Pieces==null?null:burst.Pieces[i].Mesh;}EmitStain(burst); }
 /// <summary>
 /// Bursts with neither blood nor an explosion leave no stain. The card lies flat and is turned
 /// Seed%360 degrees, so seed 255 gives 255°. Blood stains are 0.65×0.5 and soot is 1.2×1.1, both
 /// multiplied by burst.Scale so destruction stains grow with the building's footprint.
 /// </summary>
 void EmitStain(Burst burst){ if(StainSeconds<=0||(!burst.Blood&&!burst.Explosion))return; Stain stain=null;foreach(var s in stains)if(!s.Active){stain=s;break;} if(stain==null&&stains.Count<StainCapacity){stain=new Stain{Card=Card("Persistent ground impact",parent)};stains.Add(stain);} if(stain==null){stain=stains[0];foreach(var s in stains)if(s.Tick<stain.Tick)stain=s;} stain.Active=true;stain.Point=burst.Point;stain.Tick=burst.Tick;stain.Seed=burst.Seed;stain.Color=burst.Blood?burst.Alien?new Color(.24f,.42f,.055f):new Color(.4f,.018f,.012f):new Color(.09f,.075f,.065f);stain.Card.transform.rotation=Quaternion.Euler(90,burst.Seed%360,0);stain.Card.transform.localScale=(burst.Blood?new Vector3(.65f,.5f,1):new Vector3(1.2f,1.1f,1))*burst.Scale; }
 /// <summary>
 /// Writes colour, shape index, normalised age and seed%97 into the shared block and applies it.
 /// The object must have a MeshRenderer.
 /// </summary>
 void Tint(GameObject obj,Color color,int shape,float age,int seed){ property.SetColor("_Color",color);property.SetFloat("_Shape",shape);property.SetFloat("_Age",age);property.SetFloat("_Seed",seed%97);obj.GetComponent<MeshRenderer>().SetPropertyBlock(property); }
 /// <summary>
 /// Age is in seconds at 60 ticks per second, so a burst from tick 100 is 0.5 s old at tick 130.
 /// Impacts retire after 1.2 s and destructions after 2.2 s, and a negative age also retires the
 /// burst. Visibility reads the perspective player's bit for the clamped map cell, and a negative
 /// perspective shows everything.
 /// </summary>
 public void Draw(GameState state,int perspective,Camera camera){ foreach(var burst in bursts){float age=(state.Tick-burst.Tick)/60f;if(!burst.Active||age<0||age>(burst.Destruction?2.2f:1.2f)){burst.Active=false;burst.Root.SetActive(false);continue;} int x=Rules.Clamp((int)burst.Point.x,0,state.Map.Width-1),y=Rules.Clamp((int)burst.Point.z,0,state.Map.Height-1); bool seen=perspective<0||(state.Map.Visible[state.Map.Index(x,y)]&(1<<perspective))!=0; burst.Root.SetActive(seen); if(!seen)continue;
   // Wet blood tint: green sap for aliens, dark red otherwise.
   Color surface=burst.Alien?new Color(.24f,.42f,.055f):new Color(.4f,.018f,.012f);
   // For a blood burst the fourth plume becomes a wet splash. Each plume has its own life: on a
   // plain explosive hit the flash (i 0) lasts 0.16 s and the smoke 0.85 s. Plumes drift outward
   // along angle Seed*.7+i*2.4, rise, and face the camera.
   for(int i=0;i<4;i++){var cloud=burst.Clouds[i];bool stain=burst.Blood&&i==3;float life=burst.Destruction?(stain?.85f:(burst.Explosion?(i==0?.22f:1.8f):(burst.Shield?.8f:1.1f))):(stain?.36f:(burst.Explosion?(i==0?.16f:.85f):(burst.Shield?.36f:.32f)));cloud.SetActive(age<life);if(!cloud.activeSelf)continue;float phase=burst.Seed*.7f+i*2.4f;cloud.transform.position=burst.Point+new Vector3(Mathf.Cos(phase)*age*.55f*burst.Scale,age*(burst.Explosion?.7f:.35f)+(burst.Destruction&&i>0?i*.22f:0)+(burst.Destruction&&burst.Alien?.65f:0),Mathf.Sin(phase)*age*.55f*burst.Scale);cloud.transform.rotation=camera.transform.rotation;float scale=burst.Shield?1f+age*.7f:stain?.22f+age*.8f:burst.Explosion?.6f+age*(i==0?3.2f:2.2f):.22f+age*1.2f;
     // An alien building's destruction replaces this with a larger, faster-growing cloud.
     if(burst.Destruction&&burst.Alien)scale=1.05f+age*2.4f;cloud.transform.localScale=Vector3.one*scale*burst.Scale;
     // Explosion smoke shifts from orange to grey within a third of a second. Alpha falls linearly
     // to zero at life: with life 0.85 and age 0.425 it is 0.5×0.55 = 0.275. Shape 3 is the
     // shield, 2 the splash or alien cloud, 1 the flash, and 0 the smoke.
     Color color=stain?surface:(burst.Shield?new Color(.25f,.65f,1):burst.Color);if(burst.Explosion&&i>0&&!stain)color=Color.Lerp(new Color(.9f,.36f,.06f),new Color(.18f,.17f,.16f),Mathf.Clamp01(age*3));color.a=Mathf.Clamp01(1-age/life)*(stain?.85f:i==0?1:.55f); Tint(cloud,color,burst.Shield?3:(stain||(burst.Destruction&&burst.Alien))?2:i==0?1:0,age/life,burst.Seed+i);
   }
   // Fast metal/armour splinters.
   for(int i=0;i<5;i++){var line=burst.Sparks[i];line.enabled=age<.28f;if(!line.enabled)continue;float phase=i*Mathf.PI*2/5+burst.Seed;Vector3 dir=new Vector3(Mathf.Cos(phase),.25f+i*.1f,Mathf.Sin(phase));float d=(burst.Explosion?3.2f:1.7f)*burst.Scale;Vector3 end=burst.Point+dir*age*d+Vector3.down*(age*age*3);line.SetPosition(0,end-dir*.09f);line.SetPosition(1,end+dir*.045f);line.startColor=line.endColor=burst.Shield?new Color(.3f,.65f,1):burst.Color;}
   // Debris shows only when the destruction had a source mesh, and it needs at least four pieces.
   // Piece centres are scaled and rotated like the building, then thrown along a seeded direction
   // and pulled down by 3.3·age².
   for(int i=0;i<4;i++){ if(burst.Debris[i]==null)continue; var go=burst.Debris[i];go.SetActive(burst.Destruction&&burst.Pieces!=null&&age<1.4f);if(!go.activeSelf)continue;float a=burst.Seed+i*Mathf.PI*.5f;Vector3 dir=new Vector3(Mathf.Cos(a),1.4f,Mathf.Sin(a));go.transform.position=burst.DebrisOrigin+burst.DebrisRotation*Vector3.Scale(burst.Pieces[i].Center,burst.DebrisScale)+dir*age*burst.Scale*.95f+Vector3.down*age*age*3.3f;go.transform.rotation=burst.DebrisRotation*Quaternion.Euler(age*105,age*80,age*130);go.transform.localScale=burst.DebrisScale;Tint(go,burst.Alien?new Color(.6f,.85f,.45f):(burst.Shield?new Color(.8f,.7f,1):new Color(.72f,.7f,.66f)),0,0,burst.Seed); }}
   // Stains hold alpha 0.66 for StainSeconds and then smooth-fade over 3 s: with StainSeconds 20
   // and age 21.5, t is 0.5 and alpha is 0.33. Height is sampled each frame just above the
   // terrain. Setting StainSeconds to zero retires every stain on the next Draw.
   foreach(var stain in stains){float age=(state.Tick-stain.Tick)/60f;if(!stain.Active||StainSeconds<=0||age<0||age>=StainSeconds+3){stain.Active=false;stain.Card.SetActive(false);continue;}int x=Rules.Clamp((int)stain.Point.x,0,state.Map.Width-1),y=Rules.Clamp((int)stain.Point.z,0,state.Map.Height-1);stain.Card.SetActive(perspective<0||(state.Map.Visible[state.Map.Index(x,y)]&(1<<perspective))!=0);stain.Card.transform.position=new Vector3(stain.Point.x,TerrainWorld.HeightAt(state.Map,stain.Point.x,stain.Point.z)+.035f,stain.Point.z);Color color=stain.Color;color.a=.66f*(1-Mathf.SmoothStep(0,1,Mathf.Clamp01((age-StainSeconds)/3)));Tint(stain.Card,color,2,0,stain.Seed);}
 }
 /// <summary>
 /// Deactivates the effects without destroying them, so later emissions reuse the same objects.
 /// </summary>
 public void Reset(){foreach(var burst in bursts){burst.Active=false;if(burst.Root!=null)burst.Root.SetActive(false);}foreach(var stain in stains){stain.Active=false;if(stain.Card!=null)stain.Card.SetActive(false);}}
 /// <summary>How many persistent terrain decals are active.</summary>
 public int ActiveStains{get{int count=0;foreach(var s in stains)if(s.Active)count++;return count;}}
 /// <summary>
 /// Draw clears Active lazily, so an expired burst still counts until the next Draw.
 /// </summary>
 public int ActiveCount{ get{int count=0;foreach(var b in bursts)if(b.Active)count++;return count;} }
 /// <summary>How many building destruction effects are active.</summary>
 public int ActiveDestructions{ get{int count=0;foreach(var b in bursts)if(b.Active&&b.Destruction)count++;return count;} }
 public void Dispose(){foreach(var b in bursts)UnityLifetime.Release(b.Root);foreach(var stain in stains)UnityLifetime.Release(stain.Card);if(ownsFractures)fractureCache.Dispose();UnityLifetime.Release(material);UnityLifetime.Release(lineMaterial);} } }
