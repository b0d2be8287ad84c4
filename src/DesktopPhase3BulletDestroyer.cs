using UnityEngine;

/// <summary>
/// Component for desktop phase 3 bullet destroyer.
/// </summary>
public class DesktopPhase3BulletDestroyer : MonoBehaviour
{
    private void OnTriggerEnter2D(Collider2D collision)
    {
        // Only objects with a ProjectileObject are despawned, and each needs a Despawner.
        var proj = collision.GetComponent<ProjectileObject>();
        if (proj)
            proj.GetComponent<Despawner>().Despawn();
    }
}
