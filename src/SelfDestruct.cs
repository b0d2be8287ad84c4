/*
 * Waits delay seconds after StartCounting, which Start calls when startCountingOnStart is set. It
 * then despawns through the Despawner if one is assigned, otherwise it destroys the object.
 */
using System.Collections;
using UnityEngine;

public class SelfDestruct : MonoBehaviour
{
	public Despawner despawner;

	public float delay = 1f;

	public bool startCountingOnStart = true;

	private void Start()
	{
		if (startCountingOnStart)
		{
			StartCounting();
		}
	}

	public void StartCounting()
	{
		StartCoroutine(_Wait());
	}

	private IEnumerator _Wait()
	{
		yield return new WaitForSeconds(delay);
		if (despawner != null)
		{
			despawner.Despawn();
		}
		else
		{
			Object.Destroy(base.gameObject);
		}
	}
}
