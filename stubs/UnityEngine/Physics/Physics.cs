// Stand-in for UnityEngine's 3D physics that the scripts touch (Physics, Rigidbody, Collider, BoxCollider, Ray, RaycastHit): no simulation; rays test the live colliders' shapes.
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>The enabled colliders of active objects that the ray meets within maxDistance (unsorted, as Unity's).</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance)
        {
            RaycastHit[] hits = EngineHost.FindObjects(typeof(Collider), false).Cast<Collider>()
                .Select(c => (collider: c, distance: c.enabled ? c.RayDistance(ray) : null))
                .Where(h => h.distance <= maxDistance)
                .Select(h => new RaycastHit { collider = h.collider, distance = h.distance.Value, point = ray.origin + ray.direction * h.distance.Value })
                .ToArray();
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
    }

    public struct Ray
    {
        Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            _direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        /// <summary>How far along the ray its shape begins (0 from inside), or null when the ray misses it.</summary>
        internal virtual float? RayDistance(Ray ray) => null;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override float? RayDistance(Ray ray)
        {
            // In local space the box is axis-aligned; a world unit along the ray maps to this local step.
            Vector3 origin = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 step = transform.InverseTransformPoint(ray.origin + ray.direction) - transform.InverseTransformPoint(ray.origin);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float half = size[axis] * 0.5f;
                if (Mathf.Abs(step[axis]) < 1e-6f)
                {
                    if (Mathf.Abs(origin[axis]) > half) return null;
                    continue;
                }
                float a = (-half - origin[axis]) / step[axis], b = (half - origin[axis]) / step[axis];
                enter = Mathf.Max(enter, Mathf.Min(a, b));
                exit = Mathf.Min(exit, Mathf.Max(a, b));
            }
            return enter <= exit && exit >= 0f ? Mathf.Max(enter, 0f) : (float?)null;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }

        /// <summary>The body's position is its transform's: nothing else moves it.</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void MovePosition(Vector3 position) => this.position = position;

        /// <summary>A force or torque changes the kept velocity as one fixed step would; nothing moves the body.</summary>
        public void AddForce(Vector3 force)
        {
            if (!isKinematic) velocity += force / mass * Time.fixedDeltaTime;
        }

        public void AddTorque(Vector3 torque)
        {
            if (!isKinematic) angularVelocity += torque * Time.fixedDeltaTime;
        }
    }
}
