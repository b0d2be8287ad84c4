/*
 * Spawns a prefab with a configured position, rotation and scale, optionally through Zenject so
 * that the new objects receive injection. When tracking is on, it records every Damageable in the
 * spawn, so that DespawnAllTrackedObjects can kill them all.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class Instantiator : MonoBehaviour
{
	public Vector3 position;

	public Vector3 eulerAngles;

	public bool trackNewObjects;
	public bool useLocalPosition;
	public bool useLocalEulerAngles;
	public GameObject objectPrefab;
	public bool instantiateUsingZenject = true;
	public Vector3 localScale = Vector3.one;

	[Inject] private DiContainer _diContainer;

	private HashSet<Damageable> instantiatedObjects = new HashSet<Damageable>();

	public void InstantiateObject()
	{
		GameObject instantiatedObject;

		if (instantiateUsingZenject)
		{
			instantiatedObject = _diContainer.InstantiatePrefab(objectPrefab);
		}
		else
		{
			instantiatedObject = Instantiate(objectPrefab);
		}

		if (useLocalPosition)
		{
			// When set, the spawn is placed at this object's world position and the position field
			// is ignored.
			instantiatedObject.transform.position = transform.position;
		}
		else
		{
			instantiatedObject.transform.position = position;
		}

		if (useLocalEulerAngles)
		{
			instantiatedObject.transform.localEulerAngles = eulerAngles;
		}
		else
		{
			instantiatedObject.transform.eulerAngles = eulerAngles;
		}

		instantiatedObject.transform.localScale = localScale;

		if (trackNewObjects)
		{
			// Passing true also collects Damageables on inactive children.
			Damageable[] damageableArray = instantiatedObject.GetComponentsInChildren<Damageable>(true);

			foreach (var damageable in damageableArray)
			{
				// Each Damageable removes itself from the set when its health reaches zero, so the
				// set holds only live ones.
				damageable.onHealthReachedZero.AddListener(delegate(Damageable damageableKilled, DamageData damageData)
				{
					instantiatedObjects.Remove(damageable);
				});

				instantiatedObjects.Add(damageable);
			}
		}
	}

	public void DespawnAllTrackedObjects()
	{
		// Works on a copy because ForceDeath can trigger onHealthReachedZero, whose listener
		// removes entries from the set. Damageables already dying are skipped so they aren't
		// killed twice.
		var list = new List<Damageable>(instantiatedObjects);

		for (int i = list.Count - 1; i >= 0; i--)
		{
			if (list[i].isDying == false)
			{
				list[i].ForceDeath();
			}
		}

		instantiatedObjects.Clear();
	}
}
