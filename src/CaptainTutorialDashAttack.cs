/*
 * Runs a telegraphed horizontal dash for the boss. RunAttack picks the side the player is on,
 * spawns a warning indicator that points from near the middle point toward that side's attack
 * point, and subscribes to its events. The warning's ring countdown starts a shake coroutine, and
 * its completion snaps the boss to the attack point, moves the hit trigger, spawns debris, a
 * falling person and fading ghost sprites, then raises onAttackCompleted a frame later.
 * ForceCancelDash stops all of this and puts the boss back at its pre-shake x.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Zenject;

public class CaptainTutorialDashAttack : MonoBehaviour
{
    [SerializeField] WarningIndicator _warningIndicator;
    
    [SerializeField] Transform _leftAttackPoint;
    [SerializeField] Transform _rightAttackPoint;
    
    [SerializeField] Transform captainTutorial;
    [SerializeField] Transform captainTutorialMiddlePoint;

    [SerializeField] BoxCollider2D captainTutorialDashTrigger;

    [SerializeField] GameObject debrisEffect;
    
    [SerializeField] CaptainTutorialBuilding leftBuilding;
    [SerializeField] CaptainTutorialBuilding rightBuilding;
    
    [SerializeField] AnimationSystem captainTutorialAnimationSystem;

    [SerializeField] Sprite punchOvershootSprite;
    
    [SerializeField] AudioClip peopleFallingSFX;
    
    [Inject] DiContainer _diContainer;
    [Inject] PlayerInputController _player;
    [Inject] AudioManager _audioManager;
    
    public UnityEvent onAttackCompleted;
    
    public enum AttackDirection
    {
        left,
        right
    }

    /// <summary>
    /// Set in RunAttack and cleared only after OnWarningComplete's one-frame wait, so it spans the
    /// warning, the shake and the strike.
    /// </summary>
    public bool isAttackActive
    {
        get;
        private set;
    }

    AttackDirection _attackDirection;
    /// <summary>
    /// Written in RunAttack and written again when the shake starts, so ForceCancelDash restores
    /// the x the boss had before shaking.
    /// </summary>
    float _xBeforeAttack;
    
    Coroutine _attackAnimationPreperationCoroutine;
    
    public void RunAttack()
    {
        isAttackActive = true;
        // If the player and the boss share the same x, the dash goes right.
        _attackDirection = _player.transform.position.x < captainTutorial.position.x ? AttackDirection.left : AttackDirection.right;
        _xBeforeAttack = captainTutorial.position.x;
        
        var target = _attackDirection == AttackDirection.left ? _leftAttackPoint : _rightAttackPoint;
        // The warning starts 0.15 units off the middle point, away from the target. For a left
        // dash it is shifted +0.15 in x, and for a right dash -0.15.
        var origin = captainTutorialMiddlePoint.position + new Vector3(0.15f * (_attackDirection == AttackDirection.left ? 1f : -1f), 0f, 0f);
        var distance = Vector3.Distance(target.position, origin);

        _activeWarning = _diContainer.InstantiatePrefabForComponent<WarningIndicator>(_warningIndicator);
        _activeWarning.transform.position = origin;
        // The indicator is rotated -90° about z for a left dash and +90° for a right one, so it
        // points along the dash.
        _activeWarning.transform.eulerAngles = new Vector3(0, 0f, _attackDirection == AttackDirection.left ? -90f : 90f);
        _activeWarning.framesToHoldPlayerHitter = 1f;
        _activeWarning.ActivateWarning(distance);
        _activeWarning.onRingCountdown.AddListener(() =>
        {
            // The handle is kept so OnWarningComplete can end the shake before it moves the boss.
            _attackAnimationPreperationCoroutine = StartCoroutine(AttackPreperationAnimation());
        });
        
        _activeWarning.onComplete.AddListener(() =>
        {
            StartCoroutine(OnWarningComplete(target, distance));
        });
    }
    
    public void ForceCancelDash()
    {
        // Stops the shake and any pending strike. Destroying the indicator means its countdown and
        // completion listeners cannot fire after the cancel.
        StopAllCoroutines();
        if (_activeWarning != null)
        {
            Destroy(_activeWarning.gameObject);
        }
        if (isAttackActive)
        {
            captainTutorial.position = new Vector3(_xBeforeAttack, captainTutorial.position.y, captainTutorial.position.z);
        }
    }
    
    IEnumerator AttackPreperationAnimation()
    {
        var distance = 0f;
        _xBeforeAttack = captainTutorial.position.x;
        var direction = 1f;
        while (true)
        {
            if (Time.timeScale == 1f)
            {
                // On each frame where timeScale is exactly 1, the step grows by 0.005 and flips
                // sign. This gives offsets of -0.005, +0.005, -0.010, +0.010 and so on from the
                // start x, a shake that widens around the spot. If time is paused or slowed, the
                // shake freezes.
                distance += 0.005f;
                direction *= -1;
                captainTutorial.position = new Vector3(captainTutorial.position.x + distance * direction, captainTutorial.position.y, captainTutorial.position.z);
            }
            yield return null;    
        }
    }

    WarningIndicator _activeWarning;
    
    IEnumerator OnWarningComplete(Transform target, float distance)
    {
        StopCoroutine(_attackAnimationPreperationCoroutine);
        // The boss lands one unit short of the attack point, on the side toward the middle.
        var newPosition = new Vector3(target.position.x, captainTutorial.transform.position.y, captainTutorial.transform.position.z) + new Vector3(_attackDirection == AttackDirection.left ? 1f : -1f, 0f, 0f);
        captainTutorial.transform.position = newPosition;
        Camera.main!.GetComponent<CameraController>().ShakeScreen();
        // Centres the hit trigger on the dashed span: the attack point's x moved half the warning
        // distance back toward the middle of the arena.
        var collisionTriggerPosition = target.transform.position.x + (_attackDirection == AttackDirection.left ? 1f : -1f) * distance * 0.5f;
        captainTutorialDashTrigger.transform.position = new Vector3(collisionTriggerPosition, captainTutorialDashTrigger.transform.position.y, captainTutorialDashTrigger.transform.position.z);

        var debrisParticle = Instantiate(debrisEffect);
        debrisParticle.transform.position = newPosition;
        debrisParticle.transform.eulerAngles =
            new Vector3(0f, 0f, _attackDirection == AttackDirection.left ? -22.5f : 22.5f);
        
        var building = _attackDirection == AttackDirection.left ? leftBuilding : rightBuilding;
        // The falling-people sound plays only for the first person dropped from that building.
        if (building.peopleDropped == 0)
        {
            _audioManager.PlaySoundOneShot(peopleFallingSFX, 0.7f);
        }
        building.DropPerson();
        
        captainTutorialAnimationSystem.SetAnimationByName("punch_overshoot");
        // The sprite's pixel width divided by 64 gives its world width. For example, with a 128 px
        // sprite (2 units) and a distance of 7, the code makes floor(3.5) = 3 slots, spaced 7/3 ≈
        // 2.33 apart, and the loop creates 2 ghosts. If the distance is shorter than one width,
        // the loop creates none.
        var widthInCameraUnits = captainTutorialAnimationSystem.spriteRenderers[0].sprite.rect.width / 64f;
        var amountOfGhostClones = Mathf.Floor(distance / widthInCameraUnits);
        var ghostOffset = distance / amountOfGhostClones;
        var direction = _attackDirection == AttackDirection.left ? 1f : -1f;
        for (int i = 0; i < amountOfGhostClones - 1f; i++)
        {
            var spriteRenderer = new GameObject("Ghost clone").AddComponent<SpriteRenderer>();
            spriteRenderer.flipX = captainTutorialAnimationSystem.spriteRenderers[0].flipX;
            spriteRenderer.sprite = punchOvershootSprite;
            spriteRenderer.color = new Color(0f, 0.8f, 1f, 0.9f);
            // The delay falls from 0.5 s as i grows. With 3 slots, ghost 0 (at the boss) waits 0.5
            // s and ghost 1 waits 0.33 s, so ghosts further back toward the middle fade first.
            var effectDelay = (1f - (i / amountOfGhostClones)) * 0.5f;
            spriteRenderer.DOFade(0f, 0.1f).SetDelay(effectDelay).SetId(this);
            // During the 0.1 s fade, each ghost slides one unit further in the direction pointing
            // back toward the middle of the arena.
            spriteRenderer.transform.DOLocalMoveX(direction, 0.1f).SetDelay(effectDelay).SetRelative().SetId(this);
            spriteRenderer.transform.position = new Vector3(captainTutorial.transform.position.x + i * ghostOffset * direction, 
                captainTutorial.transform.position.y, 0f);
        }
        
        // Completion is reported on the next frame, after the trigger has been moved and the
        // effects spawned.
        yield return null;
        
        isAttackActive = false;
        onAttackCompleted.Invoke();
    }
    
    void OnDestroy()
    {
        // Kills every ghost tween tagged with this component so none keeps running after it is
        // destroyed.
        DOTween.Kill(this);
    }
}
