/*
 * Forwards animation requests to an AnimationSystem. The Yarn SetAnimation command ignores its
 * parameters and plays the serialized animationName.
 */
using UnityEngine;
using Yarn.Unity;

public class InvokeSetAnimation : MonoBehaviour
{
	public string animationName;
	[SerializeField] private AnimationSystem _animationSystem;

	[YarnCommand("SetAnimation")]
	public void SetAnimationLocalName(string[] parameters)
	{
		_animationSystem.SetAnimationByName(animationName);
	}

	public void SetAnimationByName(string name)
	{
		_animationSystem.SetAnimationByName(name);
	}
}
