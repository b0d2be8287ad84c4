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
