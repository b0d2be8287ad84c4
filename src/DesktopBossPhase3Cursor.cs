/*
 * Makes a particle cursor follow the mouse and sweeps a circle cast along each frame's movement,
 * hitting any firewall bricks it touches. DesktopBossPhase3 sets health and canDestroyBricks
 * before Spawn. A hit costs one life and plays an explosion. It also grows a projectile-clearing
 * area and then either rebuilds the cursor from orbiting blobs, one per remaining life, or raises
 * onLivesDepleted. canDestroyBricks is both the brick switch and the marker that a hit sequence is
 * in progress.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Zenject;

/// <summary>
/// Represents cursor in desktop phase.
/// </summary>
public class DesktopBossPhase3Cursor : MonoBehaviour
{
    [SerializeField]
    private ParticleSystem _hitBrickParticles;

    [SerializeField]
    private ParticleSystem[] _mainParticles;

    [SerializeField]
    private ParticleSystem[] _deathExplosionParticles;

    [SerializeField]
    private GameObject _smallBlobPrefab;

    [SerializeField]
    private DesktopPhase3BulletDestroyer _bulletDestroyer;

    public bool isImmortal;

    [Header("SFX"), SerializeField]
    private PlaySoundMonoCommand[] _brickHitSFXs;

    [SerializeField]
    private PlaySoundMonoCommand _getHitSFX;

    // DI
    [Inject]
    private DebugMenu _debugMenu;

    public UnityEvent onLivesDepleted;

    public bool canDestroyBricks { get; set; }

    private Vector2 _lastCursorPos;
    private RaycastHit2D[] _results;

    /// <summary>
    /// How many lives cursor generally has.
    /// </summary>
    public int health { get; set; }

    private void Awake()
    {
        // Hits beyond 64 in one cast are not reported.
        _results = new RaycastHit2D[64];
    }

    /// <summary>
    /// Spawns in cursor.
    /// </summary>
    public void Spawn()
    {
        foreach (var particles in _mainParticles)
            particles.Play();

        _bulletDestroyer.gameObject.SetActive(false);
    }

    private void Update()
    {
        // update position
        Vector3 mousePos = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
        // The world point's z depends on the camera, so the cursor's own z is kept.
        mousePos.z = transform.position.z;

        transform.position = mousePos;

        Vector2 mousePos3 = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());

        if (canDestroyBricks)
        {
            Vector2 direction = mousePos3 - _lastCursorPos;
            // Casts a 0.2-radius circle from the current position along the movement since last
            // frame, as far as that movement; going from (0,0) to (1,0) casts from (1,0) one unit
            // toward +x.
            int count = Physics2D.CircleCastNonAlloc(mousePos3, 0.2f, direction.normalized, _results, direction.magnitude);

            for (int i = 0; i < count; i++)
            {
                // Colliders without a FirewallBrick give null and are skipped.
                var res = _results[i].collider.GetComponent<FirewallBrick>();
                res?.Hit();

                if (res != null)
                {
                    // FirewallBrick.Hit sets isDestroyed on the breaking hit, so particles mark
                    // that hit and a random sound plays for any other contact; the integer
                    // Random.Range excludes its maximum, so every clip can be chosen.
                    if (res.isDestroyed)
                    {
                        _hitBrickParticles.transform.position = res.transform.position;
                        _hitBrickParticles.Play();
                    }
                    else
                    {
                        _brickHitSFXs[Random.Range(0, _brickHitSFXs.Length)].PlaySound();
                    }
                }
            }
        }

        // Updated even while bricks can't be hit, so the first cast after recovery starts from the
        // latest position.
        _lastCursorPos = mousePos3;
    }

    public void GetHit()
    {
        StartCoroutine(_GetHit());
    }

    /// <summary>
    /// Runs when cursor gets hit.
    /// </summary>
    public IEnumerator _GetHit()
    {
        // canDestroyBricks stays false through the whole recovery, so further hits during it are
        // ignored.
        if (!canDestroyBricks || isImmortal || _debugMenu.isGodModeActive)
            yield break;

        canDestroyBricks = false;

        // update lives
        health--;

        _getHitSFX.PlaySound();
        
        // play explosion
        foreach(var particle in _deathExplosionParticles)
            particle.Play();

        // clear
        foreach (var particle in _mainParticles)
        {
            particle.Stop();
            particle.Clear();
        }

        Cursor.visible = true;

        // activate bullet destroyer
        _bulletDestroyer.gameObject.SetActive(true);
        _bulletDestroyer.transform.localScale = Vector3.zero;
        // Grows from 0 to 15 over 1 s; DesktopPhase3BulletDestroyer despawns projectiles it
        // touches.
        _bulletDestroyer.transform.DOScale(new Vector3(15f, 15f, 15f), 1f).SetEase(Ease.OutSine).SetLink(_bulletDestroyer.gameObject);

        if (health > 0)
        {
            // spawn in blobs
            List<GameObject> blobs = new List<GameObject>();
            for (int i = 0; i < health; i++)
            {
                var holder = new GameObject("holder");
                holder.transform.parent = transform;
                holder.transform.localPosition = Vector3.zero;

                var blob = Instantiate(_smallBlobPrefab, holder.transform);
                blob.transform.localPosition = new Vector3(0f, 0.75f, 0f);

                // Integer spacing: with health 4 the angles are 90, 180, 270 and 360 degrees.
                int angle = ((360 / health) * (i + 1));
                holder.transform.localEulerAngles = new Vector3(0f, 0f, angle);

                blobs.Add(blob);
            }

            yield return new WaitForSeconds(2f);

            // animate joining in blobs
            float time = 0.5f;
            foreach (var blob in blobs)
            {
                // Each blob falls back to the centre in 0.5 s, then destroys its holder.
                blob.transform.DOLocalMoveY(0f, time).SetEase(Ease.InElastic).SetLink(blob.gameObject).OnComplete(() => Destroy(blob.transform.parent.gameObject));
            }

            yield return new WaitForSeconds(time);

            // animate blinking
            bool toggle = true;
            // Twelve 0.125 s steps alternate the particle renderers and the system cursor; after
            // an even count, particles end shown and the system cursor hidden.
            for (int i = 0; i < 12; i++)
            {
                toggle = !toggle;

                Cursor.visible = !toggle;

                foreach (var particle in _mainParticles)
                    particle.GetComponent<ParticleSystemRenderer>().enabled = toggle;

                if (toggle)
                    foreach (var particle in _mainParticles)
                        particle.Play();

                yield return new WaitForSeconds(0.125f);
            }

            canDestroyBricks = true;
        }
        else
        {
            // start losing
            onLivesDepleted.Invoke();
        }

        // The lives-depleted branch never yields, so the destroyer is disabled in the same frame;
        // otherwise it stays for about 4 s (2 + 0.5 + 1.5).
        _bulletDestroyer.gameObject.SetActive(false);
    }
}
