/*
 * Shows a cone of compressed air trailing behind a moving body. Spawn places a GameObject at the
 * body's core, aims its local Z along the given direction, and fits it with a shared cone mesh and
 * the constructs' material. Spawn does nothing without that material or a body. Each frame, Update
 * widens, lengthens and fades the cone, and destroys it once its lifetime ends or the body is
 * gone. LateUpdate then moves it back onto the body's core and turns it along the body's velocity.
 * The direction must not be zero, because LookRotation needs an axis, and SonicBoom passes a
 * normalized one.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
namespace HalJordanRoR2
{
    /// <summary>
    /// The cone of compressed air thrown out behind a pilot while he is at dash speed, drawn with the
    /// constructs' material, following the body and faded out over its short life.
    /// </summary>
    internal sealed class VaporCone : MonoBehaviour
    {
        private static readonly int AlphaProperty = Shader.PropertyToID("_Alpha");
        private const int Segments = 48;
        private static Mesh mesh;

        private float lifetime;
        private float age;
        private Renderer coneRenderer;
        private MaterialPropertyBlock block;
        private CharacterBody body;
        /// <summary>
        /// The last direction used, kept between frames so a slow or stopped body still has an axis
        /// to point along.
        /// </summary>
        private Vector3 direction;

        internal static void Spawn(CharacterBody body, Vector3 direction, float lifetime)
        {
            Material material = ConstructEffects.Material;
            if (material == null || body == null) { return; }
            var holder = new GameObject("VaporCone");
            holder.transform.SetPositionAndRotation(body.corePosition,
                Quaternion.LookRotation(direction, Vector3.up));
            holder.AddComponent<MeshFilter>().sharedMesh = Mesh();
            var componentRenderer = holder.AddComponent<MeshRenderer>();
            componentRenderer.sharedMaterial = material;
            componentRenderer.shadowCastingMode = ShadowCastingMode.Off;
            componentRenderer.receiveShadows = false;
            VaporCone cone = holder.AddComponent<VaporCone>();
            cone.body = body;
            cone.direction = direction;
            cone.lifetime = lifetime;
            cone.coneRenderer = componentRenderer;
            cone.block = new MaterialPropertyBlock();
            cone.Apply();
        }

        private void Update()
        {
            age += Time.deltaTime;
            // A destroyed body compares equal to null, so the cone goes away with its pilot.
            if (age >= lifetime || body == null) { Destroy(gameObject); return; }
            Apply();
        }

        /// <summary>
        /// Follows the body's core and turns along its velocity. The direction is kept while the body
        /// is nearly still, so a pause does not leave the cone spinning in place.
        /// </summary>
        private void LateUpdate()
        {
            // Destroy only takes effect at the end of the frame, so this can still run after
            // Update has found the body gone.
            if (body == null) { return; }
            Vector3 velocity = body.characterMotor != null
                ? body.characterMotor.velocity : Vector3.zero;
            // Only re-aims when speed is above 2 units/s (squared length above 4).
            if (velocity.sqrMagnitude > 4f)
            {
                direction = velocity.normalized;
            }
            transform.SetPositionAndRotation(body.corePosition,
                Quaternion.LookRotation(direction, Vector3.up));
        }

        private void Apply()
        {
            float t = Mathf.Clamp01(age / lifetime);
            // Width eases out from 0.7 to 1.35, and length grows evenly from 0.9 to 1.5. At t =
            // 0.5 that gives a width of about 1.19 and a length of 1.2.
            float width = Mathf.Lerp(0.7f, 1.35f, 1f - (1f - t) * (1f - t));
            float length = Mathf.Lerp(0.9f, 1.5f, t);
            // X and Y scale the opening and Z the length, because the mesh's axis is local Z.
            transform.localScale = new Vector3(width, width, length);
            coneRenderer.GetPropertyBlock(block);
            // Alpha falls from 0.55 as (1 - t)^2, so it is about 0.14 at half its life.
            block.SetFloat(AlphaProperty, 0.55f * (1f - t) * (1f - t));
            coneRenderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// An open, double-sided cone along local Z, narrow at the front and opening up behind.
        /// </summary>
        private static Mesh Mesh()
        {
            if (mesh != null) { return mesh; }
            var vertices = new Vector3[(Segments + 1) * 2];
            var uvs = new Vector2[vertices.Length];
            for (int i = 0; i <= Segments; i++)
            {
                float angle = Mathf.PI * 2f * i / Segments;
                var ring = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                // The front ring has radius 0.12 and sits 0.7 ahead of the core. The back ring has
                // radius 1.5 and sits 2.4 behind it, so the unscaled cone is 3.1 long.
                vertices[i * 2] = ring * 0.12f + Vector3.forward * 0.7f;
                vertices[i * 2 + 1] = ring * 1.5f + Vector3.back * 2.4f;
                uvs[i * 2] = new Vector2((float)i / Segments, 0f);
                uvs[i * 2 + 1] = new Vector2((float)i / Segments, 1f);
            }
            // Each segment draws the same quad in both windings, so the open cone is seen from
            // inside and outside.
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
            mesh = new Mesh
            {
                name = "VaporCone",
                vertices = vertices,
                uv = uvs,
                triangles = triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
