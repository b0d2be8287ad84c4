/*
 * Detects a gun bullet touching a missile, cancels the bullet's timeout coroutine, reports the hit
 * to its listener and then damages the missile.
 */
using UnityEngine;
using UnityEngine.Events;

public class DesktopGunBullet : MonoBehaviour
{
	public ProjectileObject projectile;

	public Coroutine killCoroutine;

	public UnityEvent<DesktopGunBullet> onHitTraget;

	private void OnTriggerEnter2D(Collider2D collision)
	{
		DesktopMissile missile = collision.GetComponent<DesktopMissile>();
		if (missile != null)
		{
			if (killCoroutine != null)
			{
				StopCoroutine(killCoroutine);
			}
			onHitTraget.Invoke(this);
			missile.GetHit();
		}
	}
}
