// Stand-in for the game engine's rendering, text, texture, camera, animation, audio, particle and asset-bundle types: they keep their data and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    /// <summary>Vertex data kept as given; bounds computed from the vertices.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        Vector2[][] m_UV = new Vector2[8][];
        List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();

        public Mesh() { for (int i = 0; i < 8; i++) m_UV[i] = Array.Empty<Vector2>(); }
        internal override void AfterClone()
        {
            m_Vertices = (Vector3[])m_Vertices.Clone(); m_Normals = (Vector3[])m_Normals.Clone(); m_Tangents = (Vector4[])m_Tangents.Clone();
            m_Colors = (Color[])m_Colors.Clone(); m_SubMeshes = m_SubMeshes.Select(s => (int[])s.Clone()).ToList();
            m_Bindposes = (Matrix4x4[])m_Bindposes.Clone();
            m_UV = m_UV.Select(u => (Vector2[])u.Clone()).ToArray();
        }

        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here; in Unity a mesh stops being readable after UploadMeshData(true), which
        /// does nothing in this stub.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get; set; }
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>()); if (value >= 0 && m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value); }
        }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        public Vector2[] uv3 { get => GetUV(2); set => SetUV(2, value); }
        public Vector2[] uv4 { get => GetUV(3); set => SetUV(3, value); }
        Vector2[] GetUV(int ch) => (Vector2[])m_UV[ch].Clone();
        void SetUV(int ch, Vector2[] v) => m_UV[ch] = (Vector2[])(v ?? Array.Empty<Vector2>()).Clone();
        /// <summary>All submeshes' indices, one after another; setting it makes one submesh.</summary>
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            // No index is checked against the vertex count, and the bounds are not recalculated,
            // unlike Unity, which rejects out-of-range indices and recalculates the bounds when
            // triangles are assigned.
            set { m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() }; }
        }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = inVertices.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetColors(List<Color> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => m_UV[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs);
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            // An out-of-range submesh index grows the submesh list here, where Unity reports an
            // error. The calculateBounds argument is ignored, and indices are not checked against
            // the vertex count.
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = (int[])tris.Clone();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh, true);
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// The topology is ignored: the indices are stored like triangles, so GetIndices gives them
        /// back but no topology is kept, unlike Unity.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void GetTriangles(List<int> tris, int submesh) { tris.Clear(); tris.AddRange(m_SubMeshes[submesh]); }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_Normals); }
        public void GetTangents(List<Vector4> tangents) { tangents.Clear(); tangents.AddRange(m_Tangents); }
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors); }
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(m_UV[channel]); }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored; every vertex stream, UV channel and submesh is emptied
        /// either way, but bindposes are kept.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) m_UV[i] = Array.Empty<Vector2>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var min = m_Vertices[0]; var max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }
        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var s in m_SubMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(m_Vertices[s[i + 1]] - m_Vertices[s[i]], m_Vertices[s[i + 2]] - m_Vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        /// <summary>Tangents from uv channel 0 (w = handedness).</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var t = new Vector4[count];
            var uv0 = m_UV[0];
            if (uv0.Length == count && m_Normals.Length == count)
            {
                var tan = new Vector3[count]; var bit = new Vector3[count];
                foreach (var s in m_SubMeshes)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float r = d1.x * d2.y - d2.x * d1.y; if (Math.Abs(r) < 1e-12f) continue; r = 1f / r;
                        var sd = (e1 * d2.y - e2 * d1.y) * r; var td = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += sd; tan[b] += sd; tan[c] += sd; bit[a] += td; bit[b] += td; bit[c] += td;
                    }
                for (int i = 0; i < count; i++)
                {
                    var n = m_Normals[i]; var tv = Vector3.Normalize(tan[i] - n * Vector3.Dot(n, tan[i]));
                    float w = Vector3.Dot(Vector3.Cross(n, tan[i]), bit[i]) < 0f ? -1f : 1f;
                    t[i] = new Vector4(tv.x, tv.y, tv.z, w);
                }
            }
            m_Tangents = t;
        }
        /// <summary>
        /// These three do nothing here, so a mesh is never optimised, and stays readable after
        /// UploadMeshData(true).
        /// </summary>
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void Optimize() { }
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        /// <summary>Appends the parts' vertices (moved by their matrices) and their submesh indices.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var subs = new List<List<int>>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = verts.Count;
                var m = useMatrices ? ci.transform : Matrix4x4.identity;
                verts.AddRange(ci.mesh.m_Vertices.Select(v => m.MultiplyPoint3x4(v)));
                if (ci.mesh.m_Normals.Length == ci.mesh.m_Vertices.Length) norms.AddRange(ci.mesh.m_Normals.Select(n => m.MultiplyVector(n).normalized));
                if (ci.mesh.m_UV[0].Length == ci.mesh.m_Vertices.Length) uvs.AddRange(ci.mesh.m_UV[0]);
                var idx = ci.mesh.m_SubMeshes[Math.Min(ci.subMeshIndex, ci.mesh.m_SubMeshes.Count - 1)].Select(i => i + offset).ToList();
                if (mergeSubMeshes) { if (subs.Count == 0) subs.Add(new List<int>()); subs[0].AddRange(idx); }
                else subs.Add(idx);
            }
            // Only positions, normals, UV channel 0 and indices are combined. Tangents, colours,
            // other UV channels, bindposes and lightmapScaleOffset are dropped, unlike Unity,
            // which carries them over.
            m_Vertices = verts.ToArray();
            m_Normals = norms.Count == verts.Count ? norms.ToArray() : Array.Empty<Vector3>();
            m_UV[0] = uvs.Count == verts.Count ? uvs.ToArray() : Array.Empty<Vector2>();
            m_SubMeshes = subs.Count > 0 ? subs.Select(s => s.ToArray()).ToList() : new List<int[]> { Array.Empty<int>() };
            RecalculateBounds();
        }

        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            float h = 0.5f;
            if (type == PrimitiveType.Plane || type == PrimitiveType.Quad)
            {
                float s = type == PrimitiveType.Plane ? 5f : 0.5f;
                m.vertices = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-s, 0, -s), new Vector3(s, 0, -s), new Vector3(-s, 0, s), new Vector3(s, 0, s) }
                    : new[] { new Vector3(-s, -s, 0), new Vector3(s, -s, 0), new Vector3(-s, s, 0), new Vector3(s, s, 0) };
                m.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            }
            else
            {
                // Every type that is not a plane or quad becomes an eight-vertex box, so a sphere,
                // capsule or cylinder is not round as in Unity. Capsule and cylinder boxes are 2
                // units tall, others 1. The plane has 4 vertices where Unity's has a 10 by 10
                // grid.
                float y = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? 1f : h;
                m.vertices = new[] { new Vector3(-h, -y, -h), new Vector3(h, -y, -h), new Vector3(h, y, -h), new Vector3(-h, y, -h),
                                     new Vector3(-h, -y, h), new Vector3(h, -y, h), new Vector3(h, y, h), new Vector3(-h, y, h) };
                m.triangles = new[] { 0, 2, 1, 0, 3, 2, 1, 6, 5, 1, 2, 6, 5, 7, 4, 5, 6, 7, 4, 3, 0, 4, 7, 3, 3, 6, 2, 3, 7, 6, 4, 1, 5, 4, 0, 1 };
            }
            m.RecalculateNormals();
            return m;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
        public Vector4 lightmapScaleOffset { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh; bool m_Own;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Own = false; } }
        /// <summary>The filter's own copy of the shared mesh, made on first use.</summary>
        public Mesh mesh
        {
            get { if (!m_Own && m_Mesh != null) { m_Mesh = Instantiate(m_Mesh); m_Own = true; } return m_Mesh; }
            set { m_Mesh = value; m_Own = true; }
        }
    }

    internal static class BoundsUtil
    {
        /// <summary>The world axis-aligned box around a local box moved by a matrix.</summary>
        public static Bounds Transform(Matrix4x4 m, Bounds local)
        {
            var c = m.MultiplyPoint3x4(local.center); var e = local.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        bool m_OwnMaterials;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool forceRenderingOff { get; set; }
        /// <summary>Enabled and in an active object (nothing is drawn, so nothing is hidden).</summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; m_OwnMaterials = false; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); m_OwnMaterials = false; } }
        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material material { get { OwnMaterials(); return m_Materials.Length > 0 ? m_Materials[0] : null; } set => sharedMaterial = value; }
        public Material[] materials { get { OwnMaterials(); return (Material[])m_Materials.Clone(); } set => sharedMaterials = value; }
        void OwnMaterials()
        {
            if (m_OwnMaterials) return;
            m_Materials = m_Materials.Select(m => m != null ? new Material(m) { name = m.name + " (Instance)" } : null).ToArray();
            m_OwnMaterials = true;
        }
        internal override void AfterClone() { m_Materials = (Material[])m_Materials.Clone(); m_OwnMaterials = false; }
        internal virtual Mesh RenderMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds localBounds { get => m_LocalBounds ?? (RenderMesh != null ? RenderMesh.bounds : default); set => m_LocalBounds = value; }
        Bounds? m_LocalBounds;
        /// <summary>World box of the mesh's bounds under the transform (a zero box at the position when there is no mesh).</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = RenderMesh;
                if (mesh == null && m_LocalBounds == null) return new Bounds(transform.position, Vector3.zero);
                return BoundsUtil.Transform(transform.localToWorldMatrix, localBounds);
            }
        }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Mesh RenderMesh => sharedMesh;
        /// <summary>Copies the shared mesh as it stands (no bones move here).</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.tangents = sharedMesh.tangents;
            mesh.colors = sharedMesh.colors;
            for (int ch = 0; ch < 4; ch++) { var l = new List<Vector2>(); sharedMesh.GetUVs(ch, l); mesh.SetUVs(ch, l); }
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetTriangles(sharedMesh.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }
    }

    /// <summary>A shader: a name, whether it is supported, the property names it declares, and a render queue.</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public bool isSupported { get; set; } = true;
        public int renderQueue { get; set; } = 2000;
        public int maximumLOD { get; set; } = -1;
        /// <summary>Properties that materials made with this shader report through HasProperty.</summary>
        public HashSet<string> properties { get; } = new HashSet<string>();
        /// <summary>The shader of that name: made on first request and kept (the stand-in knows every name).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (found.TryGetValue(name, out var s) && s) return s;
            return found[name] = new Shader { name = name };
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = names.Count + 1; names.Add(name); }
            return id;
        }
        internal static string NameOf(int id) => id > 0 && id <= names.Count ? names[id - 1] : "#" + id;
        /// <summary>
        /// These global setters store nothing, unlike Unity, whose shaders and global getters see
        /// the values.
        /// </summary>
        public static void SetGlobalFloat(string name, float value) { }
        public static void SetGlobalColor(string name, Color value) { }
        public static void SetGlobalTexture(string name, Texture value) { }
    }

    /// <summary>A material: its shader and its properties by name (colour "_Color", main texture "_MainTex").</summary>
    public class Material : Object
    {
        Dictionary<string, object> m_Props = new Dictionary<string, object>();
        HashSet<string> m_Keywords = new HashSet<string>();
        int m_RenderQueue = -1;
        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            m_Props = new Dictionary<string, object>(source.m_Props);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
            enableInstancing = source.enableInstancing;
        }
        internal override void AfterClone() { m_Props = new Dictionary<string, object>(m_Props); m_Keywords = new HashSet<string>(m_Keywords); }
        public Shader shader { get; set; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        /// <summary>
        /// A key set on the material counts even when its shader does not declare it, unlike Unity,
        /// which checks the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(name) || (shader != null && shader.properties.Contains(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        T Get<T>(string name, T fallback) => m_Props.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : default);
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(Shader.NameOf(id), value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetVector(string name, Vector4 value) => m_Props[name] = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.NameOf(id), value);
        public Matrix4x4 GetMatrix(string name) => Get(name, Matrix4x4.identity);
        public Matrix4x4 GetMatrix(int id) => GetMatrix(Shader.NameOf(id));
        public void SetMatrix(string name, Matrix4x4 value) => m_Props[name] = value;
        public void SetMatrix(int id, Matrix4x4 value) => SetMatrix(Shader.NameOf(id), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.NameOf(id), value);
        public Vector2 GetTextureScale(string name) => Get(name + "_ST_scale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => m_Props[name + "_ST_scale"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST_offset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => m_Props[name + "_ST_offset"] = value;
        /// <summary>Names of the texture properties set on this material.</summary>
        public string[] GetTexturePropertyNames() => m_Props.Where(kv => kv.Value is Texture || kv.Value == null).Select(kv => kv.Key).ToArray();
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat) { m_Props = new Dictionary<string, object>(mat.m_Props); m_Keywords = new HashSet<string>(mat.m_Keywords); }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; protected set; } = true;
    }

    /// <summary>A texture of width x height pixels, kept row by row from the bottom.</summary>
    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        static Texture2D s_White, s_Black;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width; base.height = height; format = textureFormat;
            m_Pixels = new Color[width * height];
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
        }
        internal override void AfterClone() { m_Pixels = (Color[])m_Pixels.Clone(); }
        public static Texture2D whiteTexture => s_White ? s_White : (s_White = Filled(Color.white, "UnityWhite"));
        public static Texture2D blackTexture => s_Black ? s_Black : (s_Black = Filled(Color.black, "UnityBlack"));
        static Texture2D Filled(Color c, string n)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }
        int Index(int x, int y)
        {
            int w = width, h = height;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Max(0, Math.Min(w - 1, x)); y = Math.Max(0, Math.Min(h - 1, y)); }
            return y * w + x;
        }
        public void SetPixel(int x, int y, Color color) { if (m_Pixels.Length > 0) m_Pixels[Index(x, y)] = color; }
        public Color GetPixel(int x, int y) => m_Pixels.Length > 0 ? m_Pixels[Index(x, y)] : default;
        /// <summary>
        /// Takes the nearest pixel at the floor of u times width, with no blending between
        /// neighbours, unlike Unity's bilinear filtering. Example: u = 0.6 on a 4-wide texture
        /// reads x = 2.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixels(Color[] colors) { if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data is wrong"); Array.Copy(colors, m_Pixels, colors.Length); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) m_Pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Only the flag changes; GetPixel and GetPixels still return data afterwards, where Unity
        /// reports the texture is not readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        /// <summary>Copies the active render texture's pixels where it has them; a render texture here holds none, so the pixels stay.</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        /// <summary>
        /// Only the format changes: pixel data stays exact. Format is chosen by name, so RGBA32 and
        /// ARGB32 give DXT5 and all others, Alpha8 too, give DXT1; Unity instead picks DXT5
        /// whenever the texture has alpha.
        /// </summary>
        public void Compress(bool highQuality) { format = format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 ? TextureFormat.DXT5 : TextureFormat.DXT1; }
        public bool Reinitialize(int width, int height) { base.width = width; base.height = height; m_Pixels = new Color[width * height]; return true; }
        public bool Resize(int width, int height) => Reinitialize(width, height);
    }

    public sealed class Texture3D : Texture
    {
        Color[] m_Pixels;
        public int depth { get; }
        public TextureFormat format { get; }
        public Texture3D(int width, int height, int depth, TextureFormat format, bool mipChain)
        {
            base.width = width; base.height = height; this.depth = depth; this.format = format;
            m_Pixels = new Color[width * height * depth];
        }
        internal override void AfterClone() { m_Pixels = (Color[])m_Pixels.Clone(); }
        public void SetPixels(Color[] colors) { if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture3D.SetPixels: size of data is wrong"); Array.Copy(colors, m_Pixels, colors.Length); }
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        public Color32[] GetPixels32() => m_Pixels.Select(c => (Color32)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        bool m_Created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { base.width = width; base.height = height; this.depth = depth; this.format = format; }
        /// <summary>
        /// Nothing is allocated; Create only sets the flag that IsCreated reports.
        /// </summary>
        public bool Create() => m_Created = true;
        public bool IsCreated() => m_Created;
        public void Release() { m_Created = false; }
        /// <summary>
        /// Always a new texture, with no pooling or reuse as in Unity.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) temp.Release(); }
    }

    public sealed class Camera : Behaviour
    {
        static Camera s_Main;
        /// <summary>The camera set by the host, else the first live camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                if (s_Main) return s_Main;
                return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
            }
            set => s_Main = value;
        }
        /// <summary>
        /// Gives the main camera at all times, unlike Unity, where this is the camera being
        /// rendered and is otherwise null.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        float? m_Aspect;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        public void ResetAspect() => m_Aspect = null;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);
        public Rect pixelRect
        {
            get => targetTexture != null ? new Rect(0, 0, targetTexture.width, targetTexture.height) : new Rect(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight);
            set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height);
        }
        /// <summary>Draws nothing.</summary>
        public void Render() { }

        Matrix4x4 CameraToWorld => Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
        float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = CameraToWorld.inverse.MultiplyPoint3x4(position);
            if (orthographic) return new Vector3(p.x / (orthographicSize * aspect) * 0.5f + 0.5f, p.y / orthographicSize * 0.5f + 0.5f, p.z);
            if (p.z == 0f) return new Vector3(0.5f, 0.5f, 0f);
            return new Vector3(p.x / (p.z * TanHalf * aspect) * 0.5f + 0.5f, p.y / (p.z * TanHalf) * 0.5f + 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position); var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float nx = pos.x * 2f - 1f, ny = pos.y * 2f - 1f;
            if (orthographic)
            {
                var o = transform.position + transform.rotation * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(o, transform.forward);
            }
            var dir = transform.rotation * new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Ray ScreenPointToRay(Vector3 pos)
        {
            var r = pixelRect;
            return ViewportPointToRay(new Vector3((pos.x - r.x) / r.width, (pos.y - r.y) / r.height, pos.z));
        }
        public Vector3 ViewportToWorldPoint(Vector3 pos)
        {
            float nx = pos.x * 2f - 1f, ny = pos.y * 2f - 1f;
            if (orthographic) return transform.position + transform.rotation * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, pos.z);
            return transform.position + transform.rotation * new Vector3(nx * TanHalf * aspect * pos.z, ny * TanHalf * pos.z, pos.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 pos)
        {
            var r = pixelRect;
            return ViewportToWorldPoint(new Vector3((pos.x - r.x) / r.width, (pos.y - r.y) / r.height, pos.z));
        }

        /// <summary>The six planes of the view (left, right, bottom, top, near, far), normals pointing in.</summary>
        internal Plane[] FrustumPlanes()
        {
            var pos = transform.position; var rot = transform.rotation;
            Vector3 f = rot * Vector3.forward, r = rot * Vector3.right, u = rot * Vector3.up;
            var planes = new Plane[6];
            if (orthographic)
            {
                float w = orthographicSize * aspect, h = orthographicSize;
                planes[0] = new Plane(r, pos - r * w); planes[1] = new Plane(-r, pos + r * w);
                planes[2] = new Plane(u, pos - u * h); planes[3] = new Plane(-u, pos + u * h);
            }
            else
            {
                float th = TanHalf, tw = th * aspect;
                Vector3 dl = f - r * tw, dr = f + r * tw, db = f - u * th, dt = f + u * th;
                planes[0] = new Plane(Vector3.Cross(u, dl).normalized, pos);
                planes[1] = new Plane(Vector3.Cross(dr, u).normalized, pos);
                planes[2] = new Plane(Vector3.Cross(db, r).normalized, pos);
                planes[3] = new Plane(Vector3.Cross(r, dt).normalized, pos);
            }
            planes[4] = new Plane(f, pos + f * nearClipPlane);
            planes[5] = new Plane(-f, pos + f * farClipPlane);
            return planes;
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => camera.FrustumPlanes();
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) { var p = camera.FrustumPlanes(); Array.Copy(p, planes, 6); }
        /// <summary>False when the box lies wholly behind any one plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var n = p.normal; var e = bounds.extents;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (p.GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }
            return true;
        }
    }

    public static class Graphics
    {
        /// <summary>Draws nothing.</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, List<Matrix4x4> matrices) { }
        /// <summary>
        /// Copies nothing: dest keeps whatever it had, unlike Unity, which draws source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public float characterSize { get; set; } = 1f;
        public int fontSize { get; set; }
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; }
        public TextAnchor anchor { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public TextAlignment alignment { get; set; }
        public bool richText { get; set; } = true;
        public float offsetZ { get; set; }
        public float tabSize { get; set; } = 4f;
    }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
        public int glyphWidth { get; set; }
        public int glyphHeight { get; set; }
        public int bearing { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
    }

    /// <summary>
    /// A font with fixed metrics: every character it has been asked for (RequestCharactersInTexture) at a size has an
    /// advance of half that size (the font size when size is 0) and a glyph of that advance by the size.
    /// </summary>
    public sealed class Font : Object
    {
        readonly HashSet<(char, int, FontStyle)> m_Requested = new HashSet<(char, int, FontStyle)>();
        public Font() { }
        public Font(string name) { this.name = name; }
        Material m_Material;
        /// <summary>The material its text is drawn with; every font has one.</summary>
        public Material material { get => m_Material ? m_Material : m_Material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" }; set => m_Material = value; }
        public int fontSize { get; set; } = 16;
        public int lineHeight { get; set; } = 18;
        public int ascent { get; set; } = 14;
        public bool dynamic => true;
        public void RequestCharactersInTexture(string characters) => RequestCharactersInTexture(characters, 0, FontStyle.Normal);
        public void RequestCharactersInTexture(string characters, int size) => RequestCharactersInTexture(characters, size, FontStyle.Normal);
        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
            foreach (var c in characters ?? "") m_Requested.Add((c, size, style));
        }
        /// <summary>
        /// True for every character, unlike Unity, which checks the font's glyphs.
        /// </summary>
        public bool HasCharacter(char c) => true;
        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, 0, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = default;
            if (!m_Requested.Contains((ch, size, style))) return false;
            int px = size > 0 ? size : fontSize;
            int adv = Math.Max(1, px / 2);
            info = new CharacterInfo { index = ch, size = size, style = style, advance = adv, glyphWidth = adv, glyphHeight = px, minX = 0, maxX = adv, minY = 0, maxY = px };
            return true;
        }
    }

    /// <summary>
    /// An asset bundle. The stand-in's bundle format is the plainest one: any bytes (or any stream) make a bundle, and the
    /// bundle holds an asset of every name asked for; LoadAsset&lt;Shader&gt;(name) gives a supported Shader of that name,
    /// other types a new object of that type with that name. So a blank placeholder file loads.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<(string, Type), Object> m_Assets = new Dictionary<(string, Type), Object>();
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle { name = "bundle" };
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => LoadFromMemory(binary);
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : new AssetBundle { name = "bundle" };
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            if (!this) return null;
            if (m_Assets.TryGetValue((name, type), out var o) && o) return o;
            if (type == typeof(Object)) type = typeof(Shader);
            if (type == typeof(Shader)) o = new Shader { name = Path.GetFileNameWithoutExtension(name), isSupported = true };
            else if (type == typeof(Material)) o = new Material((Shader)LoadAsset(name, typeof(Shader))) { name = Path.GetFileNameWithoutExtension(name) };
            else { o = (Object)Activator.CreateInstance(type, true); o.name = Path.GetFileNameWithoutExtension(name); }
            return m_Assets[(name, type)] = o;
        }
        public T[] LoadAllAssets<T>() where T : Object => m_Assets.Values.OfType<T>().Where(o => o).ToArray();
        public Object[] LoadAllAssets() => m_Assets.Values.Where(o => o).ToArray();
        public string[] GetAllAssetNames() => m_Assets.Keys.Select(k => k.Item1).Distinct().ToArray();
        public bool Contains(string name) => true;
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var o in m_Assets.Values) DestroyImmediate(o);
            m_Assets.Clear();
            DestroyImmediate(this);
        }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_Params = new Dictionary<string, object>();
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public void SetBool(string name, bool value) => m_Params[name] = value;
        public bool GetBool(string name) => m_Params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_Params[name] = value;
        public float GetFloat(string name) => m_Params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_Params[name] = value;
        public int GetInteger(string name) => m_Params.TryGetValue(name, out var v) && v is int i ? i : 0;
        /// <summary>
        /// A trigger is stored as true and stays set until ResetTrigger, since no state machine
        /// runs here to consume it; GetBool on its name gives true.
        /// </summary>
        public void SetTrigger(string name) => m_Params[name] = true;
        public void ResetTrigger(string name) => m_Params.Remove(name);
        /// <summary>
        /// Play, Rebind and Update do nothing: no state changes and no transform moves.
        /// </summary>
        public void Play(string stateName) { }
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }

    public sealed class ParticleSystem : Component
    {
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.m_EmissionEnabled; set => ps.m_EmissionEnabled = value; }
            public float rateOverTimeMultiplier { get => ps.m_Rate; set => ps.m_Rate = value; }
        }
        internal bool m_EmissionEnabled = true;
        internal float m_Rate = 10f;
        bool m_Playing;
        public EmissionModule emission => new EmissionModule { ps = this };
        public bool isPlaying => m_Playing;
        public bool isStopped => !m_Playing;
        /// <summary>
        /// Always 0, and Emit adds nothing, unlike Unity, where emitted particles are counted.
        /// </summary>
        public int particleCount => 0;
        public void Play() => m_Playing = true;
        public void Play(bool withChildren) => m_Playing = true;
        public void Stop() => m_Playing = false;
        public void Stop(bool withChildren) => m_Playing = false;
        /// <summary>
        /// Pause puts the system into the stopped state here, so isStopped becomes true; in Unity a
        /// paused system is not stopped.
        /// </summary>
        public void Pause() => m_Playing = false;
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }
    public sealed class LODGroup : Component
    {
        LOD[] m_Lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount => m_Lods.Length;
        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
        public void SetLODs(LOD[] lods) => m_Lods = (LOD[])lods.Clone();
        /// <summary>
        /// LOD levels are stored but never switched; ForceLOD and RecalculateBounds do nothing
        /// here.
        /// </summary>
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
        public int samples { get; set; }
        public int channels { get; set; } = 1;
        public int frequency { get; set; } = 44100;
    }
    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool mute { get; set; }
        public bool isPlaying => m_Playing;
        /// <summary>
        /// isPlaying becomes true whenever a clip is set and stays true until Stop or Pause, even
        /// for a non-looping clip, unlike Unity, where it turns false when the clip ends.
        /// </summary>
        public void Play() => m_Playing = clip != null;
        public void Stop() => m_Playing = false;
        public void Pause() => m_Playing = false;
        /// <summary>
        /// Plays nothing and leaves isPlaying unchanged, unlike Unity, where isPlaying is true
        /// while a one-shot sounds.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
