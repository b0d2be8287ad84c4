/*
 * Controls a turret. It starts at zero scale; `Spawn` grows it with an elastic ease and starts its
 * particles, and `Despawn` shrinks it, stops its attacks and stops the particles.
 * `FollowPlayerXAxis` tweens toward the cursor's x using this component as the tween id. That lets
 * `StopAllAttacks` cancel the tween together with any running spin coroutine. `RunSpinAttack`
 * spreads a burst of shots evenly over both time and angle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class FirewallTurret : MonoBehaviour
{
    [Serializable]
    public class SpinAttackData
    {
        /// <summary>
        /// With the defaults, 16 shots over 2 seconds sweeping 720 degrees give 0.125 s and 45
        /// degrees between shots.
        /// </summary>
        public int shots = 16;
        public float rotateTime = 2f;
        public float angles = 360 * 2;
    }

    public SpinAttackData spinAttackData;
    
    [SerializeField]
    private ProjectileSpawner _projectileSpawner;
    [SerializeField]
    private DesktopBossPhase3Cursor _playerCursor;
    [SerializeField]
    private PlaySoundMonoCommand _shotSFX;

    private void Awake()
    {
        transform.localScale = Vector3.zero;
    }

    public void Spawn()
    {
        transform
            .DOScale(Vector3.one, 0.5f)
            .SetEase(Ease.OutElastic)
            .SetLink(gameObject);

        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
        {
            ps.Play();
        }
    }

    public void Despawn()
    {
        transform
            .DOScale(Vector3.zero, 0.5f)
            .SetEase(Ease.InBack)
            .SetLink(gameObject);

        StopAllAttacks();
        
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
        {
            ps.Stop();
        }
    }

    public void StopAllAttacks()
    {
        StopAllCoroutines();
        // Kills only tweens with this id, such as the follow tween. The scale tweens in `Spawn`
        // and `Despawn` have no id and keep running.
        DOTween.Kill(this);
    }

    public void FollowPlayerXAxis(float time)
    {
        // The target x is read once when the call is made, so the turret does not track later
        // cursor movement.
        transform
            .DOMoveX(_playerCursor.transform.position.x, time)
            .SetEase(Ease.InOutElastic)
            .SetLink(gameObject)
            .SetId(this);
    }

    public void RunSpinAttack()
    {
        StartCoroutine(_RunSpinAttack());
    }

    private IEnumerator _RunSpinAttack()
    {
        WaitForSeconds waitPerShot = new WaitForSeconds(spinAttackData.rotateTime / spinAttackData.shots);
        for (int i = 0; i < spinAttackData.shots; i++)
        {
            // Shots are skipped while the cursor cannot destroy bricks, but the sound and the wait
            // still run every step, so the attack always lasts `rotateTime`.
            if (_playerCursor.canDestroyBricks)
            {
                // Rewrites the angle of the spawner's first data entry before each shot. With the
                // defaults, shot i fires at i*45 degrees.
                _projectileSpawner.internalData[0].angleOffset = i * (spinAttackData.angles / spinAttackData.shots);
                _projectileSpawner.ShootUsingInternalData();
            }
            _shotSFX.PlaySound();
            yield return waitPerShot;
        }
    }
}
