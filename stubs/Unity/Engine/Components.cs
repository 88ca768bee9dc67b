// Stand-in for the Unity engine: renderers, lights, animators, colliders and physics queries (no rendering, no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        /// <summary>
        /// A renderer without a mesh reports a zero-size box at its position, unlike Unity, which
        /// reports the world bounds of what it draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return base.bounds;
                // Only the mesh's min and max corners are transformed, so under rotation the box
                // can miss part of the mesh, whereas Unity's world bounds enclose the whole
                // rotated mesh.
                Bounds b = new Bounds(transform.TransformPoint(m.bounds.min), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(m.bounds.max));
                return b;
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public void BakeMesh(Mesh mesh)
        {
            mesh.bounds = sharedMesh.bounds;
        }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        readonly LOD[] m_lods = Array.Empty<LOD>();
        /// <summary>
        /// The LOD list is always empty in this stub and nothing here fills it.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public int cullingMask = -1;
        public LightShadows shadows;
    }

    public enum AnimatorControllerParameterType { Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public enum AnimatorUpdateMode { Normal }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_parameters = new Dictionary<string, object>();
        public AnimatorUpdateMode updateMode;
        public bool applyRootMotion;
        public void SetBool(string name, bool value) => m_parameters[name] = value;
        public void SetTrigger(string name) => m_parameters[name] = true;
        public void ResetTrigger(string name) => m_parameters.Remove(name);
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorControllerParameter[] parameters => runtimeAnimatorController?.parameters ?? Array.Empty<AnimatorControllerParameter>();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public sealed class Rigidbody : Component { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The box ignores the transform's rotation and scale, while Unity's collider bounds follow
        /// both.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), size);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        /// <summary>
        /// Distance is internal here, while Unity exposes it publicly on the hit.
        /// </summary>
        internal float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        static readonly List<string> s_names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Count ? s_names[layer] : "";
        static int NameToLayer(string layerName) => s_names.IndexOf(layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int i = NameToLayer(n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
    }

    // No physics runs: queries look only at enabled colliders' bounds, in plain geometry.
    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        internal static bool RayHits(Bounds b, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            float tMin = 0f, tMax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(direction[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / direction[i], t2 = (b.max[i] - origin[i]) / direction[i];
                tMin = MathF.Max(tMin, MathF.Min(t1, t2));
                tMax = MathF.Min(tMax, MathF.Max(t1, t2));
                if (tMin > tMax) return false;
            }
            distance = tMin;
            return true;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (RayHits(c.bounds, origin, d, maxDistance, out float t))
                    hits.Add(new RaycastHit { collider = c, distance = t, point = origin + d * t, normal = -d });
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                Bounds b = c.bounds;
                Vector3 nearest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                if ((nearest - position).sqrMagnitude <= radius * radius) list.Add(c);
            }
            return list.ToArray();
        }

        /// <summary>
        /// orientation is ignored: the box is always axis-aligned, unlike Unity, which rotates it.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = new Bounds(center, halfExtents * 2f);
            foreach (Collider c in Colliders(layermask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                if (b.min.x <= box.max.x && b.max.x >= box.min.x && b.min.y <= box.max.y && b.max.y >= box.min.y && b.min.z <= box.max.z && b.max.z >= box.min.z)
                    return true;
            }
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = new Bounds(start, Vector3.one * radius * 2f);
            box.Encapsulate(new Bounds(end, Vector3.one * radius * 2f));
            return CheckBox(box.center, box.extents, Quaternion.identity, layerMask, queryTriggerInteraction);
        }

        public static void SyncTransforms() { }
    }
}
