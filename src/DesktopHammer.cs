using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

/// <summary>
///   Controls the state
/// </summary>
public class DesktopHammer : MonoBehaviour
{
    /// <summary>
    ///   If this is true it means that the hammer can hit the desktop thus updating the game state
    /// </summary>
    public bool canHitDesktop { get; private set; }

    [SerializeField] private SpriteRenderer _spriteRenderer;

    [SerializeField] private Animator _spriteAnimator;

    [SerializeField] private DesktopBreakManager _desktopBreakManager;

    /// <summary>
    ///   Sent the position of the mouse on the screen if the desktop was hit by the hammer
    /// </summary>
    public UnityEvent<Vector2> onHitDesktop;

    [SerializeField] private GameObject _breakParticlesPrefab;

    [SerializeField] private PlaySoundMonoCommand _appearSFX;

    [SerializeField] private PlaySoundMonoCommand _breakSFX;

    private bool _wantsToHit;

    private bool _forceHit;

    public void EnterAnimation()
    {
        // The Animator stays off until the first hit turns it on. Leaving it off here means it
        // cannot override the tweened scale and rotation.
        _spriteAnimator.enabled = false;

        gameObject.SetActive(true);

        // Appear animation
        _spriteRenderer.transform.localScale = Vector3.zero;
        transform.eulerAngles = Vector3.zero;
        _spriteRenderer.transform.eulerAngles = Vector3.zero;

        _spriteRenderer.transform.DOScale(Vector3.one, 1.5f).SetEase(Ease.OutElastic).SetLink(gameObject);
        // SetRelative with WorldAxisAdd adds one full turn on top of the current angle.
        _spriteRenderer.transform.DORotate(new Vector3(0f, 0f, 360f), 1.5f, RotateMode.WorldAxisAdd)
            .SetEase(Ease.OutBack).SetRelative(true).SetLink(gameObject);

        _appearSFX.PlaySound();
    }

    public void ExitAnimation()
    {
        // The particles are a separate object, so they outlive the hammer when it is hidden on the
        // next line.
        var particles = Instantiate(_breakParticlesPrefab);
        particles.transform.position = transform.position;
        particles.transform.localScale = Vector3.one;

        // Make the hammer disappear
        gameObject.SetActive(false);

        _breakSFX.PlaySound();
    }

    public void ActivateHammerLoop()
    {
        StartCoroutine(HammerLoop());
    }

    /// <summary>
    ///   Updates the position of the hammer to follow the cursor
    /// </summary>
    private IEnumerator HammerLoop()
    {
        canHitDesktop = true;
        _wantsToHit = false;
        _forceHit = false;

        // Fix positioning
        transform.eulerAngles = Vector2.zero;
        transform.localScale = Vector2.one;

        while (!_desktopBreakManager.hasReachedNextGoal)
        {
            var cursorPos = Mouse.current.position.ReadValue();
            var position = Camera.main.ScreenToWorldPoint(cursorPos);
            // The cursor is 2D, so the converted point has the camera's depth. Keep the hammer's
            // own depth instead.
            position.z = transform.position.z;
            transform.position = position;

            // Holding the button starts a new hit each time the cooldown ends. A click made during
            // the cooldown is stored and replayed once it ends, even if the button has been
            // released.
            if (Mouse.current.leftButton.isPressed)
            {
                // If okay, hit the desktop
                if (canHitDesktop)
                {
                    StartCoroutine(HitDesktop());
                }
                // If not, set the player as willing to hit as soon as the desktop can be hit
                else if (Mouse.current.leftButton.wasPressedThisFrame)
                {
                    _wantsToHit = true;
                }
            }
            else if (_forceHit)
            {
                StartCoroutine(HitDesktop());
            }

            yield return null;
        }

        // This runs as soon as the goal is reached, even in the middle of a swing.
        ExitAnimation();
    }

    private IEnumerator HitDesktop()
    {
        // This is cleared at once so the loop cannot start a second swing on a later frame.
        canHitDesktop = false;
        _forceHit = false;

        _spriteAnimator.enabled = true;
        _spriteAnimator.Play("HammerHit");

        // The hit registers 0.133 s into the swing, and the next hit is allowed 0.2 s later.
        // Holding the button therefore hits about every 0.333 s.
        yield return new WaitForSeconds(0.133f);

        // If the goal was reached mid-swing, nothing is reported and canHitDesktop stays false.
        if (_desktopBreakManager.hasReachedNextGoal)
        {
            yield break;
        }

        // This reports where the cursor is at impact, not where the swing started.
        onHitDesktop.Invoke(Mouse.current.position.ReadValue());

        yield return new WaitForSeconds(0.2f);

        canHitDesktop = true;

        if (_wantsToHit)
        {
            _forceHit = true;
            _wantsToHit = false;
        }
    }
}
