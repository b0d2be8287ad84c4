/*
 * Drives the boss fight's ring of orbs and its ending. StartFight builds one chain per star under
 * the rotator, made of a hidden dash granter, five hidden links and the star, and then starts the
 * AI runner. Public methods reshape the ring: distance setters spread each chain's links evenly
 * out to its star, TurnOnOrbs activates and spaces rotator children, and ReleaseStarFromRotator
 * and ReturnChains detach and reattach chains, which are tracked in _freeChains. Star colliders
 * come back through delayed tweens tagged "OrbDelay", and several methods kill those tweens.
 * FinishFight stops the coroutine started by StartRopeSequence, scatters the stars, and swaps in
 * the ruined stage under a white screen before the closing dialogue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using Random = System.Random;

public class CaptainTutorialFight : MonoBehaviour
{
    [SerializeField] MonoStateRunner _aiRunner;
    [SerializeField] SetSpawnPointCommand battleSpawnPoint;

    [SerializeField] Rotator orbsRotator;
    [SerializeField] Transform captainTutorial;
    [SerializeField] Transform captainTutorialMiddlePos;
    [SerializeField] Transform groundPosition;
    
    [SerializeField] AnimationCurve jumpCurve;
    
    [SerializeField] Transform rope;
    [SerializeField] Transform orbChainUnitPrefab;
    [SerializeField] Transform orbChainUnitDisappearPrefab;
    [SerializeField] DashAmmoPowerup passableDashGranterPrefab;

    [SerializeField] CaptainTutorialLaserAttack laserAttack;

    [SerializeField] StartDialogue _postFightDialogue;

    [SerializeField] CaptainTutorialBuilding _ruins;

    [SerializeField] AnimationSystem captainTutorialAnimationSystem;

    [SerializeField] Transform[] flyEyePositions;

    [SerializeField] CaptainTutorialStageFunctions stageFunctions;

    [SerializeField] GameObject[] burningPeople;

    [SerializeField] CaptainTutorialRopeController _ropeController;
    
    [SerializeField] AudioClip starAppearSFX;
    [SerializeField] AudioClip starSpeedUpSFX;
    [SerializeField] AudioClip drumrollSFX;
    [SerializeField] AudioClip jumpSFX;
    [SerializeField] AudioClip landSFX;
    [SerializeField] AudioClip explosionSFX;
    [SerializeField] AudioClip bigExplosionSFX;
    [SerializeField] AudioClip fireLoopSFX;
    
    [SerializeField] SpriteRenderer pinchGlow;

    [Inject] DiContainer _diContainer;
    [Inject] ScreenEffectsManager _screenEffectsManager;
    [Inject] PlayerCommands _playerCommands;
    [Inject] AudioManager _audioManager;
    
    public UnityEvent onFightStarted;
    public UnityEvent onFightFinishedAtWhiteScreen;
    public UnityEvent onRopeSequenceDone;
    
    public PlayerHitter[] stars;
    /// <summary>
    /// Each chains[i] holds the dash granter at index 0, five links at indices 1–5 and the star
    /// last. Index i matches stars[i] and chainParents[i].
    /// </summary>
    [HideInInspector] public List<List<Transform>> chains = new();
    
    /// <summary>
    /// Indices of chains detached by ReleaseStarFromRotator that ReturnChains has not yet
    /// reattached.
    /// </summary>
    HashSet<int> _freeChains = new();

    public Transform[] chainParents;

    public float defaultOrbsDistance = 1.35f;
    public float defaultOrbsRotateSpeed = 1.5f;
    
    Coroutine _ropeSequence;

    AudioManager.Channel _fireChannel;
    
    /// <summary>
    /// Holds the last distance written for any orb, so it follows the running SetOrbsDistance
    /// tweens step by step.
    /// </summary>
    public float currentOrbsDistance
    {
        get;
        private set;
    }
    
    public int amountOfOrbsActive
    {
        get;
        private set;
    }
    
    public bool isFightFinishing
    {
        get;
        private set;
    }
    
    [HideInInspector] public List<DashAmmoPowerup> dashGranters = new List<DashAmmoPowerup>();

    public void StartFight()
    {
        currentOrbsDistance = defaultOrbsDistance;
        _playerCommands.ResetPlayerLives();
        GetComponentInParent<Stage>().EnableResetBossButton(9, 14);
        
        // Passing true includes stars on inactive children, so every orb gets a chain even if it
        // is hidden now.
        stars = orbsRotator.GetComponentsInChildren<PlayerHitter>(true);
        chainParents = new Transform[stars.Length];
        
        for (int starIndex = 0; starIndex < stars.Length; starIndex++)
        {
            var chain = new List<Transform>();
            chains.Add(chain);
            var dashGranter = _diContainer.InstantiatePrefabForComponent<DashAmmoPowerup>(passableDashGranterPrefab);
            dashGranter.transform.SetParent(stars[starIndex].transform.parent);
            // The granter and the links start inactive at zero scale. Their positions come later
            // from SetOrbDistanceImmediate.
            dashGranter.transform.localScale = Vector3.zero;
            dashGranter.gameObject.SetActive(false);
            dashGranters.Add(dashGranter);
            chain.Add(dashGranter.transform);
            for (int chainLinkIndex = 0; chainLinkIndex < 5; chainLinkIndex++)
            {
                var chainLink = Instantiate(orbChainUnitPrefab, stars[starIndex].transform.parent);
                chainLink.gameObject.SetActive(false);
                chainLink.transform.localScale = Vector3.zero;
                chain.Add(chainLink);
            }
            // The star goes last, so chain[^1] is always the star elsewhere in this class.
            chain.Add(stars[starIndex].transform);

            chainParents[starIndex] = stars[starIndex].transform.parent;
        }
        
        _aiRunner.Run();
        battleSpawnPoint.SetSpawnPoint();
        onFightStarted.Invoke();
    }

    void OnDestroy()
    {
        StopFightTweens();
    }

    public List<Transform> ReleaseStarFromRotator(int index)
    {
        var chain = chains[index];
        foreach (var chainLink in chain)
        {
            // Unparenting every entry, including the granter and the star, keeps their world
            // positions but stops them turning with the rotator.
            chainLink.parent = null;
        }
        _freeChains.Add(index);
        return chain;
    }

    public void ReturnChains()
    {
        for (int chainIndex = 0; chainIndex < chains.Count; chainIndex++)
        {
            if (_freeChains.Contains(chainIndex))
            {
                var chain = chains[chainIndex];
                
                for (int chainLinkIndex = 0; chainLinkIndex < chain.Count; chainLinkIndex++)
                {
                    // Every entry except the star is hidden and replaced by a disappear effect
                    // whose alpha falls along the chain. For a 7-entry chain, entry 0 gets alpha 1
                    // − 1/7 ≈ 0.86 and entry 5 gets 1 − 6/7 ≈ 0.14.
                    if (chainLinkIndex < chain.Count - 1)
                    {
                        chain[chainLinkIndex].gameObject.SetActive(false);
                        var effect = Instantiate(orbChainUnitDisappearPrefab).GetComponent<ParticleSystem>();
                        var mainModule = effect.main;
                        var startColor = mainModule.startColor.color;
                        startColor.a = 1f * (1f - ((chainLinkIndex + 1) / (float)chain.Count));
                        mainModule.startColor = startColor;
                        effect.transform.position = chain[chainLinkIndex].position;
                    }
                    else
                    {
                        // The star stays active; only its "Sparks" particles are stopped.
                        chain[chainLinkIndex].Find("Sparks").GetComponent<ParticleSystem>().Stop();
                    }
                    
                    // Once the fight is finishing, entries are left unparented so they do not
                    // rejoin the rotator.
                    if (isFightFinishing == false)
                    {
                        chain[chainLinkIndex].parent = chainParents[chainIndex];
                    }
                }
                _freeChains.Remove(chainIndex);    
            }
        }
        // After any return, the ring goes back to the default distance and the star colliders stay
        // off for 1.5 s.
        SetOrbsDistanceImmediate(defaultOrbsDistance);
        DisablePlayerHitters(1.5f);
    }

    public void StopFightTweens()
    {
        DOTween.Kill(this);
    }

    public void SetOrbsDistance(float distance, float time)
    {
        for (int index = 0; index < stars.Length; index++)
        {
            var orb = stars[index];
            var iterator = index;
            // The getter reads the star's negated local x, because chains extend along negative x.
            // Copying index into iterator gives each tween's setter its own orb index.
            DOTween.To(() => -orb.transform.localPosition.x, value => SetOrbDistanceImmediate(iterator, value),
                distance, time).SetId(this);
        }
    }

    public void SetOrbsDistanceImmediate(float distance)
    {
        for (int index = 0; index < stars.Length; index++)
        {
            SetOrbDistanceImmediate(index, distance);
        }
    }

    void SetOrbDistanceImmediate(int orbIndex, float distance)
    {
        currentOrbsDistance = distance;
        
        var linkCount = chains[orbIndex].Count;
        // Entries 1 to the end are spaced evenly and entry 0 stays put. For example, with 7
        // entries and a distance of 1.35, the offset is 0.225, so link 1 sits at x = -0.225 and
        // the star at x = -1.35.
        var offset = distance / (linkCount - 1f);
        for (int index = 1; index < linkCount; index++)
        {
            chains[orbIndex][index].transform.localPosition = new Vector3(-offset * index, 0f);
        }
    }
    
    public void TurnOnOrbs(int amount)
    {
        DOTween.Kill("OrbDelay");
        
        // This uses integer division, so amount must be positive. For example, 3 orbs gives 120°
        // spacing and 7 gives 51°.
        var angle = 360 / amount;

        var amountLeft = amount;
        // Only the first `amount` rotator children are activated and rotated into place. Children
        // beyond that keep their current state.
        for (int childIndex = 0; childIndex < orbsRotator.transform.childCount; childIndex++)
        {
            if (amountLeft > 0)
            {
                var child = orbsRotator.transform.GetChild(childIndex);
                SetOrbDistanceImmediate(childIndex, currentOrbsDistance);
                child.gameObject.SetActive(true);
                child.transform.DOLocalRotate(new Vector3(0, 0, childIndex * angle), 0.75f).SetId(this);
                amountLeft--;
            }
        }
        
        // The appear sound plays only when the number of active orbs rises.
        if (amount > amountOfOrbsActive)
        {
            _audioManager.PlaySoundOneShot(starAppearSFX, 0.7f);
        }
        
        // With fewer than three orbs, the grace period before stars can hit is 0.5 s instead of 1
        // s.
        DisablePlayerHitters(amount < 3 ? 0.5f : 1f);
        
        amountOfOrbsActive = amount;
    }

    public void DisablePlayerHitters(float duration)
    {
        // Pending re-enables are killed first, so only the latest duration decides when the stars
        // turn back on.
        DOTween.Kill("OrbDelay");
        for (int orbIndex = 0; orbIndex < chains.Count; orbIndex++)
        {
            var chain = chains[orbIndex];
            // chain[^1] is the star, so this finds the star's collider even if it is inactive.
            Collider2D starCollider = chain[^1].GetComponentInChildren<Collider2D>(true);
            starCollider.enabled = false;
            DOTween.Sequence().AppendInterval(duration).AppendCallback(() => starCollider.enabled = true)
                .SetId("OrbDelay");
        }
    }

    public void ForceTurnOffOrbColliders()
    {
        if (orbsRotator != null)
        {
            for (int index = 0; index < orbsRotator.transform.childCount; index++)
            {
                orbsRotator.transform.GetChild(index).gameObject.GetComponentInChildren<Collider2D>(true).enabled = false;
            }    
        }
        
        // Killing the pending re-enables keeps the colliders off until some other call turns them
        // on.
        DOTween.Kill("OrbDelay");
    }
    
    public void EnterPinchMode()
    {
        // The glow pulses with no end until DOTween.Kill(this) removes it. _FinishFight then snaps
        // it to transparent.
        pinchGlow.DOFade(1f, 0.8f).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo).SetId(this);
    }
    
    public void FinishFight()
    {
        StartCoroutine(_FinishFight());
    }

    IEnumerator _FinishFight()
    {
        isFightFinishing = true;
        
        // This stops the rope sequence started by StartRopeSequence, so its lift callback does not
        // resume the fight during the ending.
        StopCoroutine(_ropeSequence);
        
        DOTween.Kill(this);
        DOTween.Kill("OrbDelay");
        // With the boss collider off and the player invincible, nothing can be hit for the rest of
        // the sequence.
        captainTutorial.GetComponentInChildren<Collider2D>().enabled = false;
        captainTutorial.GetComponentInChildren<ForceTransform>().enabled = false;
        _playerCommands.playerController.entity.properties.GetObjectOfType<Damageable>().isInvincible = true;
        SetOrbsDistanceImmediate(defaultOrbsDistance);
        
        foreach (var star in stars)
        {
            star.enabled = false;
            star.transform.SetParent(null);
            star.gameObject.GetComponent<Collider2D>().enabled = false;
            star.gameObject.GetComponent<ForceTransform>().enabled = false;
            var starRb = star.gameObject.AddComponent<Rigidbody2D>();
            // Each star is given a physics body and flung outward from the middle point at 5 units
            // per second.
            starRb.velocity = (star.transform.position - captainTutorialMiddlePos.position).normalized * 5f;
        }

        foreach (var orbChains in chains)
        {
            for (int index = 0; index < orbChains.Count; index++)
            {
                // Only the links between the granter and the star are hidden. Index 0 and the last
                // entry are left alone.
                if (index > 0 && index < orbChains.Count - 1)
                {
                    orbChains[index].gameObject.SetActive(false);
                }
            }
        }
        
        var lasersCoroutine = StartCoroutine(FireRandomLasers());

        // The rope swings to 20° before its Animator takes over. Random fake lasers fire during
        // that swing and the following 4.2 s.
        yield return rope.DORotate(new Vector3(0f, 0f, 20f), 0.5f).SetEase(Ease.OutSine).WaitForCompletion();
        rope.GetComponent<Animator>().enabled = true;
        yield return new WaitForSeconds(4.2f);
        
        _audioManager.PlaySoundOneShot(bigExplosionSFX, 0.7f);
        _audioManager.PlaySoundOneShot(explosionSFX, 0.7f);
        _screenEffectsManager.FadeIn(Color.white, 0f, 0f);
        StopCoroutine(lasersCoroutine);
        // Under the white screen, input moves to the UI map, and the boss, the rope, the burning
        // people, the buildings and the orbs are replaced by the ruined state.
        _playerCommands.SetPlayerInputMap("UI");
        captainTutorial.transform.SetParent(null);
        captainTutorial.transform.position = new Vector3(0f, -10f, 0f);
        captainTutorial.transform.eulerAngles = Vector3.zero;
        rope.gameObject.SetActive(false);

        // The fire loop starts silent and fades up to 0.5. FadeOutFireChannel fades it back down
        // and destroys it, and the null check there covers a fight that never reached this point.
        _fireChannel = _audioManager.CreateNewChannel(fireLoopSFX, true, true, false);
        _fireChannel.audioSource.volume = 0f;
        _fireChannel.audioSource.loop = true;
        _fireChannel.FadeVolume(0.5f, 5f);
        
        foreach (var burningPerson in burningPeople)
        {
            if (burningPerson != null)
            {
                burningPerson.SetActive(false);
            }
        }
        
        var buildingDestructables = GetComponentsInChildren<CaptainTutorialBuilding>();
        foreach (var buildingDestructable in buildingDestructables)
        {
            buildingDestructable.SetAsDestroyed();
        }
        
        _ruins.gameObject.SetActive(true);
        
        _playerCommands.TogglePlayerUILives(false);
        pinchGlow.DOFade(0f, 0f);
        onFightFinishedAtWhiteScreen.Invoke();
        _audioManager.StopMusic(4f);
        orbsRotator.gameObject.SetActive(false);
        foreach (PlayerHitter star in stars)
        {
            star.gameObject.SetActive(false);
        }
        yield return new WaitForSeconds(2f);
        
        // After 2 s the cutscene positions are set. The 3 s fade-out then finishes before the
        // reset button is removed and the dialogue starts.
        stageFunctions.PlaceLumiAndCtAtFinalCutscenePos();
        _screenEffectsManager.FadeOut(Color.white, 3f, 0f);
        yield return new WaitForSeconds(3f);
        GetComponentInParent<Stage>().DisableResetBossButton();
        GetComponentInParent<Stage>().GrantBossMasterAchievementIfEligible("TutorialMaster");
        _postFightDialogue.RunDialogue();
    }

    public void FadeOutFireChannel()
    {
        _fireChannel?.FadeVolume(0f, 2f, _fireChannel.Destroy);
    }
    
    IEnumerator FireRandomLasers()
    {
        // The gap between fake lasers is random, between 0.1 and 0.4 s. The loop runs until
        // _FinishFight stops it at the white screen.
        var random = new Random();
        while (true)
        {
            laserAttack.ShootFakeLaser();
            yield return new WaitForSeconds(0.1f + ((float) random.NextDouble() * 0.3f));
        }
    }
    
    public void StartRopeSequence()
    {
        _ropeSequence = StartCoroutine(_StartRopeSequence());
    }

    IEnumerator _StartRopeSequence()
    {
        // The boss cannot be hit during the spin-up, jump and lift. The lift's completion callback
        // clears this.
        captainTutorial.GetComponentInChildren<Hittable>().forceInvincible = true;
        var originalRotationSpeed = orbsRotator.rotationPerFrame.z;
        _audioManager.PlaySoundOneShot(starSpeedUpSFX, 0.7f);
        // The rotator's per-frame z rotation ramps to five times its starting value over 2 s
        // before the jump.
        yield return DOTween.To(() =>
            originalRotationSpeed, value => orbsRotator.rotationPerFrame.z = value,
                originalRotationSpeed * 5f, 2f).SetEase(Ease.OutSine).SetId(this).WaitForCompletion();

        captainTutorialAnimationSystem.SetAnimationByName("jump");
        ShinobiUtility.JumpObjectInArc(captainTutorial, 
            new Vector3(0f, groundPosition.position.y, 0f), 3f, 1f, jumpCurve);
        _audioManager.PlaySoundOneShot(jumpSFX, 0.7f);
        yield return new WaitForSeconds(1f);
        captainTutorialAnimationSystem.SetAnimationByName("laugh");
        _audioManager.PlaySoundOneShot(landSFX, 0.7f);
        _ropeController.LiftCaptainTutorial(() =>
        {
            captainTutorial.GetComponentInChildren<Hittable>().forceInvincible = false;
            _ropeController.StartSwingingLoop();
            onRopeSequenceDone.Invoke();
        });
    }

    void ReverseFlyingDirection(Transform spriteParent)
    {
        captainTutorialAnimationSystem.spriteRenderers[0].transform.localPosition = new Vector3(-0.5f, 0.5f, -1f);
        captainTutorialAnimationSystem.SetAnimationByName("jump");
        // The array has room for two eyes, so flyEyePositions may hold at most two transforms.
        var originalEyePos = new Vector3[2];
        for (int i = 0; i < flyEyePositions.Length; i++)
        {
            originalEyePos[i] = flyEyePositions[i].localPosition;
            // For 0.2 s each eye's local position is replaced: x becomes +0.1 for the first eye
            // and -0.1 for the second, y becomes 0, and the eye's previous local y is placed in z.
            // After that, the fly pose is restored.
            flyEyePositions[i].localPosition = 
                new Vector3(0.1f * (i == 0 ? 1f : -1f), 0f, flyEyePositions[i].localPosition.y);
        }

        DOTween.Sequence().AppendInterval(0.2f).AppendCallback(() =>
        {
            captainTutorialAnimationSystem.spriteRenderers[0].transform.localPosition = new Vector3(-1f, 0.3f, -1f);
            // The sprite parent's x scale becomes -1 if it was positive and 1 otherwise, which
            // mirrors the boss.
            spriteParent.localScale =
                new Vector3(spriteParent.localScale.x > 0f ? -1f : 1f, 1f, 1f);
            captainTutorialAnimationSystem.SetAnimationByName("fly");
            for (int i = 0; i < flyEyePositions.Length; i++)
            {
                flyEyePositions[i].localPosition = originalEyePos[i];
            }
        }).SetId(this);
    }
}
