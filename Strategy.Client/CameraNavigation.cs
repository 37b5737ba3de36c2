/*
 * Converts mouse position into edge-scroll pan directions and mouse drags into scaled pan offsets.
 */
using UnityEngine;
namespace Strategy.Client {
public static class CameraNavigation {
 public const float EdgePixels=16f; public const float Speed=18f;
 public static Vector2 EdgeDirection(Vector2 mouse,Vector2 size,bool enabled,bool focused,bool dragging){
  if(!enabled || !focused || dragging || size.x<=0 || size.y<=0 || mouse.x<0 || mouse.y<0 || mouse.x>=size.x || mouse.y>=size.y) return Vector2.zero;
  // The margin shrinks on small views: a 40x40 view gives min(16, 10) = 10 pixels.
  float p=Mathf.Min(EdgePixels,Mathf.Min(size.x,size.y)*.25f);
  var v=new Vector2(mouse.x<p?-1:mouse.x>=size.x-p?1:0,mouse.y<p?-1:mouse.y>=size.y-p?1:0);
  // Normalizing keeps corner panning at unit length.
  return v.normalized;
 }
 public static Vector2 DragDelta(Vector2 mouseDelta,bool inverted)=>mouseDelta*(inverted?.6f:-.6f);
}
}
