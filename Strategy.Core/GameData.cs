/*
 * Holds the serializable data for maps, match setup, per-tick game state and replays, plus the
 * logic that moves maps between their stored and runtime forms. A MapDocument is brought up to the
 * current format by Upgrade, checked by Validate, and turned into a MapState by CreateState, which
 * builds the derived passability. Export turns a running simulation back into a document.
 * MapFileCodec converts the JSON text to and from plain or gzip bytes and upload strings, while
 * MapGenerator builds a MapState either from a custom document or from seeded formulas. Every Copy
 * method duplicates the arrays and lists, so a ReplayRecorder checkpoint shares no mutable data
 * with the live game.
 */
using System;
using System.Collections.Generic;
namespace Strategy.Core
{[Serializable]public sealed class MapDocument{public const int CurrentFormat=2;public string Name="Nová mapa";public string Description="";public string Author="";public string Type="";public string EditorVersion="";public string GameVersion="";public int FormatVersion;public int Width=64,Height=64,HeightLevels=3;public bool DiagonalCliffs;public int[] Elevation,Terrain;public bool[] Ramps,Blocked;public List<MapStart> Starts=new List<MapStart>();public List<MapResource> Resources=new List<MapResource>();public List<MapProp> Props=new List<MapProp>();
/// <summary>
/// Tiles are stored row-major, so on a 64-wide map tile (3,2) is index 131; callers must check
/// Contains first, because Index does not check bounds.
/// </summary>
public int Index(int x,int y){return y*Width+x;}public bool Contains(int x,int y){return x>=0&&y>=0&&x<Width&&y<Height;}
/// <summary>
/// MemberwiseClone copies the scalars and strings, then each array and list entry is copied again,
/// so editing the copy never changes the original.
/// </summary>
public MapDocument Copy(){var m=(MapDocument)MemberwiseClone();m.Elevation=(int[])Elevation.Clone();m.Terrain=(int[])Terrain.Clone();m.Ramps=(bool[])Ramps.Clone();m.Blocked=(bool[])Blocked.Clone();m.Starts=new List<MapStart>();foreach(var s in Starts)m.Starts.Add(s.Copy());m.Resources=new List<MapResource>();foreach(var r in Resources)m.Resources.Add(r.Copy());m.Props=new List<MapProp>();foreach(var p in Props)m.Props.Add(p.Copy());return m;}
/// <summary>
/// Upgrade runs first, so older documents get their missing arrays and null strings filled before
/// any check. Without playable only the structure is checked; with playable, start spacing,
/// resource reach and connectivity for the first `players` starts are also checked.
/// </summary>
public void Validate(bool playable=false,int players=2){Upgrade();
 if(Width<32||Height<32||Width>128||Height>128||HeightLevels<1||HeightLevels>8)throw new ArgumentException("Nepodporované rozměry mapy.");
 int count=Width*Height;if(Name.Length>80||Description.Length>4096||Author.Length>128||Type.Length>64||EditorVersion.Length>64||GameVersion.Length>64)throw new ArgumentException("Příliš dlouhá metadata mapy.");
 if(Elevation==null||Terrain==null||Ramps==null||Blocked==null||Elevation.Length!=count||Terrain.Length!=count||Ramps.Length!=count||Blocked.Length!=count)throw new ArgumentException("Neúplná mapová data.");
 // Every elevation must fall in 0..HeightLevels-1, and every terrain index must fall inside the
 // terrain name table.
 for(int i=0;i<count;i++)if(Elevation[i]<0||Elevation[i]>=HeightLevels||Terrain[i]<0||Terrain[i]>=MapTypes.TerrainNames.Length)throw new ArgumentException("Neplatná výška nebo typ terénu.");
 if(Starts==null||Resources==null||Props==null||Starts.Count>16||Resources.Count>1024||Props.Count>2048)throw new ArgumentException("Příliš mnoho nebo chybějící mapové objekty.");
 // A start must be at least 3 tiles from every edge, so the 3x3 base area checked later stays on
 // the map.
 foreach(var st in Starts)if(st==null||st.X<3||st.Y<3||st.X>=Width-3||st.Y>=Height-3)throw new ArgumentException("Start je mimo mapu nebo příliš blízko okraje.");
 // occupied collects resource tiles, so two deposits on one tile fail here, and the start
 // reservations below also cannot cover a deposit.
 var occupied=new HashSet<int>();foreach(var res in Resources){if(res==null||!Contains(res.X,res.Y)||(int)res.Kind<0||(int)res.Kind>(int)ResourceKind.Gas||res.Amount<1||res.Amount>100000||!occupied.Add(Index(res.X,res.Y)))throw new ArgumentException("Neplatné nebo překrývající se ložisko.");}
 // A footprint of s by t is centred at X-s/2, Y-t/2, so only its two opposite corners need bounds
 // checks. With s=2 it covers X-1..X.
 foreach(var prop in Props){if(prop==null||(int)prop.Kind<0||(int)prop.Kind>=MapTypes.PropNames.Length||prop.Rotation<0||prop.Rotation>3)throw new ArgumentException("Neplatný neutrální objekt.");int s,t;MapTypes.Footprint(prop,out s,out t);if(!Contains(prop.X-s/2,prop.Y-t/2)||!Contains(prop.X-s/2+s-1,prop.Y-t/2+t-1))throw new ArgumentException("Objekt přesahuje okraj mapy.");}
 // CreateState(false) skips a second, nested validation, and the resulting Impassable grid covers
 // liquids and blocking props as well as Blocked.
 if(!playable)return;if(players<2||players>Starts.Count)throw new ArgumentException("Mapa nemá dost startovních pozic.");MapState state=CreateState(false);var pathing=new GridPathfinder(state);var usedStarts=new HashSet<int>();
 // direction points horizontally toward the centre, and depotY lies 3 rows toward the vertical
 // centre. For start (7,7) on a 64x64 map, direction=1 and depotY=10.
 foreach(var st in Starts){if(!usedStarts.Add(Index(st.X,st.Y)))throw new ArgumentException("Startovní pozice se překrývají.");int direction=st.X<Width/2?1:-1;int depotY=st.Y+(st.Y<Height/2?3:-3);int level=Elevation[Index(st.X,st.Y)];
  // Reserves a square of footprint tiles with offsets from -footprint/2, so size 3 spans -1..1,
  // size 2 spans -1..0 and size 1 is just the centre. Every tile must be passable, level with the
  // start and not yet reserved, so the areas of different starts cannot overlap.
  void Free(int cx,int cy,int footprint){int start=-footprint/2;for(int oy=start;oy<start+footprint;oy++)for(int ox=start;ox<start+footprint;ox++){if(!Contains(cx+ox,cy+oy)||state.Impassable[Index(cx+ox,cy+oy)]||Elevation[Index(cx+ox,cy+oy)]!=level||occupied.Contains(Index(cx+ox,cy+oy)))throw new ArgumentException("Okolí startu musí mít volné rovné místo pro základnu a dělníky.");occupied.Add(Index(cx+ox,cy+oy));}}
  // For start (7,7), this reserves the 3x3 block x 6..8, y 6..7..8, a 2x2 block at x 10..11, y
  // 6..7, and four single tiles x 6..9 on row 10.
  Free(st.X,st.Y,3);Free(st.X+direction*4,st.Y,2);for(int x=-1;x<=2;x++)Free(st.X+x,depotY,1);}
 // 324 is 18 squared, so a deposit counts when it lies within 18 tiles in a straight line and the
 // pathfinder returns a non-empty path to it. Any kind other than Minerals counts as gas. Every
 // deposit is also checked for being passable, once per player.
 for(int p=0;p<players;p++){var start=Starts[p];bool mineral=false,gas=false;foreach(var r in Resources){if(state.Impassable[Index(r.X,r.Y)])throw new ArgumentException("Ložisko leží v neprůchozím místě.");if(Rules.DistanceSquared(start.X,start.Y,r.X,r.Y)<=324&&pathing.Find(start.X,start.Y,r.X,r.Y,state.Impassable).Count>0){if(r.Kind==ResourceKind.Minerals)mineral=true;else gas=true;}}
  if(!mineral||!gas)throw new ArgumentException("Každý start potřebuje dosažitelné minerály i geoplyn do 18 polí.");
  // Each later start only has to reach start 0, not every other start.
  if(p>0&&pathing.Find(Starts[0].X,Starts[0].Y,start.X,start.Y,state.Impassable).Count==0)throw new ArgumentException("Startovní pozice nejsou navzájem propojené.");}}
/// <summary>
/// Formats above CurrentFormat or below zero are rejected, and each step raises FormatVersion by
/// one, so a format-0 map passes through both steps.
/// </summary>
public void Upgrade(){if(FormatVersion<0||FormatVersion>CurrentFormat)throw new ArgumentException("Mapa pochází z novějšího nepodporovaného formátu.");
 // The missing arrays are created only when the size is in range. Otherwise they stay null, and
 // Validate rejects the map. Elevation is never filled here.
 if(FormatVersion==0){if(Width>=32&&Height>=32&&Width<=128&&Height<=128){int n=Width*Height;if(Terrain==null){Terrain=new int[n];for(int i=0;i<n;i++)Terrain[i]=(int)TerrainKind.Grass;}if(Ramps==null)Ramps=new bool[n];if(Blocked==null)Blocked=new bool[n];}FormatVersion=1;}
 if(FormatVersion==1){EditorVersion="";GameVersion="";FormatVersion=2;}
 // Null metadata strings become empty, so the length checks in Validate cannot throw a
 // NullReferenceException.
 Name=Name??"";Description=Description??"";Author=Author??"";Type=Type??"";EditorVersion=EditorVersion??"";GameVersion=GameVersion??"";}
/// <summary>
/// Impassable starts as a copy of Blocked, then CliffLayout adjusts the navigation, and liquid
/// tiles and blocking prop footprints are added. BaseBlocked keeps the plain editor blocking. With
/// validate=false the prop footprints are not bounds-checked before they are written.
/// </summary>
public MapState CreateState(bool validate=true){if(validate)Validate(false,2);var map=new MapState{Width=Width,Height=Height,HeightLevels=HeightLevels,Elevation=(int[])Elevation.Clone(),Terrain=(int[])Terrain.Clone(),Ramps=(bool[])Ramps.Clone(),BaseBlocked=(bool[])Blocked.Clone(),Impassable=(bool[])Blocked.Clone(),Visible=new int[Width*Height],Explored=new int[Width*Height]};map.DiagonalCliffs=DiagonalCliffs;CliffLayout.ApplyNavigation(map);foreach(var p in Props)map.Props.Add(p.Copy());for(int i=0;i<map.Impassable.Length;i++)if(MapTypes.Liquid(map.Terrain[i]))map.Impassable[i]=true;foreach(var prop in map.Props)if(prop.Blocking){int s,t;MapTypes.Footprint(prop,out s,out t);for(int y=prop.Y-t/2;y<prop.Y-t/2+t;y++)for(int x=prop.X-s/2;x<prop.X-s/2+s;x++)map.Impassable[map.Index(x,y)]=true;}return map;}
/// <summary>
/// Starts sit 7 tiles from the corners: 0 at top-left, 1 at bottom-right, 2 at top-right, 3 at
/// bottom-left. Each gets three mineral fields and one gas field 6 rows toward the centre. Soil
/// fills the whole map.
/// </summary>
public static MapDocument Blank(int players=2,int width=64,int height=64){if(players<2||players>4||width<32||height<32||width>128||height>128)throw new ArgumentException("Prázdná mapa podporuje 2–4 starty a rozměry 32–128.");MapDocument m=new MapDocument{FormatVersion=CurrentFormat,EditorVersion=Rules.Version,GameVersion=Rules.Version,Width=width,Height=height};int count=width*height;m.Elevation=new int[count];m.Terrain=new int[count];m.Ramps=new bool[count];m.Blocked=new bool[count];for(int i=0;i<count;i++)m.Terrain[i]=(int)TerrainKind.Soil;for(int i=0;i<players;i++){var start=new MapStart{X=i==0||i==3?7:width-8,Y=i==0||i==2?7:height-8};m.Starts.Add(start);int direction=start.Y<height/2?6:-6;for(int x=-1;x<=1;x++)m.Resources.Add(new MapResource{X=start.X+x,Y=start.Y+direction});m.Resources.Add(new MapResource{Kind=ResourceKind.Gas,X=start.X+3,Y=start.Y+direction,Amount=10000});}return m;}
/// <summary>
/// Blocked is taken from BaseBlocked, not Impassable, so liquids and props are not baked in.
/// CreateState rebuilds them when the document is loaded again.
/// </summary>
public static MapDocument Export(Simulation game,string name){MapState map=game.State.Map;var d=new MapDocument{FormatVersion=CurrentFormat,EditorVersion=Rules.Version,GameVersion=Rules.Version,Name=name,DiagonalCliffs=map.DiagonalCliffs,Width=map.Width,Height=map.Height,HeightLevels=map.HeightLevels,Elevation=(int[])map.Elevation.Clone(),Terrain=(int[])map.Terrain.Clone(),Ramps=(bool[])map.Ramps.Clone(),Blocked=(bool[])map.BaseBlocked.Clone()};foreach(var prop in map.Props)d.Props.Add(prop.Copy());
 // Entity positions are in units of Rules.Scale per tile, so X=1920 becomes tile 7. Each
 // headquarters becomes a start, and a resource's current Hp becomes its Amount.
 foreach(var e in game.State.Entities){var def=Catalog.Get(e.DefinitionId);if(def.Role==EntityRole.Headquarters)d.Starts.Add(new MapStart{X=e.X/Rules.Scale,Y=e.Y/Rules.Scale});if(def.Role==EntityRole.Resource)d.Resources.Add(new MapResource{Kind=def.ResourceKind,X=e.X/Rules.Scale,Y=e.Y/Rules.Scale,Amount=e.Hp});}return d;}}
/// <summary>
/// The encoder writes no byte order mark and throws on invalid UTF-8 instead of substituting
/// characters.
/// </summary>
public static class MapFileCodec{public const int MaximumBytes=2*1024*1024;public const string UploadPrefix="gzip:";static readonly System.Text.Encoding Utf8=new System.Text.UTF8Encoding(false,true);
 /// <summary>
 /// The size limit applies to the uncompressed text. The inner using must close the gzip stream to
 /// write its trailer before ToArray, and leaveOpen keeps the MemoryStream readable afterwards.
 /// </summary>
 public static byte[] Encode(string json,bool compressed=true){byte[] raw=Utf8.GetBytes(json);CheckSize(raw.Length);if(!compressed)return raw;using(var output=new System.IO.MemoryStream()){using(var gzip=new System.IO.Compression.GZipStream(output,System.IO.Compression.CompressionLevel.Optimal,true))gzip.Write(raw,0,raw.Length);return output.ToArray();}}
 /// <summary>
 /// Data is treated as gzip only when it begins with the gzip magic bytes; anything else is decoded
 /// as plain text. The running size check stops a small archive that inflates past MaximumBytes.
 /// The final four bytes hold the stored uncompressed length, which must match the output, and 18
 /// bytes is the smallest gzip header plus trailer.
 /// </summary>
 public static string Decode(byte[] bytes){CheckSize(bytes.Length);if(bytes.Length<2||bytes[0]!=0x1f||bytes[1]!=0x8b)return Text(bytes);using(var input=new System.IO.MemoryStream(bytes))using(var gzip=new System.IO.Compression.GZipStream(input,System.IO.Compression.CompressionMode.Decompress))using(var raw=new System.IO.MemoryStream()){byte[] buffer=new byte[8192];int n;while((n=gzip.Read(buffer,0,buffer.Length))>0){CheckSize(raw.Length+n);raw.Write(buffer,0,n);}byte[] data=raw.ToArray();if(bytes.Length<18||System.BitConverter.ToUInt32(bytes,bytes.Length-4)!=data.Length)throw new System.IO.InvalidDataException("Invalid compressed map.");return Text(data);}}
 /// <summary>
 /// A "gzip:" prefix means base64-encoded compressed bytes. The encoded length is capped before
 /// FromBase64String allocates anything. Any other payload is taken as raw JSON and limited by its
 /// UTF-8 byte count.
 /// </summary>
 public static string DecodeUpload(string payload){if(payload.StartsWith(UploadPrefix,StringComparison.Ordinal)){if(payload.Length>UploadPrefix.Length+2796204)throw new System.IO.InvalidDataException("Mapa je příliš velká.");return Decode(System.Convert.FromBase64String(payload.Substring(UploadPrefix.Length)));}CheckSize(Utf8.GetByteCount(payload));return payload.TrimStart('\ufeff');}
 /// <summary>
 /// Drops any directory part, then strips .gz, .json and .map in that order, so
 /// "maps/Arena.map.json.gz" becomes "Arena" and then "Arena.map.gz". A blank name falls back to
 /// "test-map".
 /// </summary>
 public static string FileName(string name,bool compressed){name=System.IO.Path.GetFileName(name);if(string.IsNullOrWhiteSpace(name))name="test-map";if(name.EndsWith(".gz",StringComparison.OrdinalIgnoreCase))name=name.Substring(0,name.Length-3);if(name.EndsWith(".json",StringComparison.OrdinalIgnoreCase))name=name.Substring(0,name.Length-5);if(name.EndsWith(".map",StringComparison.OrdinalIgnoreCase))name=name.Substring(0,name.Length-4);return name+(compressed?".map.gz":".map.json");}
 /// <summary>
 /// A leading byte order mark is trimmed after decoding, so the JSON parser never sees it.
 /// </summary>
 private static string Text(byte[] bytes){return Utf8.GetString(bytes).TrimStart('\ufeff');}private static void CheckSize(long size){if(size>MaximumBytes)throw new System.IO.InvalidDataException("Mapa je příliš velká.");}}
public static class MapGenerator
{
 public const string PolypoidInspired="four-frontiers-v1";
 /// <summary>
 /// Uses the demo players but fixes the map to the four-frontiers layout at 64x64, whatever Demo
 /// set.
 /// </summary>
 public static MatchSetup FourFrontiers(int players,Faction faction){var setup=MatchSetup.Demo(players,faction);setup.MapId=PolypoidInspired;setup.Width=64;setup.Height=64;return setup;}
 /// <summary>
 /// A custom map goes through CreateState, which validates it. Every other map id is built
 /// procedurally, so the same seed and size always give the same map.
 /// </summary>
 public static MapState Generate(MatchSetup setup)
 {if(setup.MapId=="custom")return setup.CustomMap.CreateState();var map=new MapState{Width=setup.Width,Height=setup.Height,HeightLevels=setup.HeightLevels};int count=map.Width*map.Height;map.Elevation=new int[count];map.Terrain=new int[count];map.BaseBlocked=new bool[count];map.Ramps=new bool[count];map.Impassable=new bool[count];map.Visible=new int[count];map.Explored=new int[count];
  for(int y=0;y<map.Height;y++)for(int x=0;x<map.Width;x++)
  {int index=map.Index(x,y);
   // Elevation depends on distance to the nearest edge: 16 or less gives 2, 17..20 gives 1, and
   // deeper gives 0, capped at HeightLevels-1. Tile (10,30) on 64x64 gets 2. Ramps follow the
   // diagonals, and four 3x5 blocks around the centre are impassable.
   if(setup.MapId==PolypoidInspired)
   {int distance=Math.Min(x,map.Width-1-x),distanceY=Math.Min(y,map.Height-1-y),shortest=Math.Min(distance,distanceY);map.Elevation[index]=Math.Min(map.HeightLevels-1,shortest<=16?2:shortest<=20?1:0);map.Ramps[index]=Math.Abs(distance-distanceY)<=2;int ax=Math.Abs(x-map.Width/2),ay=Math.Abs(y-map.Height/2);map.Impassable[index]=((ax>=7&&ax<=9&&ay<=2)||(ay>=7&&ay<=9&&ax<=2));}
   else
   {int ring=Math.Max(Math.Abs(x-map.Width/2),Math.Abs(y-map.Height/2));map.Elevation[index]=Rules.Clamp(map.HeightLevels-1-ring/6,0,map.HeightLevels-1);map.Ramps[index]=Math.Abs(x-map.Width/2)<=1||Math.Abs(y-map.Height/2)<=1;}
   // Terrain priority is impassable (lava), then ramp (stone), then a seeded hash hit (water),
   // then low ground (soil), and grass otherwise. The hash uses only x, y and Seed, so the result
   // does not depend on loop order.
   uint hash=(uint)(x*73856093^y*19349663^setup.Seed);hash^=hash>>13;map.Terrain[index]=map.Impassable[index]?(int)TerrainKind.Lava:map.Ramps[index]?(int)TerrainKind.Stone:hash%19==0?(int)TerrainKind.Water:map.Elevation[index]==0?(int)TerrainKind.Soil:(int)TerrainKind.Grass;
   // BaseBlocked is copied before props are placed, so props change only Impassable.
   map.BaseBlocked[index]=map.Impassable[index];}
  // 22 seeded candidate props are placed at least 4 tiles from each edge, and Math.Max avoids a
  // modulo by zero on tiny maps. Kind and rotation cycle with i.
  for(int i=0;i<22;i++){int x=4+(i*17+setup.Seed)%Math.Max(1,map.Width-8),y=4+(i*29+setup.Seed/7)%Math.Max(1,map.Height-8);var prop=new MapProp{Kind=(PropKind)(i%MapTypes.PropNames.Length),X=x,Y=y,Rotation=i%4};int width,height;MapTypes.Footprint(prop,out width,out height);
   // A candidate is kept only if it lies 22 or more tiles from the edges on at least one axis. On
   // four-frontiers it must also be at least 7 tiles from every expansion point. Those points are
   // scaled from 0..4096 to the map size, so 1230 becomes 19 on a 64-wide map.
   if(Math.Min(x,map.Width-1-x)>=22||Math.Min(y,map.Height-1-y)>=22){bool nearExpansion=false;if(setup.MapId==PolypoidInspired){for(int e=0;e<ExpansionMeasurements.GetLength(0);e++){int ex=Rules.Clamp(ExpansionMeasurements[e,0]*map.Width/4096,4,map.Width-5);int ey=Rules.Clamp(ExpansionMeasurements[e,1]*map.Height/4096,4,map.Height-5);if(Rules.DistanceSquared(x,y,ex,ey)<49L)nearExpansion=true;}}
    // The whole footprint must be on the map, off ramps and not already blocked, which includes
    // earlier props. Only then is the prop added and its tiles marked impassable.
    if(!nearExpansion){bool clear=true;for(int yy=y-height/2;yy<y-height/2+height;yy++)for(int xx=x-width/2;xx<x-width/2+width;xx++)if(!map.Contains(xx,yy)||map.Ramps[map.Index(xx,yy)]||map.Impassable[map.Index(xx,yy)]){clear=false;}if(clear){map.Props.Add(prop);for(int yy=y-height/2;yy<y-height/2+height;yy++)for(int xx=x-width/2;xx<x-width/2+width;xx++)map.Impassable[map.Index(xx,yy)]=true;}}}}
  return map;}
 /// <summary>
 /// The first two columns are x and y in 4096ths of the map size.
 /// </summary>
 public static readonly int[,] ExpansionMeasurements={{1230,85,7},{2171,85,7},{2999,923,6},{879,1039,6},{4037,1209,7},{50,1822,7},{4046,2279,7},{59,2919,7},{3153,3051,6},{1029,3206,6},{1925,4011,7},{2866,4011,7}};
}
[Serializable]public sealed class PlayerSetup{public int Id;public string Name="Player";public Faction Faction;public bool IsBot,NoAttacks;}
[Serializable]public sealed class MatchSetup
{public int Seed=731,Width=48,Height=48,HeightLevels=3;public string MapId="terraces";public MapDocument CustomMap;public List<PlayerSetup>Players=new List<PlayerSetup>();
 /// <summary>
 /// Player 0 is the human with the chosen faction. Bot i gets faction i%3, so bots 1, 2 and 3 get
 /// factions 1, 2 and 0.
 /// </summary>
 public static MatchSetup Demo(int count,Faction faction){var setup=new MatchSetup();for(int i=0;i<count;i++)setup.Players.Add(new PlayerSetup{Id=i,Name=i==0?"Commander":"Bot "+i,Faction=i==0?faction:(Faction)(i%3),IsBot=i!=0});return setup;}
}
[Serializable]public sealed class GameCommand
{public int PlayerId,Sequence;public CommandKind Kind;public int[]EntityIds=Array.Empty<int>();public int TargetId,X,Y,DefinitionId;public bool Append;}
[Serializable]public sealed class QueuedOrder{public OrderKind Kind;public int X,Y,TargetId;public QueuedOrder Copy(){return(QueuedOrder)MemberwiseClone();}}
/// <summary>
/// Copy gives the clone its own ActionTicks list, so the two states do not share it.
/// </summary>
[Serializable]public sealed class PlayerState
{public int Id;public string Name;public Faction Faction;public int Resources=250;public int Gas;public int GasGathered,GasSpent;public int Gathered,Spent,UnitsCreated,BuildingsCreated,Kills,Losses,Actions;public bool Defeated,AttacksDisabled;public List<int>ActionTicks=new List<int>();public PlayerState Copy(){var state=(PlayerState)MemberwiseClone();state.ActionTicks=new List<int>(ActionTicks);return state;}}
[Serializable]public sealed class EntityState
{public int Id,Owner,DefinitionId,X,Y,Hp,Shield,Cooldown;public OrderKind Order;public int TargetId,GoalX,GoalY,AttackGoalX,AttackGoalY;public bool CombatChasing;public int CombatTargetId,Cargo,LastAttackTargetDefinitionId,LastAttackAbsorbed,ReturnTargetId;public ResourceKind CargoKind,HarvestKind;public int WorkTicks,HarvestX,HarvestY,LastAttackX,LastAttackY,MoveBlockedTicks,YieldTicks,YieldX,YieldY,ConstructionTicks,ProductionTicks;public bool HasRally;public int RallyX,RallyY,RallyTargetId,PathIndex;
 /// <summary>
 /// These tick markers start at -10000, well before tick 0.
 /// </summary>
 public int LastDamageTick=-10000,LastHarvestTick=-10000,LastAttackTick=-10000;
 /// <summary>
 /// Lists are rebuilt and orders copied one by one. A null RallyOrders list is tolerated and
 /// becomes an empty list.
 /// </summary>
 public List<QueuedOrder>RallyOrders=new List<QueuedOrder>();public List<QueuedOrder>Orders=new List<QueuedOrder>();public List<int>ProductionQueue=new List<int>();public List<int>Path=new List<int>();public EntityState Copy(){var state=(EntityState)MemberwiseClone();state.Path=new List<int>(Path);state.ProductionQueue=new List<int>(ProductionQueue);state.Orders=new List<QueuedOrder>();foreach(var order in Orders)state.Orders.Add(order.Copy());state.RallyOrders=new List<QueuedOrder>();if(RallyOrders!=null)foreach(var order in RallyOrders)state.RallyOrders.Add(order.Copy());return state;}}
[Serializable]public sealed class MapState
{public int Width,Height,HeightLevels;public bool DiagonalCliffs;public int[]Elevation,Terrain;public bool[]BaseBlocked,Ramps,Impassable;public List<MapProp>Props=new List<MapProp>();public int[]Visible,Explored;public int Index(int x,int y){return y*Width+x;}public bool Contains(int x,int y){return x>=0&&y>=0&&x<Width&&y<Height;}
 /// <summary>
 /// Every array, including visibility, is cloned, so a copied map keeps its own passability and
 /// fog.
 /// </summary>
 public MapState Copy(){var state=(MapState)MemberwiseClone();state.Elevation=(int[])Elevation.Clone();state.Terrain=(int[])Terrain.Clone();state.BaseBlocked=(bool[])BaseBlocked.Clone();state.Props=new List<MapProp>();foreach(var prop in Props)state.Props.Add(prop.Copy());state.Ramps=(bool[])Ramps.Clone();state.Impassable=(bool[])Impassable.Clone();state.Visible=(int[])Visible.Clone();state.Explored=(int[])Explored.Clone();return state;}}
[Serializable]public sealed class GameState
{public int Tick,NextEntityId=1;public uint RandomState;public MapState Map;public List<EntityState>Entities=new List<EntityState>();public List<PlayerState>Players=new List<PlayerState>();public int Winner=-1;public bool Finished;
 /// <summary>
 /// A full deep copy of the map, entities and players, as used for replay checkpoints.
 /// </summary>
 public GameState Copy(){var state=(GameState)MemberwiseClone();state.Map=Map.Copy();state.Entities=new List<EntityState>();foreach(var e in Entities)state.Entities.Add(e.Copy());state.Players=new List<PlayerState>();foreach(var p in Players)state.Players.Add(p.Copy());return state;}}
}

namespace Strategy.Core
{public static class Rules
{public const string Version="0.3.3";public const int HarvestTicks=120;public const int HarvestAmount=8;public const int ResourceSearchRadius=12;public const int ResourceBalanceRadius=4;public const int TickRate=60,Scale=256,PopulationLimit=60,MaximumPlayers=16,MaximumEntities=4096;
public static int Clamp(int value,int min,int max){return value<min?min:value>max?max:value;}
/// <summary>
/// Differences are widened to long before squaring, so callers compare against squared radii such
/// as 324 without overflow.
/// </summary>
public static long DistanceSquared(int x,int y,int otherX,int otherY){long dx=x-otherX,dy=y-otherY;return dx*dx+dy*dy;}
/// <summary>
/// Newton iteration returns the floor of the square root; n=10 runs x=10, 5, 3 and returns 3. Zero
/// or negative input returns 0.
/// </summary>
public static int IntegerSqrt(long n){if(n<=0)return 0;long x=n,y=(x+1)/2;while(y<x){x=y;y=(x+n/x)/2;}return(int)x;}}
[Serializable]public sealed class ReplayCheckpoint{public int NextTurn;public GameState State;public string Hash;}
[Serializable]public sealed class ReplayDocument
{public int FormatVersion=1;public string SimulationVersion=Rules.Version;public string ContentHash=ContentSignature.Value;public string RecordedUtc;public MatchSetup Setup;public string FinalHash;public bool Finished;public int FinalTick;public List<TurnRecord>Turns=new List<TurnRecord>();public List<ReplayCheckpoint>Checkpoints=new List<ReplayCheckpoint>();}
/// <summary>
/// 600 ticks is ten seconds at TickRate 60.
/// </summary>
public sealed class ReplayRecorder
{public ReplayDocument Document{get;private set;}int nextCheckpoint=600;public ReplayRecorder(MatchSetup setup){Document=new ReplayDocument{Setup=setup,RecordedUtc=DateTime.UtcNow.ToString("O")};}
 /// <summary>
 /// Each turn stores the state hash. A checkpoint copies the state once the tick reaches the
 /// threshold, which then advances by only 600, so a jump from tick 590 to 1300 leaves the next
 /// threshold at 1200, already passed. The final hash, tick and finished flag follow the latest
 /// record.
 /// </summary>
 public void Record(TurnRecord record,LockstepGame game){record.StateHash=game.Simulation.Hash();Document.Turns.Add(record);if(game.Simulation.State.Tick>=nextCheckpoint){Document.Checkpoints.Add(new ReplayCheckpoint{NextTurn=game.NextTurn,State=game.Simulation.State.Copy(),Hash=record.StateHash});nextCheckpoint+=600;}Document.FinalHash=record.StateHash;Document.Finished=game.Simulation.State.Finished;Document.FinalTick=game.Simulation.State.Tick;}}
}
