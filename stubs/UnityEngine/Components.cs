// Stand-in for Unity's components (not Unity): renderers, lights and audio are plain holders;
// the camera does real projection for picking.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, which makes a per-renderer copy on
        /// first access; a change made through material here changes every renderer sharing it. The
        /// materials property works the same way.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++) world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    /// <summary>Looks along its transform's forward; screen y grows upward from the bottom as in the engine.</summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first camera tagged MainCamera even when it is disabled, while Unity only
        /// considers enabled cameras.
        /// </summary>
        public static Camera main { get { foreach (GameObject go in GameObject.All) if (go.tag == "MainCamera" && go.GetComponent<Camera>() is Camera c) return c; return null; } }
        public static event Action<Camera> onPreCull;
        public static void RaisePreCull(Camera camera) => onPreCull?.Invoke(camera);
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => explicitAspect ?? (float)pixelWidth / Math.Max(1, pixelHeight); set => explicitAspect = value; }
        float? explicitAspect;
        Matrix4x4? explicitProjection;
        public Matrix4x4 projectionMatrix
        {
            get => explicitProjection ?? (orthographic ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane) : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => explicitProjection = value;
        }
        /// <summary>
        /// Draws nothing, unlike Unity, which renders the camera's view into its target.
        /// </summary>
        public void Render() { }
        // Camera space looks down -z, as the projection matrix expects; local space looks down +z.
        public Vector3 WorldToViewportPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            Vector3 ndc = projectionMatrix.MultiplyPoint(new Vector3(local.x, local.y, -local.z));
            return new Vector3(ndc.x * .5f + .5f, ndc.y * .5f + .5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) { Vector3 v = WorldToViewportPoint(world); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Ray ViewportPointToRay(Vector3 viewport)
        {
            Matrix4x4 unproject = projectionMatrix.inverse;
            Vector3 Point(float depth) { Vector3 c = unproject.MultiplyPoint(new Vector3(viewport.x * 2 - 1, viewport.y * 2 - 1, depth)); return transform.position + transform.rotation * new Vector3(c.x, c.y, -c.z); }
            Vector3 near = Point(-1);
            return new Ray(near, Point(1) - near);
        }
        public Ray ScreenPointToRay(Vector3 screen) => ViewportPointToRay(new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, 0));
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1; }

    /// <summary>Plays nothing: it keeps what it was given, and isPlaying goes false once the clip's length has passed.</summary>
    public class AudioSource : Behaviour
    {
        double started = double.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        /// <summary>
        /// Setting time only moves the start point and does not start playback; while nothing is
        /// playing, the getter gives 0.
        /// </summary>
        public float time { get => isPlaying ? (float)(Time.realtimeSinceStartupAsDouble - started) : 0; set => started = Time.realtimeSinceStartupAsDouble - value; }
        public bool isPlaying => clip != null && !double.IsNegativeInfinity(started) && (loop || Time.realtimeSinceStartupAsDouble - started < clip.length / Math.Max(.01f, Math.Abs(pitch)));
        public void Play() => started = Time.realtimeSinceStartupAsDouble;
        public void Stop() => started = double.NegativeInfinity;
    }
}
