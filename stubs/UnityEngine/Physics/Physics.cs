// Stand-in for UnityEngine's 3D physics that the scripts touch (Physics, Rigidbody, Collider, Ray, RaycastHit): no simulation, queries find nothing.
namespace UnityEngine
{
    public static class Physics
    {
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance) => 0;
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
