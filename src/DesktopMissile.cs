/*
 * Represents one enemy missile with a hit counter. Enabling it resets its health and starts a
 * looping trail pulse. Touching the player's collider raises onHitPlayer, and each GetHit lowers
 * health, raising onDestroy when health reaches zero.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class DesktopMissile : MonoBehaviour
{
	public int maxHealth = 3;

	public Transform trail;

	public ParticleSystem smoke;

	public UnityEvent<DesktopMissile> onHitPlayer;

	public UnityEvent<DesktopMissile> onDestroy;

	public ProjectileObject projectileObject;

	private int _health;

	public void OnEnable()
	{
		_health = maxHealth;
		// The tween uses this component as its id so that OnDisable can kill it when the missile
		// goes back to the pool.
		trail.transform.DOScaleY(1.5f, 0.5f).SetLoops(-1, LoopType.Yoyo).SetLink(base.transform.gameObject)
			.SetId(this);
	}

	private void OnDisable()
	{
		DOTween.Kill(this);
		smoke.Clear();
	}

	private void OnTriggerEnter2D(Collider2D collision)
	{
		if (collision.GetComponent<DesktopBulletDestroyer>() != null)
		{
			onHitPlayer.Invoke(this);
		}
	}

	public void GetHit()
	{
		_health--;
		// The test uses equality, so onDestroy fires once, on the hit that reaches zero; later
		// hits push health below zero without firing again.
		if (_health == 0)
		{
			onDestroy.Invoke(this);
		}
	}
}
