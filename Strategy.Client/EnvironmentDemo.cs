/*
 * Builds a fixed 64×64 test map by painting the square from 14 to 50 on a blank document. It lays
 * wavy terrain bands, then a river, a lava lake ringed by water, a scorched patch and a two-level
 * stone plateau with a mud ramp. Later rules overwrite the Terrain values set by earlier ones, so
 * their order decides what wins. The map is finished with eleven blocking props and three
 * resources.
 */
using System;
using Strategy.Core;
using UnityEngine;
namespace Strategy.Client { /// <summary>Built-in multi-teams, rivers, lakes, lava, cliffs, ramps and neutral props for graphics QA.</summary>
public static class EnvironmentDemo { public static MapDocument Create(int players=2) { var map=MapDocument.Blank(players,64,64);map.Name="PBR proving grounds";map.Author="Strategy";map.Type="test";map.Description="Terénní materiály, vodní jezero, láva, členité cliffy s rampou a neutrální objekty. Dva až čtyři starty pro testování.";
 // The wave shifts every band border by up to ±1.2 cells.
 for(int y=14;y<51;y++)for(int x=14;x<51;x++){int i=map.Index(x,y);float wave=Mathf.Sin(x*.7f+y*.3f)*1.2f;
  // The conditions are tested in order, so the western mud band wins over soil and sand where they
  // overlap, and cells up to x=21 are always mud.
  map.Terrain[i]=x<23f+wave?(int)TerrainKind.Mud:y>44f+wave?(int)TerrainKind.Soil:y<19f+wave?(int)TerrainKind.Sand:x>44f+wave?(int)TerrainKind.Ashes:x>38f+wave?(int)TerrainKind.Asphalt:y>34+wave?(int)TerrainKind.Stone:(int)TerrainKind.Grass;
  // Inland river and central lava lake ringed by water.
  if(x>=22&&x<=25&&y>=17&&y<=35)map.Terrain[i]=(int)TerrainKind.Water;
  // An inner ellipse with a wobbling edge becomes lava, and a larger ellipse around it becomes
  // water, which leaves a ring.
  if(((x-31)*(x-31))/42f+((y-27)*(y-27))/23f<1+Mathf.Sin(x*1.4f+y)*.08f)map.Terrain[i]=(int)TerrainKind.Lava;else if(((x-31)*(x-31))/58f+((y-27)*(y-27))/34f<1)map.Terrain[i]=(int)TerrainKind.Water;
  if(((x-46)*(x-46))/17f+((y-38)*(y-38))/22f<1+Mathf.Sin(y)*.1f)map.Terrain[i]=(int)TerrainKind.Scorched;
  // Two-level plateau with one accessible incline.
  if(x>=28&&x<=41&&y>=37&&y<=45){map.Elevation[i]=(x>=30&&x<=40&&y>=39&&y<=44)?2:1;map.Terrain[i]=(int)TerrainKind.Stone;}
  // Ramp cells at y 36–40 cross ground, level 1 (y 37–38) and level 2 (from y 39), giving the only
  // route up. They overwrite the plateau's stone with mud.
  if(x>=32&&x<=34&&y>=36&&y<=40){map.Ramps[i]=true;map.Terrain[i]=(int)TerrainKind.Mud;}
 }
 // Kinds, xs and ys are paired by index, so all three arrays must stay the same length. Rotation
 // cycles through n%4.
 var kinds=new[]{PropKind.Oak,PropKind.DeadTree,PropKind.Boulder,PropKind.RockCluster,PropKind.AlienTree,PropKind.IndustrialRuins,PropKind.GiantSkeleton,PropKind.RockCluster,PropKind.StoneRuins,PropKind.IndustrialRuins,PropKind.BrokenArch};int[] xs={16,20,25,42,38,27,35,40,18,27,35},ys={24,30,32,32,20,34,34,29,37,19,46};for(int n=0;n<kinds.Length;n++)map.Props.Add(new MapProp{Kind=kinds[n],X=xs[n],Y=ys[n],Rotation=n%4,Blocking=true});
 // Two ore patches and one gas deposit.
 map.Resources.Add(new MapResource{X=19,Y=26});map.Resources.Add(new MapResource{X=20,Y=26});map.Resources.Add(new MapResource{Kind=ResourceKind.Gas,X=21,Y=26,Amount=10000});return map; } } }
