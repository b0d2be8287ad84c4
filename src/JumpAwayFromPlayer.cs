/*
 * Holds serialized data with two points and routes JumpUsingInternalData to Jump with that data.
 */
using DG.Tweening;
using UnityEngine;
using Zenject;

public class JumpAwayFromPlayer : MonoBehaviour
{
	[SerializeField] private Data _internalData;

	[Inject] private PlayerInputController _player;

	public void JumpUsingInternalData()
	{
		Jump(_internalData);
	}

	public void Jump(Data data)
	{
	}

	[System.Serializable]
	public class Data
	{
		public Transform pointA;
		public Transform pointB;
	}
}
