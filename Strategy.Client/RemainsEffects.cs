/*
 * Leaves wreck copies where units or buildings were destroyed, then sinks them into the ground and
 * hides them. Emit takes a slot from a pool of at most 128, creating one, reusing an idle one, or
 * taking the one with the lowest start tick. It copies the source's mesh and material into up to
 * four child pieces. Buildings are split by the fracture cache into spread pieces, and other units
 * get one flattened piece. Draw ages each slot, applies the fog bitmask for a player, and lowers
 * it over the last stretch.
 */
using System;
using System.Collections.Generic;
using Strategy.Core;
using UnityEngine;
namespace Strategy.Client
{
    public sealed class RemainsEffects: IDisposable
    {
        public const int Capacity=128;
        /// <summary>
        /// Remnants stay whole for Duration age units, then sink over 3 more; zero or less turns
        /// Emit off and hides every remnant on the next Draw.
        /// </summary>
        public float Duration=30;
        readonly List<Remnant> items=new List<Remnant>();
        readonly MeshFractureCache fractures;
        /// <summary>
        /// True only when the cache was built here, so Dispose never disposes a cache passed in by
        /// the caller.
        /// </summary>
        readonly bool ownsFractures;
        readonly Transform parent;
        public RemainsEffects(Transform parent,MeshFractureCache fractures=null)
        {
            this.parent=parent;this.fractures=fractures??new MeshFractureCache();ownsFractures=fractures==null;
        }
        public int ActiveCount{get{int count=0;foreach(var item in items)if(item.Active)count++;return count;}}
        sealed class Remnant {
            public GameObject Root;
            public readonly MeshFilter[] Meshes=new MeshFilter[4];
            public readonly MeshRenderer[] Renderers=new MeshRenderer[4];
            /// <summary>
            /// Point is the start position, Tick the emit tick used for ageing and for choosing
            /// which slot to steal, and Depth how far the remnant sinks.
            /// </summary>
            public Vector3 Point;public int Tick;public float Depth;public bool Active;
        }
        public void Emit(GameObject source,EntityState entity,int tick)
        {
            if(Duration<=0)return;
            Remnant item=null;
            foreach(var candidate in items)if(!candidate.Active){item=candidate;break;}
            if(item==null&&items.Count<Capacity){
                item=new Remnant{Root=new GameObject("Persistent destroyed unit")};item.Root.transform.SetParent(parent);
                for(int i=0;i<4;i++){
                    var child=new GameObject("Wreck fragment");child.transform.SetParent(item.Root.transform);
                    item.Meshes[i]=child.AddComponent<MeshFilter>();item.Renderers[i]=child.AddComponent<MeshRenderer>();
                    item.Renderers[i].shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                items.Add(item);
            }
            if(item==null){
                // When the pool is full and every slot is busy, the slot with the lowest Tick is
                // overwritten.
                item=items[0];foreach(var candidate in items)if(candidate.Tick<item.Tick)item=candidate;
            }
            var definition=Catalog.Get(entity.DefinitionId);
            var mesh=source.GetComponent<MeshFilter>().sharedMesh;
            var material=source.GetComponent<MeshRenderer>().sharedMaterial;
            var buildingPieces=definition.IsBuilding?fractures.Get(mesh):null;
            var scale=source.transform.lossyScale;
            item.Active=true;item.Tick=tick;item.Point=source.transform.position;
            // Sink depth is the mesh's height plus depth, with a floor of .8, so the remnant goes
            // fully below ground.
            item.Depth=Mathf.Max(.8f,mesh.bounds.size.y+mesh.bounds.size.z);
            item.Root.transform.position=item.Point;item.Root.SetActive(true);
            for(int i=0;i<4;i++){
                var piece=item.Meshes[i].transform;
                item.Meshes[i].sharedMesh=buildingPieces==null?mesh:buildingPieces[i].Mesh;
                // Units show only the first piece, and buildings show all four fracture pieces.
                item.Renderers[i].sharedMaterial=material;piece.gameObject.SetActive(i==0||definition.IsBuilding);
                if(definition.IsBuilding){
                    var scaled=Vector3.Scale(new Vector3(.85f,.25f,.85f),scale);
                    piece.localPosition=source.transform.rotation*Vector3.Scale(buildingPieces[i].Center,scaled)
                        +new Vector3((i%2==0?-.08f:.08f),.015f,(i<2?-.08f:.08f));
                    // Pieces are twisted by -4, 0, 4 and 8 degrees for i = 0 to 3.
                    piece.localRotation=source.transform.rotation*Quaternion.Euler(0,(i-1)*4,0);
                    piece.localScale=scaled;
                }else{
                    piece.localPosition=new Vector3(0,.05f,0);piece.localRotation=Quaternion.Euler(0,source.transform.eulerAngles.y,0);
                    piece.localScale=new Vector3(1,.18f,1);
                }
            }
        }
        public void Draw(GameState state,int perspective)
        {
            foreach(var item in items)
            {
                // Age is the tick difference divided by 60; with Duration 30, a remnant emitted
                // 1800 ticks earlier has age 30 and starts to sink.
                float age=(state.Tick-item.Tick)/60f;
                if(!item.Active||Duration<=0||age<0||age>=Duration+3){item.Active=false;item.Root.SetActive(false);continue;}
                int x=Rules.Clamp((int)item.Point.x,0,state.Map.Width-1),y=Rules.Clamp((int)item.Point.z,0,state.Map.Height-1);
                // A negative perspective shows everything; otherwise the cell's visibility bit for
                // that player decides.
                item.Root.SetActive(perspective<0||(state.Map.Visible[state.Map.Index(x,y)]&(1<<perspective))!=0);
                // Example: Duration 30 and age 31.5 give t = .5, SmoothStep gives .5, so the
                // remnant sits half its Depth down.
                float sink=Mathf.SmoothStep(0,1,Mathf.Clamp01((age-Duration)/3));
                item.Root.transform.position=item.Point-Vector3.up*(sink*item.Depth);
            }
        }
        public void Reset()
        {
            foreach(var item in items){item.Active=false;item.Root.SetActive(false);}
        }
        public void Dispose(){foreach(var item in items)UnityLifetime.Release(item.Root);items.Clear();if(ownsFractures)fractures.Dispose();}
    }
}
