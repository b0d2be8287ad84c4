// Stand-in for UnityEngine.Rigidbody2D: a body's settings and velocities are kept; nothing is simulated, its position is its transform's.
namespace UnityEngine
{
    [System.Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4,
        FreezePosition = 3,
        FreezeAll = 7
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool simulated { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float gravityScale { get; set; } = 1f;
        public float inertia { get; set; } = 1f;
        public Vector2 centerOfMass { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }

        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }

        /// <summary>The body's position is its transform's: nothing else moves it.</summary>
        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        /// <summary>The transform's angle about z, in degrees.</summary>
        public float rotation
        {
            get => transform.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        public void MovePosition(Vector2 position) => this.position = position;

        /// <summary>A force changes the kept velocity as one fixed step would; nothing moves the body.</summary>
        public void AddForce(Vector2 force)
        {
            if (isKinematic || mass <= 0f) return;
            velocity += force / mass * Time.fixedDeltaTime;
        }

        public void AddTorque(float torque)
        {
            if (isKinematic || inertia <= 0f || freezeRotation) return;
            angularVelocity += torque / inertia * Mathf.Rad2Deg * Time.fixedDeltaTime;
        }

        public void Sleep()
        {
            velocity = Vector2.zero;
            angularVelocity = 0f;
        }
    }
}
