using UnityEngine;

/// <summary>
///   Takes all the collider components from its children and generate a firewall from them
/// </summary>
public class CompositeFirewallGenerator : FirewallGenerator
{
    private BoxCollider2D[] _shapes;

    private void Awake()
    {
        // These are collected once. Colliders added later are not part of the shape.
        _shapes = GetComponentsInChildren<BoxCollider2D>();

        // Don't render the colliders, but still use them
        foreach (var shape in _shapes)
        {
            shape.GetComponent<SpriteRenderer>().enabled = false;
        }
    }

    /// <summary>
    /// A point counts only if a 0.25 × 0.25 square around it fits inside one collider's world-space
    /// bounding box. A square straddling two touching boxes is rejected.
    /// </summary>
    protected override bool ShapeSDF(Vector2 position)
    {
        foreach (var shape in _shapes)
        {
            // If all of the 4 corners of the tile are in one of the colliders, is okay, otherwise don't
            if (shape.bounds.Contains(position + new Vector2(0.125f, 0.125f)))
                if(shape.bounds.Contains(position + new Vector2(-0.125f, 0.125f)))
                    if(shape.bounds.Contains(position + new Vector2(0.125f, -0.125f)))
                        if (shape.bounds.Contains(position + new Vector2(-0.125f, -0.125f)))
                        {
                            return true;
                        }
        }

        return false;
    }
}
