// Stand-in for UnityEngine.Physics2D and its query types: nothing is simulated; point queries test the live colliders' shapes, rays and casts find nothing.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum SimulationMode2D { FixedUpdate = 0, Update = 1, Script = 2 }

    public static class Physics2D
    {
        static Physics2D() => EngineHost.onReset += () => simulationMode = SimulationMode2D.FixedUpdate;

        public static SimulationMode2D simulationMode { get; set; } = SimulationMode2D.FixedUpdate;

        // A ray with a zero direction is a query at its origin, as in Unity (mouse picking): it hits the colliders
        // whose shape holds that point. Rays with a direction are not traced.
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => RaycastAll(origin, direction).FirstOrDefault();
        /// <summary>
        /// The distance is ignored in this stub; in Unity it caps how far the ray is traced.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance) => Raycast(origin, direction);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) =>
            RaycastAll(origin, direction).FirstOrDefault(hit => (layerMask & (1 << hit.collider.gameObject.layer)) != 0);

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction) =>
            direction == Vector2.zero
                ? CollidersAt(origin).Select(c => new RaycastHit2D { collider = c, point = origin, centroid = origin }).ToArray()
                : new RaycastHit2D[0];

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results) =>
            Fill(RaycastAll(origin, direction), results);

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance) =>
            RaycastNonAlloc(origin, direction, results);

        /// <summary>
        /// Always no hit in this stub, whereas Unity sweeps the circle along the direction and
        /// returns the first collider it meets.
        /// </summary>
        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance) => default;
        /// <summary>
        /// Returns 0 and leaves results untouched in this stub, where Unity fills the array with
        /// the circle's hits.
        /// </summary>
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results) => 0;
        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance) => 0;
        public static Collider2D OverlapPoint(Vector2 point) => CollidersAt(point).FirstOrDefault();
        /// <summary>
        /// Always 0 here, with results untouched; Unity lists the colliders that overlap the given
        /// one and pass the filter.
        /// </summary>
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results) => 0;

        /// <summary>Nothing collides here, so there is nothing to ignore.</summary>
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2) { }
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore) { }

        /// <summary>
        /// An empty body here; in Unity it applies pending Transform changes to the 2D physics
        /// scene.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>Steps nothing; as Unity, a manual step is refused unless the mode is Script.</summary>
        public static bool Simulate(float step) => simulationMode == SimulationMode2D.Script;

        /// <summary>The enabled colliders of active objects whose shape holds the point.</summary>
        static Collider2D[] CollidersAt(Vector2 point) =>
            EngineHost.FindObjects(typeof(Collider2D), false).Cast<Collider2D>().Where(c => c.OverlapPoint(point)).ToArray();

        static int Fill(RaycastHit2D[] hits, RaycastHit2D[] results)
        {
            int count = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, count);
            return count;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 centroid { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public float fraction { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public ContactFilter2D NoFilter()
        {
            useTriggers = true;
            useLayerMask = false;
            layerMask = -1;
            return this;
        }
    }

    public struct ContactPoint2D
    {
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float separation { get; internal set; }
        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
    }

    /// <summary>What a collision callback receives. No simulation raises one here.</summary>
    public class Collision2D
    {
        internal ContactPoint2D[] contactPoints = new ContactPoint2D[0];

        public Collider2D collider { get; internal set; }
        public Collider2D otherCollider { get; internal set; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Rigidbody2D otherRigidbody => otherCollider != null ? otherCollider.attachedRigidbody : null;
        public Vector2 relativeVelocity { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public int contactCount => contactPoints.Length;
        public ContactPoint2D[] contacts => (ContactPoint2D[])contactPoints.Clone();

        public int GetContacts(ContactPoint2D[] contacts)
        {
            int count = Math.Min(contacts.Length, contactPoints.Length);
            Array.Copy(contactPoints, contacts, count);
            return count;
        }
    }
}
