// Stand-in for the Unity engine's meshes and renderers (UnityEngine): Mesh, MeshFilter, Renderer, MeshRenderer,
// SkinnedMeshRenderer, LODGroup, for building and running WeatherOverhaul off the engine. Meshes keep their real
// arrays and compute bounds and normals; renderers keep their settings and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2,
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        Simple = 3,
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexList = new Vector3[0];
        private Vector3[] normalList = new Vector3[0];
        private Vector4[] tangentList = new Vector4[0];
        private Color[] colorList = new Color[0];
        private Vector4[][] uvLists = new Vector4[8][];
        private List<(int[] Indices, MeshTopology Topology)> subMeshes = new() { (new int[0], MeshTopology.Triangles) };
        private Bounds box;

        internal override void OnCloned(Object original)
        {
            uvLists = (Vector4[][])uvLists.Clone();
            subMeshes = new List<(int[] Indices, MeshTopology Topology)>(subMeshes);
        }

        /// <summary>
        /// The UInt16 default matches Unity, but this stub never enforces its limit: a mesh with
        /// more than 65535 vertices is kept as given, whereas Unity reports an error for it unless
        /// indexFormat is UInt32.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => vertexList.Length;

        public Bounds bounds
        {
            get => box;
            set => box = value;
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value)
                    subMeshes.Add((new int[0], MeshTopology.Triangles));
                if (subMeshes.Count > value)
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])vertexList.Clone();
            set => SetVertices(value);
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalList.Clone();
            set => normalList = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])tangentList.Clone();
            set => tangentList = value == null ? new Vector4[0] : (Vector4[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])colorList.Clone();
            set => colorList = value == null ? new Color[0] : (Color[])value.Clone();
        }

        public Vector2[] uv
        {
            get => GetUV2(0);
            set => SetUVs(0, value);
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sub in subMeshes)
                    if (sub.Topology == MeshTopology.Triangles)
                        all.AddRange(sub.Indices);
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(((int[])value.Clone(), MeshTopology.Triangles));
                RecalculateBounds();
            }
        }

        private Vector2[] GetUV2(int channel)
        {
            var list = uvLists[channel];
            if (list == null)
                return new Vector2[0];
            var result = new Vector2[list.Length];
            for (var i = 0; i < list.Length; i++)
                result[i] = new Vector2(list[i].x, list[i].y);
            return result;
        }

        /// <summary>
        /// keepVertexLayout is ignored here and every channel is emptied either way, while Unity
        /// uses it to decide whether the vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            vertexList = new Vector3[0];
            normalList = new Vector3[0];
            tangentList = new Vector4[0];
            colorList = new Color[0];
            Array.Clear(uvLists, 0, uvLists.Length);
            subMeshes.Clear();
            subMeshes.Add((new int[0], MeshTopology.Triangles));
            box = default;
        }

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// In Unity, passing true frees the mesh's CPU-side copy, and later reads of its arrays
        /// fail; this body does nothing, so the mesh stays readable afterwards.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
        }

        private static T[] Part<T>(T[] source, int start, int length)
        {
            var part = new T[length];
            Array.Copy(source, start, part, 0, length);
            return part;
        }

        public void SetVertices(Vector3[] inVertices) => vertexList = (Vector3[])inVertices.Clone();
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertexList = Part(inVertices, start, length);
        public void SetVertices(List<Vector3> inVertices) => vertexList = inVertices.ToArray();

        public void SetNormals(Vector3[] inNormals) => normalList = (Vector3[])inNormals.Clone();
        public void SetNormals(Vector3[] inNormals, int start, int length) => normalList = Part(inNormals, start, length);
        public void SetNormals(List<Vector3> inNormals) => normalList = inNormals.ToArray();
        public void GetNormals(List<Vector3> outNormals)
        {
            outNormals.Clear();
            outNormals.AddRange(normalList);
        }

        public void SetTangents(Vector4[] inTangents) => tangentList = (Vector4[])inTangents.Clone();
        public void SetTangents(Vector4[] inTangents, int start, int length) => tangentList = Part(inTangents, start, length);
        public void SetTangents(List<Vector4> inTangents) => tangentList = inTangents.ToArray();

        public void SetColors(Color[] inColors) => colorList = (Color[])inColors.Clone();
        public void SetColors(Color[] inColors, int start, int length) => colorList = Part(inColors, start, length);
        public void SetColors(List<Color> inColors) => colorList = inColors.ToArray();
        public void SetColors(Color32[] inColors)
        {
            colorList = new Color[inColors.Length];
            for (var i = 0; i < inColors.Length; i++)
                colorList[i] = inColors[i];
        }
        public void SetColors(List<Color32> inColors) => SetColors(inColors.ToArray());
        public void GetColors(List<Color> outColors)
        {
            outColors.Clear();
            outColors.AddRange(colorList);
        }
        public void GetColors(List<Color32> outColors)
        {
            outColors.Clear();
            foreach (var c in colorList)
                outColors.Add(c);
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            var list = new Vector4[uvs.Length];
            for (var i = 0; i < uvs.Length; i++)
                list[i] = new Vector4(uvs[i].x, uvs[i].y, 0f, 0f);
            uvLists[channel] = list;
        }

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => SetUVs(channel, Part(uvs, start, length));

        public void SetUVs(int channel, Vector3[] uvs)
        {
            var list = new Vector4[uvs.Length];
            for (var i = 0; i < uvs.Length; i++)
                list[i] = new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f);
            uvLists[channel] = list;
        }

        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) => uvLists[channel] = (Vector4[])uvs.Clone();
        public void SetUVs(int channel, List<Vector4> uvs) => uvLists[channel] = uvs.ToArray();

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(Part(triangles, trianglesStart, trianglesLength), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        /// <summary>
        /// Indices are stored without any check against vertexCount, so out-of-range values are
        /// kept as given and only fail later, for example as an index error in RecalculateNormals;
        /// Unity refuses such indices with an error when they are set.
        /// </summary>
        private void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh >= subMeshCount)
                subMeshCount = submesh + 1;
            var copy = new int[indices.Length];
            for (var i = 0; i < indices.Length; i++)
                copy[i] = indices[i] + baseVertex;
            subMeshes[submesh] = (copy, topology);
            if (calculateBounds)
                RecalculateBounds();
        }


        public void RecalculateBounds()
        {
            if (vertexList.Length == 0)
            {
                box = default;
                return;
            }
            var min = vertexList[0];
            var max = vertexList[0];
            foreach (var v in vertexList)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            box = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex, then normalized.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexList.Length];
            foreach (var sub in subMeshes)
            {
                if (sub.Topology != MeshTopology.Triangles)
                    continue;
                var idx = sub.Indices;
                for (var i = 0; i + 2 < idx.Length; i += 3)
                {
                    var a = vertexList[idx[i]];
                    var b = vertexList[idx[i + 1]];
                    var c = vertexList[idx[i + 2]];
                    var n = Vector3.Cross(b - a, c - a);
                    sums[idx[i]] += n;
                    sums[idx[i + 1]] += n;
                    sums[idx[i + 2]] += n;
                }
            }
            for (var i = 0; i < sums.Length; i++)
                sums[i] = sums[i].normalized;
            normalList = sums;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        // Unity hands out a copy the first time a shared mesh is asked for as mesh; kept simple here.
        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private HashSet<Material> instances = new();
        private MaterialPropertyBlock block;
        private Dictionary<int, MaterialPropertyBlock> perMaterial = new();
        private Bounds? setBounds;
        private bool on = true;

        public bool enabled
        {
            get => on;
            set => on = value;
        }

        internal override void OnCloned(Object original)
        {
            shared = (Material[])shared.Clone();
            instances = new HashSet<Material>();
            block = Copy(block);
            var blocks = perMaterial;
            perMaterial = new Dictionary<int, MaterialPropertyBlock>();
            foreach (var pair in blocks)
                perMaterial[pair.Key] = Copy(pair.Value);
        }

        private static MaterialPropertyBlock Copy(MaterialPropertyBlock source)
        {
            if (source == null)
                return null;
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(source);
            return copy;
        }

        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        // Nothing is drawn, so a renderer counts as seen while it is on, active and not forced off.
        public bool isVisible => on && !forceRenderingOff && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                    shared = new Material[1];
                shared[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // As in Unity, reading material gives the renderer its own copy of the shared material the first time.
        public Material material
        {
            get
            {
                if (shared.Length == 0 || shared[0] == null)
                    return null;
                shared[0] = Own(shared[0]);
                return shared[0];
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (var i = 0; i < shared.Length; i++)
                    if (shared[i] != null)
                        shared[i] = Own(shared[i]);
                return (Material[])shared.Clone();
            }
            set => sharedMaterials = value;
        }

        private Material Own(Material m)
        {
            if (instances.Contains(m))
                return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            instances.Add(copy);
            return copy;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(shared);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = Copy(properties);

        // A block for one material slot only.
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
                perMaterial.Remove(materialIndex);
            else
                perMaterial[materialIndex] = Copy(properties);
        }

        internal virtual Mesh BoundsMesh => null;

        // The world box around the mesh's box as the transform places it, unless a box was set.
        public Bounds bounds
        {
            get
            {
                if (setBounds.HasValue)
                    return setBounds.Value;
                var mesh = BoundsMesh;
                if (mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                var c = local.center;
                var e = local.extents;
                var world = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (var i = 1; i < 8; i++)
                {
                    var corner = new Vector3(
                        (i & 1) == 0 ? c.x - e.x : c.x + e.x,
                        (i & 2) == 0 ? c.y - e.y : c.y + e.y,
                        (i & 4) == 0 ? c.z - e.z : c.z + e.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
            // Once a box is set, the getter returns it for good; Unity also offers ResetBounds to
            // return to the computed box, which this stub does not have.
            set => setBounds = value;
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh BoundsMesh
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The world box here is the mesh's box placed by this renderer's own transform; Unity's
        /// skinned renderer instead works from its localBounds, placed relative to its root bone.
        /// </summary>
        internal override Mesh BoundsMesh => sharedMesh;
    }

    [Serializable]
    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];


        public LOD[] GetLODs()
        {
            var copy = new LOD[lods.Length];
            for (var i = 0; i < lods.Length; i++)
                copy[i] = new LOD(lods[i].screenRelativeTransitionHeight, (Renderer[])lods[i].renderers?.Clone());
            return copy;
        }

        public void SetLODs(LOD[] scripts) => lods = (LOD[])scripts.Clone();
    }
}
