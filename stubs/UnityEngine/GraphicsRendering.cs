// Stand-in for UnityEngine's renderers, materials, shaders, meshes and lights: they keep what is set so it can be read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    // Every shader name exists in the stand-in: Find hands out one Shader per name.
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!Shaders.TryGetValue(name, out Shader shader) || shader == null)
                Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    // Values by property id; a property exists once it has been set (by whoever built the material).
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal PropertyValues() { }
        internal PropertyValues(PropertyValues from) { if (from != null) Values = new Dictionary<int, object>(from.Values); }
        internal T Get<T>(int id) => Values.TryGetValue(id, out object v) && v is T t ? t : default;
    }

    public class Material : Object
    {
        private PropertyValues props = new PropertyValues();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            props = new PropertyValues(source.props);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unity answers this from the properties the material's shader declares, so a property the
        /// shader declares but nobody set is true there; here only properties set on this material,
        /// or copied in by new Material(source), count.
        /// </summary>
        public bool HasProperty(int nameID) => props.Values.ContainsKey(nameID);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props.Values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.Get<Color>(nameID);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props.Values[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.Get<Texture>(nameID);
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyValues props = new PropertyValues();
        public void Clear() => props.Values.Clear();
        public void SetFloat(int nameID, float value) => props.Values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.Get<float>(nameID);
        public void SetColor(int nameID, Color value) => props.Values[nameID] = value;
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private int[] tris = new int[0];

        // Assigning vertices recomputes the bounds, as in Unity.
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])(value ?? new Vector2[0]).Clone(); }
        /// <summary>
        /// Unity rejects triangle indices that point past the vertex array; this setter keeps any
        /// indices, and RecalculateNormals then fails on such an index with
        /// IndexOutOfRangeException.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])(value ?? new int[0]).Clone(); }
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                sum[tris[i]] += n; sum[tris[i + 1]] += n; sum[tris[i + 2]] += n;
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private PropertyValues block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                var copy = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                copy[0] = value;
                materials = copy;
            }
        }

        // Unity hands out and takes copies of the array.
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (var kv in block.Values) properties.props.Values[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new PropertyValues(properties.props);

        // Nothing is drawn here: a renderer counts as visible when it is enabled, in an active
        // object and has a material to draw with.
        public bool isVisible => enabled && gameObject.activeInHierarchy && Array.Exists(materials, m => m != null);

        // World-space box around what the renderer covers: its mesh's corners, its points, or its position.
        public Bounds bounds
        {
            get
            {
                List<Vector3> points = WorldPoints();
                if (points.Count == 0) points.Add(transform.position);
                Vector3 min = points[0], max = points[0];
                foreach (Vector3 p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal virtual List<Vector3> WorldPoints() => MeshCorners(GetComponent<MeshFilter>()?.sharedMesh);

        internal List<Vector3> MeshCorners(Mesh mesh)
        {
            var points = new List<Vector3>();
            if (mesh == null) return points;
            Vector3 c = mesh.bounds.center, e = mesh.bounds.size * 0.5f;
            for (int i = 0; i < 8; i++)
                points.Add(transform.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return points;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        internal override List<Vector3> WorldPoints() => MeshCorners(sharedMesh);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public bool emitting { get; set; } = true;
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = { Vector3.zero, Vector3.forward };
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        public int positionCount
        {
            get => positions.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(positions, p, Math.Min(p.Length, positions.Length)); positions = p; }
        }

        // Copies as many points as the line holds, like Unity.
        public void SetPositions(Vector3[] points)
        {
            var p = (Vector3[])positions.Clone();
            Array.Copy(points, p, Math.Min(p.Length, points.Length));
            positions = p;
        }


        internal override List<Vector3> WorldPoints()
        {
            var points = new List<Vector3>();
            foreach (Vector3 p in positions) points.Add(useWorldSpace ? p : transform.TransformPoint(p));
            return points;
        }
    }
}
