using UnityEngine;

/// <summary>
/// Shared base for movement controllers. The gravity setters do nothing here.
/// </summary>
public class CharacterMovementControllerBase : MonoBehaviour
{
    [Header("Components")]
    public new Rigidbody2D rigidbody;
    public new Collider2D collider;
    public PlatformAttachable platformAttachable;

    public Vector2 velocity;
    /// <summary>
    /// Defaults to one, which leaves velocity unscaled.
    /// </summary>
    public Vector2 speedMultiplier { get; set; } = Vector2.one;

    public virtual Vector2 inputDirection { get; set; }

    /// <summary>
    /// The body's velocity with speedMultiplier undone on each axis where it is not zero, so a
    /// step that scales what it writes back does not scale it again.
    /// </summary>
    protected Vector2 GetUnscaledBodyVelocity()
    {
        Vector2 unscaled = rigidbody.velocity;
        if (speedMultiplier.x != 0f) unscaled.x /= speedMultiplier.x;
        if (speedMultiplier.y != 0f) unscaled.y /= speedMultiplier.y;
        return unscaled;
    }

    public virtual void SetGravityAsWeak()
    {
    }

    public virtual void SetGravityAsNormal()
    {
    }

    public virtual void SetGravityAsStrong()
    {
    }
}
