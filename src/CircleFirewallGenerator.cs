using UnityEngine;

/// <summary>
///   Generates a circle shaped the same as a collider or such
/// </summary>
public class CircleFirewallGenerator : FirewallGenerator
{
    [Header("Circle settings")]
    public float radius = 5f;

    protected override bool ShapeSDF(Vector2 position)
    {
        // Comparing squared lengths avoids a square root. With radius 5, a point is inside when
        // the value is 25 or less.
        return (position - (Vector2)transform.localPosition).sqrMagnitude <= radius * radius;
    }
}
