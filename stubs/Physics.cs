// A plain stand-in of Unity's physics (UnityEngine): colliders, rigidbodies and rays. Only rays are cast,
// against axis-aligned box colliders; nothing moves or collides.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public sealed class Rigidbody : Component { }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// The nearest box collider on a layer in layerMask that the ray enters within maxDistance
        /// (a ray that starts inside a box does not hit it).
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction.normalized;
            float best = maxDistance;
            bool any = false;
            foreach (BoxCollider box in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                if (!box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                Vector3 half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                if (!Enter(origin - box.transform.position, dir, half, out float distance, out Vector3 normal) || distance > best) continue;
                best = distance;
                any = true;
                Transform owner = box.transform;
                while (owner != null && owner.GetComponent<Rigidbody>() == null) owner = owner.parent;
                hitInfo = new RaycastHit { point = origin + dir * distance, normal = normal, distance = distance, collider = box, rigidbody = owner?.GetComponent<Rigidbody>() };
            }
            return any;
        }

        /// <summary>Slab test of a ray from o (relative to the box centre) against a box of half size h.</summary>
        private static bool Enter(Vector3 o, Vector3 d, Vector3 h, out float distance, out Vector3 normal)
        {
            float[] origin = { o.x, o.y, o.z }, dir = { d.x, d.y, d.z }, half = { h.x, h.y, h.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f)
                {
                    if (Math.Abs(origin[i]) > half[i]) { distance = 0f; normal = Vector3.zero; return false; }
                    continue;
                }
                float t1 = (-half[i] - origin[i]) / dir[i], t2 = (half[i] - origin[i]) / dir[i];
                if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = i; }
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            float[] n = new float[3];
            n[axis] = dir[axis] > 0f ? -1f : 1f;
            normal = new Vector3(n[0], n[1], n[2]);
            return near >= 0f && near <= far;
        }
    }
}
