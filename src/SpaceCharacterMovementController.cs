/*
 * Moves a space character by speeding up and slowing down each axis on its own, toward a speed
 * cap. Each physics step, unless a dash is running, it reads the body velocity without the speed
 * multiplier, updates x and y with the same rules, and writes the result back scaled by
 * speedMultiplier.
 */
using UnityEngine;

public class SpaceCharacterMovementController : CharacterMovementControllerBase
{
    [Header("Settings")]
    public Settings settings;

    [System.Serializable]
    public class Settings
    {
        [Header("Memory Movement")]
        public float movementAcceleration;
        public float movementDeacceleration;
        public float movementDeaccelerationAfterMaximum;
        public float maximumMovementSpeed;
    }

    [SerializeField]
    private Dasher _dasher;

    private void FixedUpdate()
    {
        // While the dasher is dashing, the dash owns the rigidbody velocity, so this step does
        // nothing.
        if (_dasher == null || !_dasher.isDashing)
        {
            velocity = GetUnscaledBodyVelocity();
            velocity.x = GetAxisVelocity(velocity.x, inputDirection.x);
            velocity.y = GetAxisVelocity(velocity.y, inputDirection.y);

            rigidbody.velocity = velocity * speedMultiplier;
        }
    }

    private float GetAxisVelocity(float currentSpeed, float inputSpeed)
    {
        float acceleration = 0f;

        if (inputSpeed != 0f)
        {
            if (inputSpeed > 0f)
            {
                // Input only adds speed below the cap. A speed already at or above it gets no push
                // and is handled by the cap logic below.
                if (currentSpeed < settings.maximumMovementSpeed)
                {
                    acceleration += settings.movementAcceleration;
                }
            }
            else if (inputSpeed < 0f)
            {
                if (currentSpeed > -settings.maximumMovementSpeed)
                {
                    acceleration -= settings.movementAcceleration;
                }
            }

            // Acceleration is scaled by fixedDeltaTime, but the deceleration below is subtracted
            // in full each physics step.
            currentSpeed += acceleration * Time.fixedDeltaTime;
        }

        else
        {
            if (currentSpeed != 0f)
            {
                float sign = Mathf.Sign(currentSpeed);
                float deacceleration = sign * settings.movementDeacceleration;

                // If subtracting would cross zero, the speed snaps to 0 instead. Example: speed
                // 0.3 with a deceleration of 0.5 would give -0.2, so it becomes 0.
                if (Mathf.Sign(currentSpeed - deacceleration) == sign)
                {
                    currentSpeed -= deacceleration;
                }
                
                else
                {
                    currentSpeed = 0;
                }

                if (Mathf.Abs(currentSpeed) < 0.01f)
                {
                    currentSpeed = 0f;
                }
            }
        }

        float absSpeed = Mathf.Abs(currentSpeed);

        if (absSpeed > settings.maximumMovementSpeed)
        {
            // Above the cap, the speed drops by movementDeaccelerationAfterMaximum each step but
            // never below the cap. Example: with a cap of 5 and a drop of 1.5, a speed of 7
            // becomes 5.5, while 5.8 becomes exactly 5.
            if (Mathf.Abs(absSpeed - settings.movementDeaccelerationAfterMaximum) < settings.maximumMovementSpeed)
            {
                currentSpeed = settings.maximumMovementSpeed * Mathf.Sign(currentSpeed);
            }

            else
            {
                currentSpeed -= settings.movementDeaccelerationAfterMaximum * Mathf.Sign(currentSpeed);
            }
        }

        return currentSpeed;
    }
}
