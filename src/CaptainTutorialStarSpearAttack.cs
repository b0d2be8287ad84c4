/*
 * Runs a multi-throw star attack for a tutorial boss fight. RunAttack arms a one-shot listener on
 * the rope controller's swing-complete event, and when it fires, a coroutine throws one star per
 * active orb, swinging to the opposite side before each throw. Each throw releases a star chain
 * and shows a warning indicator between the boss and the player's ground position. After the
 * warning it lays the chain out as a spear toward that point. CleanUpAttack unwinds whatever stage
 * was reached: pending listener, chains, coroutines, tweens tagged with this and live warning
 * indicators.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class CaptainTutorialStarSpearAttack : MonoBehaviour
{
    [SerializeField]
    private Transform _groundPoint;
    [SerializeField]
    private Transform _captainTutorial;
    [SerializeField]
    private AnimationSystem _captainTutorialAnimationSystem;
    [SerializeField]
    private CaptainTutorialFight _captainTutorialFight;
    [SerializeField]
    private CaptainTutorialRopeController _ropeController;
    [SerializeField]
    private WarningIndicator _warningIndicatorPrefab;
    [SerializeField]
    private AudioClip _shootSFX;
    [SerializeField]
    private AudioClip _starReturnSFX;
    [SerializeField]
    private AudioClip _warningSFX;
    [SerializeField]
    private AudioClip _warningSpawnSFX;
    [Inject]
    private PlayerInputController _player;
    [Inject]
    private AudioManager _audioManager;

    /// <summary>
    /// Raised when the throw loop finishes; CleanUpAttack stops the coroutine first, so an
    /// interrupted run never raises it.
    /// </summary>
    public UnityEvent onComplete;

    public float waitTimeBeforeRingAppears = 0.5f;
    public float ringWarningTime = 1f;

    /// <summary>
    /// Lets CleanUpAttack unsubscribe only while _RunAttack is still waiting on the swing.
    /// </summary>
    private bool _isListeningToSwingComplete;
    /// <summary>
    /// Set by a throw so the next run returns the chains first and clears it.
    /// </summary>
    private bool _starsHaveBeenShot;
    /// <summary>
    /// Live indicators; each removes itself on completion, and CleanUpAttack destroys any left.
    /// </summary>
    private HashSet<WarningIndicator> _warningIndicators = new HashSet<WarningIndicator>();

    public void RunAttack()
    {
        // The attack waits for the current swing to finish instead of starting immediately.
        _ropeController.onSwingComplete.AddListener(_RunAttack);
        _isListeningToSwingComplete = true;
    }

    private void _RunAttack()
    {
        // Unsubscribing here makes the listener fire once per RunAttack call.
        _ropeController.onSwingComplete.RemoveListener(_RunAttack);
        _isListeningToSwingComplete = false;
        StartCoroutine(_RunAttackCoroutine());
    }

    private IEnumerator _RunAttackCoroutine()
    {
        _ropeController.StopLooping();
        if (_starsHaveBeenShot)
        {
            _captainTutorialFight.ReturnChains();
            _audioManager.PlaySoundOneShot(_starReturnSFX, 0.7f);
            _starsHaveBeenShot = false;
        }

        for (int i = 0; i < _captainTutorialFight.amountOfOrbsActive; i++)
        {
            // Both steps are yielded, so swing and throw run strictly one after another for each
            // orb.
            yield return _ropeController.MoveToOppositeDirection(true);
            yield return ShootAtPlayer(i);
        }

        onComplete.Invoke();
    }

    public void CleanUpAttack()
    {
        if (_isListeningToSwingComplete)
            _ropeController.onSwingComplete.RemoveListener(_RunAttack);

        _captainTutorialFight.ReturnChains();
        
        StopAllCoroutines();
        DOTween.Kill(this);
        foreach(var warning in _warningIndicators)
        {
            Destroy(warning.gameObject);
        }
        _warningIndicators.Clear();
    }

    private IEnumerator ShootAtPlayer(int starIndex)
    {
        // The star is held 2.9 units above the boss; the target keeps the player's x and z but
        // sits at ground height.
        var starPreparePos = _captainTutorial.position + new Vector3(0, 2.9f, 0);
        var targetPosition = new Vector3(_player.transform.position.x, _groundPoint.transform.position.y, _player.transform.position.z);
        var starChain = _captainTutorialFight.ReleaseStarFromRotator(starIndex);
        // The last chain element is the star itself; the others are links hidden until the spear
        // forms.
        starChain[^1].DOMove(starPreparePos, 0.25f).SetLink(starChain[^1].gameObject);

        for (int i = 0; i < starChain.Count - 1; i++)
        {
            starChain[i].gameObject.SetActive(false);
        }

        starChain[^1].Find("Sparks").GetComponent<ParticleSystem>().Stop();
        // Example: player x 5 and boss x 2 give "Right", so prepareThrowStarRight and later
        // throwStarRight play.
        string throwDirectionString = _player.transform.position.x > _captainTutorial.transform.position.x ? "Right" : "Left";
        _captainTutorialAnimationSystem.SetAnimationByName("prepareThrowStar" + throwDirectionString);
        var warningIndicator = Instantiate(_warningIndicatorPrefab);
        warningIndicator.framesToHoldPlayerHitter = 1;
        warningIndicator.waitTimeBeforeRingAppears = waitTimeBeforeRingAppears;
        warningIndicator.ringWarningTime = ringWarningTime;
        _warningIndicators.Add(warningIndicator);

        warningIndicator.onComplete.AddListener(() =>
        {
            if (_warningIndicators.Contains(warningIndicator))
                _warningIndicators.Remove(warningIndicator);
        });
        warningIndicator.ActivateWarningAtPoints(starPreparePos, targetPosition);
        
        // The spawn sound plays at once, and the warning sound after warningEnterTime plus the
        // ring delay; the id lets CleanUpAttack kill it.
        DOTween.Sequence().AppendCallback(() =>
        {
            _audioManager.PlaySoundOneShot(_warningSpawnSFX, 0.7f);
        }).AppendInterval(warningIndicator.warningEnterTime + waitTimeBeforeRingAppears).AppendCallback(() =>
        {
            _audioManager.PlaySoundOneShot(_warningSFX, 0.7f);
        }).SetId(this).SetLink(gameObject);
        yield return new WaitForSeconds(warningIndicator.totalWarningTime);

        _captainTutorialAnimationSystem.SetAnimationByName("throwStar" + throwDirectionString);
        _audioManager.PlaySoundOneShot(_shootSFX, 0.7f);
        _starsHaveBeenShot = true;
        CreateStarSpear(starChain, starPreparePos, targetPosition);
        Camera.main.GetComponent<CameraController>().ShakeScreen();
        yield return _ropeController.KnockBackUp();
    }

    private void CreateStarSpear(List<Transform> starChain, Vector3 starPreparePos, Vector3 targetPosition)
    {
        // The spear runs from the midpoint of hold point and target to the target, element i at
        // fraction i/(Count-1); with 5 elements that is 0, 0.25, 0.5, 0.75 and 1.
        var center = Vector3.Lerp(starPreparePos, targetPosition, 0.5f);
        for (int i = 0; i < starChain.Count; i++)
        {
            starChain[i].gameObject.SetActive(true);
            // Only links are reset to unit scale; the star keeps its own.
            if (i < starChain.Count - 1)
                starChain[i].localScale = Vector3.one;
            starChain[i].position = Vector3.Lerp(center, targetPosition, (float)i / (starChain.Count - 1));
        }

        starChain[^1].Find("Sparks").GetComponent<ParticleSystem>().Play();
    }
}
