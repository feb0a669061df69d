// Stand-in for the engine's scene, physics, rendering and asset types (UnityEngine): only what OblaLin uses; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; set; } = true;
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; set; }
        public AssetBundleLoadResult result { get; set; }
        public string humanReadableResult { get; set; }
    }

    public enum AssetBundleLoadResult
    {
        Success
    }

    public struct BuildCompression
    {
        public static BuildCompression LZ4Runtime => default;
    }

    public enum ThreadPriority
    {
        Low
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
    }

    public class AssetBundle : Object
    {
        /// <summary>
        /// Always null here, where Unity returns the loaded bundle and gives null only when loading
        /// fails. The async forms return a request already marked done, with no bundle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new AssetBundleCreateRequest();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => new AssetBundleCreateRequest();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => new AssetBundleCreateRequest();

        // StartupBundleCache: the recompressed bundle is written (as a copy of the input) and reported done.
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC, ThreadPriority priority)
        {
            System.IO.File.Copy(inputPath, outputPath, true);
            return new AssetBundleRecompressOperation { success = true, result = AssetBundleLoadResult.Success };
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(Object.FindObjectsOfType<T>(true), System.Linq.Enumerable.OfType<T>(Object.s_assets)));
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool keepAnimatorStateOnDisable { get; set; }

        /// <summary>
        /// string.GetHashCode can differ from one process run to the next on .NET Core, while
        /// Unity's hash of a name is stable; a null name gives 0 here.
        /// </summary>
        public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        public void SetBool(int id, bool value) { m_bools[id] = value; }
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool b) && b;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public void SetFloat(int id, float value) { m_floats[id] = value; }
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float f) ? f : 0f;
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        public void SetInteger(int id, int value) { m_ints[id] = value; }
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int i) ? i : 0;
        /// <summary>
        /// Triggers are dropped, IsInTransition is always false and the state info is default, so
        /// IsTag is false for every tag.
        /// </summary>
        public void SetTrigger(string name) { }
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
    }

    public struct AnimatorStateInfo
    {
        public bool IsTag(string tag) => false;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; set; }
        public bool loop { get; set; }
        public float maxDistance { get; set; } = 500f;
        public float spatialBlend { get; set; }
        public void Pause() { isPlaying = false; }
        public void UnPause() { isPlaying = true; }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum StereoTargetEyeMask
    {
        None
    }

    public class Camera : Behaviour
    {
        public static Camera main => System.Linq.Enumerable.FirstOrDefault(Live<Camera>(false), c => c.enabled && c.tag == "MainCamera");
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; }
        public StereoTargetEyeMask stereoTargetEye { get; set; }
        public bool layerCullSpherical { get; set; }
        float[] m_layerCullDistances = new float[32];
        public float[] layerCullDistances { get => (float[])m_layerCullDistances.Clone(); set => m_layerCullDistances = (float[])value.Clone(); }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        /// <summary>
        /// Reports success for any non-null cubemap without rendering into it.
        /// </summary>
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask) => cubemap != null;
    }

    public enum LightType
    {
        Spot,
        Point = 2
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
    }

    public class ReflectionProbe : Behaviour
    {
        public int importance { get; set; } = 1;
        public Vector3 size { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool hdr { get; set; }
        public Texture customBakedTexture { get; set; }
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public int resolution { get; set; } = 128;
        public bool IsFinishedRendering(int renderId) => true;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool isVisible { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
    }

    [Flags]
    public enum MeshColliderCookingOptions
    {
        None = 0
    }


    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 position { get; set; }
        public bool IsSleeping() => false;
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public Vector3 relativeVelocity { get; set; }
        ContactPoint[] m_contacts = new ContactPoint[0];
        // Each read returns a fresh copy (CollisionContactsReuse avoids that).
        public ContactPoint[] contacts { get => (ContactPoint[])m_contacts.Clone(); set => m_contacts = value; }
        public int contactCount => m_contacts.Length;

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = Math.Min(contacts.Length, m_contacts.Length);
            Array.Copy(m_contacts, contacts, n);
            return n;
        }
    }

    public struct ContactPoint
    {
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public float distance { get; set; }
        public Vector3 point { get; set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore
    }

    public static class Physics
    {
        public static bool reuseCollisionCallbacks { get; set; }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => new RaycastHit[0];
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => 0;
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask) => new RaycastHit[0];
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) => 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => new Collider[0];
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => new Collider[0];
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) => 0;
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
        public static void BakeMesh(int meshID, bool convex, MeshColliderCookingOptions cookingOptions) { }
    }

    // Layers are numbered in the order their names are first asked for.
    public struct LayerMask
    {
        static readonly List<string> s_names = new List<string> { "Default" };

        public int value { get; set; }

        public static int NameToLayer(string layerName)
        {
            // Unity returns -1 for a name that is not a defined layer. Here an unknown name takes
            // the next free number, and -1 comes back only for an empty name or once 32 names are
            // held.
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = s_names.IndexOf(layerName);
            if (i < 0 && s_names.Count < 32)
            {
                s_names.Add(layerName);
                i = s_names.Count - 1;
            }
            return i;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Count ? s_names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = NameToLayer(n);
                if (i >= 0) mask |= 1 << i;
            }
            return mask;
        }
    }

    public class Material : Object
    {
        public int renderQueue { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Uses string.GetHashCode, which can change between process runs, while Unity's property
        /// IDs are stable.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
        public static void SetGlobalTexture(int nameID, Texture value) { }
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    // A mesh keeps the data set on it; nothing is computed.
    public class Mesh : Object
    {
        readonly List<Vector3> m_vertices = new List<Vector3>();
        readonly List<Vector3> m_normals = new List<Vector3>();
        readonly List<Vector4> m_tangents = new List<Vector4>();
        readonly List<Color32> m_colors = new List<Color32>();
        readonly List<Vector2> m_uvs = new List<Vector2>();
        readonly List<int> m_indices = new List<int>();

        public int vertexCount => m_vertices.Count;
        public bool isReadable { get; set; } = true;

        static void Copy<T>(IEnumerable<T> from, List<T> to)
        {
            List<T> items = new List<T>(from);
            to.Clear();
            to.AddRange(items);
        }

        public void Clear()
        {
            m_vertices.Clear();
            m_normals.Clear();
            m_tangents.Clear();
            m_colors.Clear();
            m_uvs.Clear();
            m_indices.Clear();
        }

        public void GetVertices(List<Vector3> vertices) => Copy(m_vertices, vertices);
        public void SetVertices(List<Vector3> inVertices) => Copy(inVertices, m_vertices);
        public void GetNormals(List<Vector3> normals) => Copy(m_normals, normals);
        public void SetNormals(List<Vector3> inNormals) => Copy(inNormals, m_normals);
        public void SetNormals(Vector3[] inNormals) => Copy(inNormals, m_normals);
        public void GetTangents(List<Vector4> tangents) => Copy(m_tangents, tangents);
        public void SetTangents(List<Vector4> inTangents) => Copy(inTangents, m_tangents);
        public void GetColors(List<Color32> colors) => Copy(m_colors, colors);
        public void SetColors(Color32[] inColors) => Copy(inColors, m_colors);
        /// <summary>
        /// The channel and submesh arguments are ignored, so all UV channels share one list and all
        /// submeshes one index list; Unity keeps each apart.
        /// </summary>
        public void GetUVs(int channel, List<Vector2> uvs) => Copy(m_uvs, uvs);
        public void SetUVs(int channel, Vector2[] uvs) => Copy(uvs, m_uvs);
        public void GetIndices(List<int> indices, int submesh) => Copy(m_indices, indices);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex) => Copy(indices, m_indices);
        // Each vertex's normal: the sum of its triangles' cross products, normalised.
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_vertices.Count];
            for (int i = 0; i + 2 < m_indices.Count; i += 3)
            {
                int a = m_indices[i], b = m_indices[i + 1], c = m_indices[i + 2];
                Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                sums[a] += n;
                sums[b] += n;
                sums[c] += n;
            }
            m_normals.Clear();
            foreach (Vector3 sum in sums)
            {
                m_normals.Add(sum.normalized);
            }
        }
        /// <summary>
        /// Tangents and bounds stay as they were; Unity computes both from the mesh data.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds() { }
    }

    public class Texture : Object
    {
        public int width { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] m_pixels32;
        public void SetPixels32(Color32[] colors) { m_pixels32 = colors; }
        /// <summary>
        /// SetPixels drops its colours and Apply uploads nothing. SetPixels32 holds the caller's
        /// array itself, where Unity copies the pixels into the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public enum TextureFormat
    {
        RGBAFloat = 20
    }

    public enum RenderTextureFormat
    {
        Default = 7,
        DefaultHDR = 9
    }

    public enum CubemapFace
    {
        PositiveX
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
        }

        public static RenderTexture active { get; set; }
        public TextureDimension dimension { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        /// <summary>
        /// No GPU texture is ever made: Create returns false, where Unity returns true once the
        /// texture exists, and IsCreated stays false.
        /// </summary>
        public bool IsCreated() => false;
        public bool Create() => false;
        public void Release() { }
        public void GenerateMips() { }
    }

    public static class Graphics
    {
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face) { }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class RenderSettings
    {
        public static Color ambientSkyColor { get; set; }
    }

    public enum ColorSpace
    {
        Gamma,
        Linear
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; }
        public static int asyncUploadBufferSize { get; set; } = 4;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static int shadowCascades { get; set; }
        public static float shadowDistance { get; set; }
        public static int vSyncCount { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static int processorCount { get; set; } = Environment.ProcessorCount;
        public static bool supportsAsyncGPUReadback { get; set; }
    }

    public struct Resolution
    {
        public int refreshRate { get; set; }
    }

    public static class Screen
    {
        public static Resolution currentResolution { get; set; }
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) { }
        /// <summary>
        /// Always false, so every bounds counts as outside the view; Unity returns true when the
        /// box lies inside or crosses the planes.
        /// </summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds) => false;
    }

    public class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        public string text { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }
    }

    public struct Plane
    {
    }

    public struct Matrix4x4
    {
        /// <summary>
        /// Once a matrix has been written, copies of it share this array, so a write through one
        /// shows in the others; Unity's Matrix4x4 holds its 16 floats by value.
        /// </summary>
        float[] m_values;

        public float this[int index]
        {
            get => m_values == null ? 0f : m_values[index];
            set
            {
                m_values ??= new float[16];
                m_values[index] = value;
            }
        }
    }

    public class ParticleSystem : Component
    {
        ParticleSystemCullingMode m_cullingMode;
        bool m_emission = true;
        float m_rateOverTime = 1f;

        public bool proceduralSimulationSupported { get; set; }
        public MainModule main => new MainModule { m_ps = this };
        public EmissionModule emission => new EmissionModule { m_ps = this };
        /// <summary>
        /// The collision, trigger and sub-emitter modules always read as disabled, main.loop is
        /// always true, and Play and Pause do nothing.
        /// </summary>
        public CollisionModule collision => default;
        public TriggerModule trigger => default;
        public SubEmittersModule subEmitters => default;
        public void Play(bool withChildren) { }
        public void Pause(bool withChildren) { }

        public struct MainModule
        {
            internal ParticleSystem m_ps;
            public bool loop => true;
            public ParticleSystemCullingMode cullingMode { get => m_ps.m_cullingMode; set => m_ps.m_cullingMode = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem m_ps;
            public bool enabled { get => m_ps.m_emission; set => m_ps.m_emission = value; }
            public int burstCount => 0;
            public float rateOverTimeMultiplier { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
            public float rateOverDistanceMultiplier => 0f;
        }

        public struct CollisionModule
        {
            public bool enabled => false;
        }

        public struct TriggerModule
        {
            public bool enabled => false;
        }

        public struct SubEmittersModule
        {
            public bool enabled => false;
        }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemSortMode sortMode { get; set; }
    }

    public enum ParticleSystemCullingMode
    {
        Automatic,
        PauseAndCatchUp,
        Pause
    }

    public enum ParticleSystemSortMode
    {
        None
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshBuildMarkup
    {
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentClimb { get; set; }
    }

    public enum NavMeshBuildSourceShape
    {
        Mesh,
        Terrain,
        Box
    }

    public struct NavMeshBuildSource
    {
        public NavMeshBuildSourceShape shape { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
        public int area { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
    }

    public class NavMeshData : Object
    {
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float width { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public int agentTypeID { get; set; }
        public int area { get; set; }
    }

    public struct NavMeshLinkInstance
    {
        public bool valid { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public class NavMeshPath
    {
        public Vector3[] corners => new Vector3[0];
        public NavMeshPathStatus status { get; set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results) => 0;
    }

    public static class NavMesh
    {
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link) => default;
        /// <summary>
        /// Always fails without filling the path, whose status stays PathInvalid by default; Unity
        /// fills the corners and a status when it finds a path.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => false;
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Returns an operation already marked done without building anything into data.
        /// </summary>
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds) => new AsyncOperation();
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        /// <summary>
        /// Every request reports an error and Request never calls its callback; Unity calls the
        /// callback once the readback completes.
        /// </summary>
        public bool hasError => true;
        public Unity.Collections.NativeArray<T> GetData<T>(int layer) where T : struct => default;
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) => default;
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4
    }

    public enum TextureDimension
    {
        Cube = 4
    }

    public enum ReflectionProbeClearFlags
    {
        Skybox = 1,
        SolidColor = 2
    }

    public enum ReflectionProbeMode
    {
        Baked,
        Custom = 2
    }

    public enum ReflectionProbeRefreshMode
    {
        OnAwake
    }

    public enum ReflectionProbeTimeSlicingMode
    {
        AllFacesAtOnce,
        IndividualFaces
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        sealed class Initialization
        {
        }

        sealed class FixedUpdate
        {
        }

        sealed class Update
        {
        }

        sealed class PreLateUpdate
        {
        }

        sealed class PostLateUpdate
        {
        }

        /// <summary>
        /// Five phases, each with one system whose delegate is a MonoBehaviour method; Unity's
        /// default loop has more phases and many engine systems in each.
        /// </summary>
        static PlayerLoopSystem s_loop = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(Initialization), MonoBehaviour.FrameStart),
                Phase(typeof(FixedUpdate), MonoBehaviour.FixedUpdates),
                Phase(typeof(Update), MonoBehaviour.Updates),
                Phase(typeof(PreLateUpdate), MonoBehaviour.LateUpdates),
                Phase(typeof(PostLateUpdate), MonoBehaviour.FrameEnd)
            }
        };

        static PlayerLoopSystem Phase(Type type, PlayerLoopSystem.UpdateFunction work)
        {
            PlayerLoopSystem engine = new PlayerLoopSystem { type = typeof(MonoBehaviour), updateDelegate = work };
            return new PlayerLoopSystem { type = type, subSystemList = new[] { engine } };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_loop;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_loop = loop;
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled,
            Enabled,
            Manual
        }

        /// <summary>
        /// GCMode only stores the value, and CollectIncremental does no collection. Its false
        /// return means, in Unity, that no collection work is left.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
        // The engine's step is a native call: never inlined.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool CollectIncremental(ulong nanoseconds) => false;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name)
        {
        }

        public AutoScope Auto() => default;

        public struct AutoScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    public enum ProfilerCategory
    {
        Memory
    }

    public enum ProfilerRecorderOptions
    {
        Default
    }

    public struct ProfilerRecorder : IDisposable
    {
        public bool Valid => false;
        public long LastValue => 0;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => default;
        public void Dispose() { }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        protected TMP_FontAsset m_fontAsset;

        public string text { get; set; }
    }

    public class TextMeshPro : TMP_Text
    {
        protected void Awake() => LoadFontAsset();

        /// <summary>
        /// Loads no font, so m_fontAsset is never assigned by Awake; TextMesh Pro's own method sets
        /// it, falling back to the default font asset.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void LoadFontAsset() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        protected void Awake() => LoadFontAsset();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected void LoadFontAsset() { }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        T[] m_items;

        public int Length => m_items == null ? 0 : m_items.Length;
        public T this[int index] => m_items[index];
    }
}
