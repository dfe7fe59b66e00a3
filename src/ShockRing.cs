/*
 * Shows a flat ring that widens out and fades, then destroys itself. Spawn builds a GameObject
 * with a shared annulus mesh and the constructs' material, turned so the mesh's up axis lies along
 * the given normal. Each frame, Update advances the ring's age and Apply sets its scale and alpha
 * from that age. Apply writes the alpha through a property block on this renderer, so the shared
 * material is left untouched. Nothing is spawned when ConstructEffects has no material, and the
 * mesh is built on first use and kept for every ring.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace HalJordanRoR2
{
    /// <summary>
    /// A thin disc that opens into a ring and fades, sharing the constructs' material: the rings of a
    /// sonic boom and the expanding, fading ring of a take-off. Dies on its own; the mesh is built once and kept.
    /// </summary>
    internal sealed class ShockRing : MonoBehaviour
    {
        private static readonly int AlphaProperty = Shader.PropertyToID("_Alpha");
        private const int Segments = 72;
        /// <summary>
        /// Inner radius as a fraction of the unit outer radius, so the band is 20% of the ring's
        /// scaled radius.
        /// </summary>
        private const float Inner = 0.8f;
        private static Mesh mesh;

        private float radius;
        private float lifetime;
        private float peakAlpha;
        private float age;
        private Renderer ringRenderer;
        private MaterialPropertyBlock block;

        internal static void Spawn(Vector3 position, Vector3 normal, float radius, float lifetime,
            float alpha)
        {
            Material material = ConstructEffects.Material;
            if (material == null) { return; }
            var holder = new GameObject("ShockRing");
            // Turns the mesh's XZ plane so it lies perpendicular to the normal.
            holder.transform.SetPositionAndRotation(position,
                Quaternion.FromToRotation(Vector3.up, normal));
            holder.AddComponent<MeshFilter>().sharedMesh = Mesh();
            var componentRenderer = holder.AddComponent<MeshRenderer>();
            componentRenderer.sharedMaterial = material;
            componentRenderer.shadowCastingMode = ShadowCastingMode.Off;
            componentRenderer.receiveShadows = false;
            ShockRing ring = holder.AddComponent<ShockRing>();
            ring.radius = radius;
            ring.lifetime = lifetime;
            ring.peakAlpha = alpha;
            ring.ringRenderer = componentRenderer;
            ring.block = new MaterialPropertyBlock();
            // Sets the starting size and alpha before the first frame is drawn, instead of showing
            // the mesh at scale 1.
            ring.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // The ring lives for exactly its lifetime and then removes its own GameObject.
            if (age >= lifetime) { Destroy(gameObject); return; }
            Apply();
        }

        private void Apply()
        {
            float t = Mathf.Clamp01(age / lifetime);
            // Cubic ease-out: at t = 0.5 the ring has already covered 87.5% of its growth, and it
            // slows toward the end.
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            // Grows out from a tight patch to its full size rather than popping in.
            float scale = Mathf.Lerp(0.15f, radius, eased);
            transform.localScale = new Vector3(scale, 1f, scale);
            // Reading the block first keeps any other per-renderer values already on it.
            ringRenderer.GetPropertyBlock(block);
            // Alpha falls as (1 - t)^1.5, so at t = 0.5 it is about 0.35 of the peak.
            block.SetFloat(AlphaProperty, peakAlpha * Mathf.Pow(1f - t, 1.5f));
            ringRenderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Flat, double-sided annulus in its own XZ plane.
        /// </summary>
        private static Mesh Mesh()
        {
            if (mesh != null) { return mesh; }
            // Vertices come in pairs per step, inner at even indices and outer at odd. The extra
            // step repeats the first angle so the seam can carry u = 1.
            var vertices = new Vector3[(Segments + 1) * 2];
            var uvs = new Vector2[vertices.Length];
            var normals = new Vector3[vertices.Length];
            for (int i = 0; i <= Segments; i++)
            {
                float angle = Mathf.PI * 2f * i / Segments;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices[i * 2] = direction * Inner;
                vertices[i * 2 + 1] = direction;
                uvs[i * 2] = new Vector2((float)i / Segments, 0f);
                uvs[i * 2 + 1] = new Vector2((float)i / Segments, 1f);
                normals[i * 2] = normals[i * 2 + 1] = Vector3.up;
            }
            // Twelve indices per segment: the same two triangles in both windings, so the band
            // shows from either side.
            var triangles = new int[Segments * 12];
            for (int i = 0; i < Segments; i++)
            {
                int inner = i * 2, outer = inner + 1, innerNext = inner + 2, outerNext = inner + 3;
                int t = i * 12;
                triangles[t] = inner; triangles[t + 1] = innerNext; triangles[t + 2] = outer;
                triangles[t + 3] = outer; triangles[t + 4] = innerNext; triangles[t + 5] = outerNext;
                triangles[t + 6] = inner; triangles[t + 7] = outer; triangles[t + 8] = innerNext;
                triangles[t + 9] = outer; triangles[t + 10] = outerNext; triangles[t + 11] = innerNext;
            }
            mesh = new Mesh { name = "ShockRing", vertices = vertices, uv = uvs, normals = normals,
                triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
