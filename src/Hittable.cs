/*
 * Acts as a target for a Hitter. Each hit raises onHit, and for attacks, or plain hits when
 * enabled, starts a short invulnerability in which canBeHit is false and the sprites blink.
 * wasAttackedThisFrame is true only for the frame of an attack, and forceInvincible holds canBeHit
 * false regardless of the cooldown.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public class Hittable : MonoBehaviour
{
    /// <summary>
    /// Hitter reads this to pick the bounce normal: the contact normal, none (bounce away from this
    /// object's center), or constantVector normalized.
    /// </summary>
    public enum BounceDirection
    {
        awayFromSurfaceNormal,
        awayFromCenter,
        constantVector
    }
    public bool attackable = true;
    public float invurnerabilityCooldown = 0.2f;
    public float timeStopOnHit = 0.1f;
    public bool canBeHit { get; private set; }  = true;
    public float bounceMultiplier = 15f;
    public bool touchHittable = true;
    public float bounceAngleOffset;
    public Vector2 constantVector;
    public BounceDirection bounceDirection;
    public bool playAttackSoundOnAttack = true;
    public bool applyCooldownForNonAttackable;
    public AudioClip onHitSound;
    public SpriteRenderer[] spriteRenderers;
    public UnityEvent onHit;
    public UnityEvent onHitComplete;
    public PassThroughDashCollisionHandler passThroughDashHandler { get; private set; }
    private Coroutine invurenabiltiyEfffectCoroutine;
    private Coroutine invurenabiltiyCoroutine;

    private void Awake()
    {
        passThroughDashHandler = GetComponent<PassThroughDashCollisionHandler>();
    }

    public void GetHit()
    {
        onHit.Invoke();
        // Coroutines cannot start on an inactive object, so no cooldown is applied then; the same
        // holds in GetAttacked.
        if (applyCooldownForNonAttackable && isActiveAndEnabled)
        {
            invurenabiltiyCoroutine = StartCoroutine(_ApplyInvincibility(false));
        }
    }

    public void GetAttacked()
    {
        onHit.Invoke();
        if (isActiveAndEnabled)
        {
            invurenabiltiyCoroutine = StartCoroutine(_ApplyInvincibility(true));
        }
    }

    public float BounceMultiplier
    {
        get { return bounceMultiplier; }
        set { bounceMultiplier = value; }
    }

    public float BounceAngleOffset
    {
        get { return bounceAngleOffset; }
        set { bounceAngleOffset = value; }
    }

    private IEnumerator _ApplyInvincibility(bool attacked)
    {
        canBeHit = false;
        if (attacked) wasAttackedThisFrame = true;
        // yield return null resumes on the next frame, so the flag stays true for the rest of this
        // frame.
        StartCoroutine(SetWasAttackedThisFrameToFalseAfterOneFrame());
        invurenabiltiyEfffectCoroutine = StartCoroutine(InvurenabilityEffect());
        // WaitForSeconds counts scaled time.
        yield return new WaitForSeconds(invurnerabilityCooldown);
        StopInvincibility();
    }

    private IEnumerator SetWasAttackedThisFrameToFalseAfterOneFrame()
    {
        yield return null;
        wasAttackedThisFrame = false;
    }

    private void StopInvincibility()
    {
        if (invurenabiltiyEfffectCoroutine != null)
        {
            StopCoroutine(invurenabiltiyEfffectCoroutine);
        }
        SetSpriteRenderesOpacity(1f);
        // A forced invincibility keeps canBeHit false after the cooldown ends.
        if (!forceInvincible)
        {
            canBeHit = true;
        }
        invurenabiltiyCoroutine = null;
        invurenabiltiyEfffectCoroutine = null;
    }

    public void InvokeHitComplete()
    {
        onHitComplete.Invoke();
    }

    private IEnumerator InvurenabilityEffect()
    {
        // Alternates between 15% and full opacity every 0.1 s until StopInvincibility stops it.
        WaitForSeconds delay = new WaitForSeconds(0.1f);
        while (true)
        {
            SetSpriteRenderesOpacity(0.15f);
            yield return delay;
            SetSpriteRenderesOpacity(1f);
            yield return delay;
        }
    }

    private void SetSpriteRenderesOpacity(float opacity)
    {
        foreach (SpriteRenderer renderer in spriteRenderers)
        {
            // Only alpha changes; each renderer keeps its tint.
            renderer.color = new Color(renderer.color.r, renderer.color.g, renderer.color.b, opacity);
        }
    }

    private bool _forceInvincible;
    public bool forceInvincible
    {
        get { return _forceInvincible; }
        set
        {
            _forceInvincible = value;
            // Clearing the flag while hits are blocked ends the invulnerability at once; setting
            // it blocks hits immediately.
            if (!_forceInvincible && canBeHit == false)
            {
                StopInvincibility();
                if (invurenabiltiyCoroutine != null)
                {
                    StopCoroutine(invurenabiltiyCoroutine);
                }
            }
            if (_forceInvincible)
            {
                canBeHit = false;
            }
        }
    }

    public bool wasAttackedThisFrame { get; private set; }
}
