/*
 * Drives the large boss sprite on the desktop. Scripted coroutines play named Animator states on
 * fixed timers, and the public methods that take no arguments serve as animation-event hooks that
 * play sounds, flip the sprite, break the desktop or hide the taskbar masks.
 * PlayHitDesktopAnimation runs for 4.5 seconds in total and calls its callback at the smash, but
 * only while the break manager has not reached its next goal. The looped static channel opened by
 * TwistedStartAnimationEvent stays open until TwistedStopAnimationEvent destroys it.
 */
using System;
using System.Collections;
using UnityEngine;
using Zenject;

public class DesktopBigLumi : MonoBehaviour
{
	[SerializeField]
	private Animator _spriteAnimator;

	[SerializeField]
	private SpriteRenderer _spriteRenderer;

	[SerializeField]
	private DesktopBreakManager _desktopBreakManager;

	[SerializeField]
	private Vibrator _vibrator;

	[SerializeField]
	private ParticleSystem[] _finalAttackFlares;

	[Header("SFX")]
	[SerializeField]
	private PlaySoundMonoCommand _handGrabSFX;

	[SerializeField]
	private PlaySoundMonoCommand _armWooshSFX;

	[SerializeField]
	private PlaySoundMonoCommand _hitTaskbarSFX;

	[SerializeField]
	private PlaySoundMonoCommand _finalFlareSFX;

	[SerializeField]
	private PlaySoundMonoCommand _staticSFX;

	[Inject]
	private VirtualDesktopManager _virtualDesktopManager;

	public IEnumerator PlayHitDesktopAnimation(Action onSmash)
	{
		yield return new WaitForSeconds(2f);
		_spriteAnimator.Play("Prepare attack");
		yield return new WaitForSeconds(0.5f);
		_spriteAnimator.Play("Smash taskbar");
		if (!_desktopBreakManager.hasReachedNextGoal)
		{
			onSmash();
		}
		// The vibrator shifts its transform while enabled, so the position is saved here and
		// restored after half a second to leave the sprite where it started.
		Vector3 vibratorOriginalPos = _vibrator.transform.position;
		_vibrator.enabled = true;
		yield return new WaitForSeconds(0.5f);
		_vibrator.enabled = false;
		_vibrator.transform.position = vibratorOriginalPos;
		yield return new WaitForSeconds(1.5f);
		_spriteAnimator.Play("Smash to hold");
	}

	public void PlayHoldEnergyAnimation()
	{
		_spriteAnimator.Play("Hold energy");
	}

	public IEnumerator PlayFinalHitAnimation()
	{
		_spriteAnimator.Play("Final attack");
		// The 2.633 second wait delays the taskbar hit sound until that point in the "Final
		// attack" clip.
		yield return new WaitForSeconds(2.633f);
		_hitTaskbarSFX.PlaySound();
	}

	public void FinalAttackFlare()
	{
		foreach (ParticleSystem particleSystem in _finalAttackFlares)
		{
			particleSystem.Play();
		}
		_finalFlareSFX.PlaySound();
	}

	public void Flip()
	{
		// Negating x mirrors the sprite horizontally on each call, so two calls restore the
		// original facing.
		base.transform.localScale = new Vector3(0f - base.transform.localScale.x, base.transform.localScale.y, base.transform.localScale.z);
	}

	public void FlipAndPlaySound()
	{
		base.transform.localScale = new Vector3(0f - base.transform.localScale.x, base.transform.localScale.y, base.transform.localScale.z);
		_armWooshSFX.PlaySound();
	}

	public void Flip(bool flip)
	{
		// Unlike the toggling overload, this sets an absolute x scale of -1 or 1 and discards any
		// other x magnitude.
		base.transform.localScale = new Vector3(flip ? (-1) : 1, base.transform.localScale.y, base.transform.localScale.z);
		_armWooshSFX.PlaySound();
	}

	public void HitDesktop()
	{
		_desktopBreakManager.DestroyMultipleRandomPoints();
	}

	public void TurnOffTaskbarMasks()
	{
		_virtualDesktopManager.taskbarSpritemaskEnabled = false;
		_handGrabSFX.PlaySound();
	}

	public void ArmWooshAnimationEvent()
	{
		_armWooshSFX.PlaySound();
	}

	public void HitTaskbarAnimationEvent()
	{
		_hitTaskbarSFX.PlaySound();
	}

	public void TwistedStartAnimationEvent()
	{
		_staticSFX.CreateChannelLooped();
	}

	public void TwistedStopAnimationEvent()
	{
		_staticSFX.DestroyChannel();
	}
}
