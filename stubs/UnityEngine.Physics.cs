// Stand-in for Unity's physics (UnityEngine): colliders, rigidbodies, a straight raycast against box
// colliders and the trigger step that calls OnTriggerStay. No simulation of forces.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal bool IsLive => enabled && gameObject.activeInHierarchy;
        internal virtual Vector3 WorldCenter => transform.position;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }

        internal override Vector3 WorldCenter => transform.position + transform.rotation * Vector3.Scale(transform.lossyScale, center);

        /// <summary>A world point in the box's rotated, scaled space, measured from its center.</summary>
        internal Vector3 ToLocal(Vector3 point) =>
            Transform.Divide(Quaternion.Inverse(transform.rotation) * (point - transform.position), transform.lossyScale) - center;

        internal bool Contains(Vector3 point)
        {
            var local = ToLocal(point);
            return Math.Abs(local.x) <= size.x / 2f && Math.Abs(local.y) <= size.y / 2f && Math.Abs(local.z) <= size.z / 2f;
        }
    }

    public sealed class CapsuleCollider : Collider { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>The nearest enabled non-trigger box collider on a layer in the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var nearest = float.MaxValue;
            var ray = direction.normalized;
            foreach (var box in Resources.FindObjectsOfTypeAll<BoxCollider>())
            {
                // Triggers are skipped whatever queryTriggerInteraction says, whereas Unity
                // reports them when it is Collide.
                if (!box.IsLive || box.isTrigger || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                var start = box.ToLocal(origin);
                var step = Transform.Divide(Quaternion.Inverse(box.transform.rotation) * ray, box.transform.lossyScale);
                float[] o = [start.x, start.y, start.z], d = [step.x, step.y, step.z], half = [box.size.x / 2f, box.size.y / 2f, box.size.z / 2f];
                // Starting enter at zero gives a hit at the origin when the origin lies inside a
                // box, whereas Unity ignores a collider that the ray starts in.
                float enter = 0f, exit = maxDistance;
                for (var axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    if (Math.Abs(d[axis]) < 1e-6f)
                    {
                        if (Math.Abs(o[axis]) > half[axis]) exit = -1f;
                        continue;
                    }
                    float t1 = (-half[axis] - o[axis]) / d[axis], t2 = (half[axis] - o[axis]) / d[axis];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter > exit || enter >= nearest) continue;
                nearest = enter;
                hitInfo.point = origin + ray * enter;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>Each trigger box tells its object's behaviours about every other live collider inside it.</summary>
        internal static void Step()
        {
            var colliders = Resources.FindObjectsOfTypeAll<Collider>().Where(static c => c.IsLive).ToArray();
            foreach (var trigger in colliders.OfType<BoxCollider>().Where(static c => c.isTrigger))
            foreach (var other in colliders)
            {
                if (other == trigger || !trigger.IsLive || !other.IsLive || !trigger.Contains(other.WorldCenter)) continue;
                // Only the trigger's enabled behaviours are told, and no Rigidbody is needed.
                // Unity also tells the other collider's object and sends the message to disabled
                // behaviours too.
                foreach (var behaviour in trigger.gameObject.Components.OfType<MonoBehaviour>().Where(static b => b.enabled))
                    Engine.Send(behaviour, "OnTriggerStay", other);
            }
        }
    }
}
