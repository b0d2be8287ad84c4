/*
 * Drives a boss head: its bite attack, its hat entrance, its hit reaction and the cycling of its
 * face frames. currentFrameIndex and currentFrame select one of normalFrames, and the setter
 * carries the old frame's visibility over to the new one. _ChangeFrames advances that index on a
 * timer and is started and stopped through StartChangingHeadFrames and StopChangingHeadFrames.
 * _ToggleUnhittable pauses that cycle, shows the hit frame and then the static frame, and restores
 * the earlier hittable state. The bite coroutine times its strike against the warning indicator's
 * total time.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class BootyHead : MonoBehaviour
{
    [SerializeField] private Transform[] mouths = null;
    [SerializeField] private WarningIndicator _biteAttackWarningIndicator = null;
    [SerializeField] private float biteAnticipationHeadHeight;
    [SerializeField] private Transform mainBody = null;
    [SerializeField] private PlayerHitter bitePlayerDamager = null;
    [SerializeField] private Transform mimaHat = null;
    [SerializeField] private Transform hatFlare = null;
    [SerializeField] private Collider2D _headCollider = null;
    [SerializeField] private PlaySoundMonoCommand hatChingSound = null;
    [SerializeField] private PlaySoundMonoCommand staticSFX = null;

    [Header("Frames")]
    [SerializeField] private GameObject[] normalFrames = null;
    [SerializeField] private GameObject staticFrame = null;
    [SerializeField] private GameObject hitFrame = null;
    public UnityEvent onBiteImpact;
    [Inject] private DiContainer _diContainer;
    private PlayerInputController _playerController;
    private int _currentFrameIndex;
    private GameObject _currentFrame;
    private Coroutine _changeFramesCoroutine;


    /// <summary>
    /// Hittability is the enabled flag of the head collider itself. Turning it off stops hits on
    /// that collider.
    /// </summary>
    public bool canHeadBeHit 
    {
        get 
        {
            return _headCollider.enabled;
        }
        set 
        {
            _headCollider.enabled = value;
        }
    }

    public int currentFrameIndex
    {
        get
        {
            return _currentFrameIndex;
        }
        // The old frame is hidden and the new one gets its old active state, so switching frames
        // never shows or hides the face by itself. The index is not range-checked, so it must stay
        // within normalFrames.
        set
        {
            bool isPreviousFrameActivated = currentFrame.activeSelf;
            currentFrame.SetActive(false);
            _currentFrameIndex = value;
            currentFrame.SetActive(isPreviousFrameActivated);
        }
    }

    public GameObject currentFrame
    {
        get
        {
            return normalFrames[_currentFrameIndex];
        }
    }


    private void Start()
    {
        currentFrameIndex = 0;
    }

    public void BiteAttack()
    {
        StartCoroutine(_BiteAttack());
    }

    /// <summary>
    /// The strike is timed to land when the warning ends. For example, with a totalWarningTime of 2
    /// the code waits 1.3 s, then rises for 0.7 s.
    /// </summary>
    private IEnumerator _BiteAttack()
    {
        float openTime = 0.5f;
        float anticipationTIme = 0.7f;
        mouths[0].DOLocalRotate(new Vector3(0,0,-60f), openTime).SetEase(Ease.OutSine);
        mouths[1].DOLocalRotate(new Vector3(0,0,60f), openTime).SetEase(Ease.OutSine);
        yield return new WaitForSeconds(_biteAttackWarningIndicator.totalWarningTime - anticipationTIme);

        var originalLocalPosition = mainBody.localPosition;
        mainBody.DOLocalMoveY(biteAnticipationHeadHeight, anticipationTIme).SetEase(Ease.OutSine);
        
        yield return new WaitForSeconds(anticipationTIme);

        // MoveOnLine is disabled during the plunge and the 3 s shake, then re-enabled before the
        // head returns to its original height.
        var moveOnLine = GetComponent<MoveOnLine>();
        moveOnLine.enabled = false;

        // The damager is active only for the 0.1 s drop to local Y -5, so only the downstroke can
        // hurt the player.
        bitePlayerDamager.gameObject.SetActive(true);
        var attackTime = 0.1f;
        var lineDistance = -5;
        mainBody.DOLocalMoveY(lineDistance, attackTime).SetEase(Ease.InSine);
        yield return new WaitForSeconds(attackTime);
        bitePlayerDamager.gameObject.SetActive(false);
        Camera.main.GetComponent<CameraController>().ShakeScreen();
        onBiteImpact.Invoke();

        var vibrator = gameObject.AddComponent<Vibrator>();
        vibrator.vibrationStrengh = new Vector2(0,0.3f);

        yield return new WaitForSeconds(3f);
        Destroy(vibrator);

        
        moveOnLine.enabled = true;
        mainBody.DOLocalMoveY(originalLocalPosition.y, 1f).SetEase(Ease.OutBack);
        mouths[0].DOLocalRotate(Vector3.zero, openTime).SetEase(Ease.OutSine);
        mouths[1].DOLocalRotate(Vector3.zero, openTime).SetEase(Ease.OutSine);
    }

    public void PlaceHat()
    {
        mimaHat.gameObject.SetActive(true);
        // After the 3 s descent, the flare spins 180° in 0.5 s while it scales up to 1 in 0.25 s
        // and back to 0 in 0.25 s.
        mimaHat.DOLocalMoveY(1.287f, 3).SetEase(Ease.OutSine).OnComplete(() => 
        {
            var flareAnimationTime = 0.5f;
            hatChingSound.PlaySound();
            hatFlare.DOLocalRotate(new Vector3(0,0,180), flareAnimationTime, RotateMode.LocalAxisAdd);
            hatFlare.DOScale(1, flareAnimationTime * 0.5f).OnComplete(() => 
            {
                hatFlare.DOScale(0, flareAnimationTime * 0.5f);
            });
        });
    }

    public void ToggleUnhittable() 
    {
        StartCoroutine(_ToggleUnhittable());
    }

    private IEnumerator _ToggleUnhittable()
    {
        // The player is resolved from the Zenject container on first use and cached.
        if (_playerController == null) 
        {
            _playerController = _diContainer.Resolve<PlayerInputController>();
        }

        // The sign faces the hit frame toward the player. For example, a player at x 3 and a head
        // at x 5 give -1, which mirrors the frame.
        var inputDirection = Mathf.Sign(_playerController.transform.position.x - transform.position.x);
        // The earlier flag is saved so that a head that was unhittable before the hit stays
        // unhittable afterwards.
        var canBeHitStateBeforeBeingHit = canHeadBeHit;
        canHeadBeHit = false;

        hitFrame.transform.localScale = new Vector3(inputDirection, hitFrame.transform.localScale.y, hitFrame.transform.localScale.z);
        hitFrame.SetActive(true);

        StopChangingHeadFrames();
        yield return new WaitForSeconds(0.3f);
        hitFrame.SetActive(false);
    
        ToggleStaticFrame(true);
        // A zero-length tween snaps the static frame to full height instead of waiting for
        // ToggleStaticFrame's 0.1 s grow.
        staticFrame.transform.DOScaleY(1, 0);
        yield return new WaitForSeconds(2);

        currentFrame.gameObject.SetActive(true);
        StartChangingHeadFrames();
        ToggleStaticFrame(false);
        if (canBeHitStateBeforeBeingHit) 
        {
            canHeadBeHit = true;
        }
    }

    public void StartChangingHeadFrames()
    {
        currentFrame.gameObject.SetActive(true);
        // The handle is stored so StopChangingHeadFrames can stop this loop.
        _changeFramesCoroutine = StartCoroutine(_ChangeFrames());
    }

    public void StopChangingHeadFrames() 
    {
        currentFrame.gameObject.SetActive(false);
        if (_changeFramesCoroutine != null) 
        {
            StopCoroutine(_changeFramesCoroutine);
            _changeFramesCoroutine = null;
        }
    }

    private IEnumerator _ChangeFrames()
    {
        var wait = new WaitForSeconds(5);
        while (true)
        {
            yield return wait;
            // Every 5 s the index wraps. With 3 frames it goes 0, 1, 2, 0.
            if (currentFrameIndex + 1 < normalFrames.Length)
            {
                currentFrameIndex++;
            }
            else 
            {
                currentFrameIndex = 0;
            }
        }
    }

    public void ToggleStaticFrame(bool isOn) 
    {
        staticFrame.SetActive(isOn);
        // The looped static sound runs only while the frame is shown.
        staticFrame.transform.DOScaleY(isOn ? 1 : 0, 0.1f).SetEase(Ease.OutSine);

        if (isOn)
        {
            staticSFX?.CreateChannelLooped();
        }
        else 
        {
            staticSFX?.DestroyChannel();
        }
    }
}
