// Stand-in for Unity's physics queries (UnityEngine): box colliders and Physics.RaycastAll, which tests the ray
// against every active BoxCollider in the collider's own frame and returns the hits unordered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if ((box.isTrigger && triggers == QueryTriggerInteraction.Ignore) || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                // In the box's own frame the ray keeps its parameter, so the entry point's t is the world distance.
                var origin = box.transform.InverseTransformPoint(ray.origin);
                var direction = box.transform.InverseTransformVector(ray.direction);
                float near = 0, far = maxDistance;
                foreach (var (o, d, half) in new[] { (origin.x, direction.x, box.size.x / 2), (origin.y, direction.y, box.size.y / 2), (origin.z, direction.z, box.size.z / 2) })
                {
                    if (MathF.Abs(d) < 1e-7f) { if (MathF.Abs(o) > half) far = -1; continue; }
                    var (a, b) = ((-half - o) / d, (half - o) / d);
                    near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
                }
                if (near <= far) hits.Add(new RaycastHit { collider = box, distance = near });
            }
            return hits.ToArray();
        }
    }
}

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public Vector3 position => transform.position;
    }
}
