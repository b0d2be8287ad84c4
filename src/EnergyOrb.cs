/*
 * Models an energy orb that sends suborbs flying to the player. OnClick spends one charge per
 * click, and the last charge makes the orb inactive. An inactive orb turns grey, stops its
 * particles, and shrinks and destroys itself after a 3-second delay. MoveSuborbsToPlayer releases
 * numberOfSuborbsOnCollect suborbs 0.05 seconds apart, each tweened on an arc that ends at the
 * player. timeUntilLastSuborbReachesTarget uses the same timing so callers can wait for the last
 * one to land. Suborbs still in flight are tracked in a set and destroyed along with the orb.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;
using Zenject;

/// <summary>
/// these orbs can be found by digging through terrain. after breaking it, it wll flee to the player shooting up in a random direction. it has a maximum
/// number of suborbs it can shoot out when clicked. after the available amount has reached its limit, it disables itself and will shrink slowly.
/// </summary>

public class EnergyOrb : MonoBehaviour
{
    /// <summary>
    /// OnClick ignores clicks at zero charges; SetAsInactive also forces this to zero.
    /// </summary>
    public int charges = 15;
    public Color inactiveColor;

    [Header("Suborbs")]
    public int numberOfSuborbsOnCollect = 0;
    public float subOrbMinimumStrength = 10f, subOrbMaximumStrength = 15f, subOrbFlyTime = 1f, subOrbAngleDirection = 30f;
    public AnimationCurve subOrbMoveCurve;

    [Header("Components")]
    [SerializeField] private SpriteRenderer[] _spriteRenderers;
    [SerializeField] private SelfDestruct _subOrbPrefab;
    [SerializeField] private ParticleSystem _trailparticle, _yellowGlowParticles;
    public UnityEvent onClick, onDepleted, onDestroy, onEnergyReachedTarget;

    [Inject] private PlayerInputController _player;

    /// <summary>
    /// Cached so each suborb's 0.05-second gap reuses one wait object.
    /// </summary>
    private WaitForSeconds _waitPerSuborb;

    /// <summary>
    /// Holds suborbs still in flight; each is removed when it arrives.
    /// </summary>
    private HashSet<SelfDestruct> _suborbs = new HashSet<SelfDestruct>();

    public bool isLocked { get; private set; } // when clicked, becomes locked from further clicking until it finishes releasing suborbs.

    /// <summary>
    /// For example, 10 suborbs with a fly time of 1 gives 1.5 s; the last one starts at 0.45 s and
    /// lands at 1.45 s.
    /// </summary>
    public float timeUntilLastSuborbReachesTarget => 0.05f * numberOfSuborbsOnCollect + subOrbFlyTime;

    private void Awake()
    {
        _waitPerSuborb = new WaitForSeconds(0.05f);
    }

    /// <summary>
    /// The null check skips suborbs that were already destroyed elsewhere.
    /// </summary>
    private void OnDestroy()
    {
        foreach (SelfDestruct suborb in _suborbs)
        {
            if (suborb != null)
                Destroy(suborb.gameObject);
        }
    }


    public void TurnOffGraphics()
    {
        _trailparticle.gameObject.SetActive(false);
        _yellowGlowParticles.gameObject.SetActive(false);

        foreach (SpriteRenderer spriteRenderer in _spriteRenderers)
            spriteRenderer.gameObject.SetActive(false);
    }

    public void OnClick()
    {
        if (charges == 0) return;
        charges--;

        // Reaching zero starts the inactive state while this click's suborbs still fly.
        if (charges == 0)
            SetAsInactive(true);

        StartCoroutine(MoveSuborbsToPlayer());

        onClick.Invoke();
    }

    public void SetAsInactive(bool invokeOnDepleted = true)
    {
        isLocked = true;
        foreach (SpriteRenderer spriteRenderer in _spriteRenderers)
            spriteRenderer.color = inactiveColor;
        charges = 0;
        _yellowGlowParticles.Stop();
        _trailparticle.Stop();

        if (invokeOnDepleted)
            onDepleted.Invoke();

        // The shrink starts after a 3-second delay and lasts 0.5 seconds; onDestroy fires after
        // Destroy has been requested.
        transform.DOScale(Vector3.zero, 0.5f).SetEase(Ease.InElastic).SetDelay(3f).SetLink(gameObject).OnComplete(() =>
        {
            Destroy(gameObject);
            onDestroy.Invoke();
        }); ;
    }

    public IEnumerator MoveSuborbsToPlayer()
    {
        for (int i = 0; i < numberOfSuborbsOnCollect; i++)
        {
            SelfDestruct suborb = Instantiate(_subOrbPrefab);
            suborb.transform.position = transform.position;
            _suborbs.Add(suborb);

            // The target is the parent of the player's sprite, jittered by up to 0.1 units on each
            // axis.
            Vector3 playerPos = _player.spriteRenderer.transform.parent.position;
            playerPos += new Vector3(Random.Range(-0.1f, 0.1f), Random.Range(-0.1f, 0.1f), 0); // add a randomness to the displacement

            // Points from the player toward the orb, so suborbs first head away from the player
            // before curving back.
            Vector2 orbDir = ((Vector2)(transform.position - playerPos)).normalized;
            orbDir = Vector2Extension.Rotate(orbDir, Random.Range(-subOrbAngleDirection, subOrbAngleDirection));

            // An outward point between the min and max strength from the orb; it bends the flight
            // path.
            Vector2 posAwayFromOrb = (Vector2)transform.position + (orbDir * Random.Range(subOrbMinimumStrength, subOrbMaximumStrength));

            DOTween.To(() => 0f, (lerpValue) =>
            {
                if (suborb == null || transform == null) return;

                // At t = 0 this is the orb's current position and at t = 1 it is playerPos; in
                // between it is pulled toward posAwayFromOrb, producing the arc.
                Vector2 pos = Vector2.Lerp(
                                    Vector2.Lerp(transform.position, posAwayFromOrb, lerpValue),
                                    playerPos, lerpValue);

                suborb.transform.position = pos;
            }, 1f, subOrbFlyTime).SetEase(subOrbMoveCurve).SetLink(suborb.gameObject).OnComplete(() =>
            {
                // Guards against the suborb or orb being destroyed during the flight; in that case
                // no arrival event fires.
                if (suborb == null || transform == null) return;

                var p = suborb.GetComponentInChildren<ParticleSystem>();
                p.Play();
                suborb.StartCounting();
                _suborbs.Remove(suborb);

                onEnergyReachedTarget.Invoke();
            });

            yield return _waitPerSuborb;
        }
    }


}
