/*
 * Drives a high-striker minigame. Awake scales segment weights to fractions of the tower, stacks
 * one visual segment per weight with a jackpot segment on top, and starts looping hue and
 * chaser-light tweens. While playing, Update records the player's greatest height above the floor.
 * A player collision turns that height into a fraction of the tower and picks the segment it lands
 * in. Unless that is the lowest segment, Shoot raises the moving part with the camera following,
 * lights bulbs as it passes, celebrates a jackpot, fires the segment's coins and finally raises
 * onExitStrikerMachine.
 */
using System;
using System.Collections;
using DG.Tweening;
using Kirurobo;
using UnityEngine;
using Cinemachine;
using UnityEngine.Events;
using Zenject;

public class HighStrikerMachine : MonoBehaviour
{
    /// <summary>
    /// Cleared once a hit starts the rise, so further collisions are ignored until StartPlaying
    /// sets it again.
    /// </summary>
    public bool listenToPlayerHit { get; set; } = true;
    public AnimationCurve velocityToPercentCurve;
    public float maximumVelocity;
    public float height = 10f;
    /// <summary>
    /// Update tracks height only while this is true; Shoot clears it at its very end.
    /// </summary>
    public bool isPlaying { get; private set; }
    public SegmentData[] segmentsData;
    public SegmentData jackpotSegmentData;

    [Header("Components"), SerializeField]
    private Transform movingPart;
    [SerializeField]
    private CinemachineVirtualCamera virtualCamera;
    [SerializeField]
    private GameObject coinPrefab;
    [SerializeField]
    private GameObject LargeCoinPrefab;
    [SerializeField]
    private Transform[] coinCannons;
    [SerializeField]
    private ParticleSystem[] riseParticles;
    [SerializeField]
    private ParticleSystem coinExplosionParticle;
    [SerializeField]
    private Transform cameraFollowTarget;
    [SerializeField]
    private HighStrikerSegment segmentPrefab;
    [SerializeField]
    private Transform floor;
    [SerializeField]
    private Transform  spawnPosition;
    [SerializeField]
    private SpriteRenderer mainLightQuad;
    [SerializeField]
    private Transform leftFrame;
    [SerializeField]
    private Transform rightFrame;
    [SerializeField]
    private AudioClip riseSFX;
    [SerializeField]
    private AudioClip jackpotSFX;
    [SerializeField]
    private AudioClip bellSFX;
    [SerializeField]
    private AudioClip coinSpawnSFX;
    [SerializeField]
    private AudioClip fireworkExplosionSFX;

    public UnityEvent onExitStrikerMachine;
    [Inject]
    private DiContainer diContainer;
    [Inject]
    private AudioManager _audioManager;
    [Inject]
    private IGameStoreService _gameStore;
    [Inject(Id = 0)]
    PlayerInputController _player;

    /// <summary>
    /// Largest absolute vertical distance between player and floor since StartPlaying; Shoot
    /// divides it by 28.
    /// </summary>
    private float _maximumPlayerHeight;
    private CameraController _cameraController;
    private Toggler[] _leftLights;
    private Toggler[] _rightLights;

    void Awake()
    {
        // Must come before stacking so each segment's length is its share of height.
        NormalizeAllWeights();

        var totalHeight = 0f;
        // Example: weights 1, 1, 2 normalize to 0.25, 0.25, 0.5; with height 10 the segments get
        // lengths 2.5, 2.5, 5 at offsets 0, 2.5, 5, and the jackpot sits at 10.
        foreach (var data in segmentsData)
        {
            CreateSegment(totalHeight, data);
            data.length = data.weight * height;
            totalHeight += data.length;
        }
        // The jackpot uses its own weight, which normalization leaves alone, and shows no score
        // text.
        CreateSegment(totalHeight, jackpotSegmentData, false);
        _cameraController = Camera.main.gameObject.GetComponent<CameraController>();
        // Cycles the light quad's hue from 0 to 1 every 3 seconds forever; the id lets OnDestroy
        // kill it.
        DOTween.To(() => 0f, (value) =>
        {
            mainLightQuad.color = Color.HSVToRGB(value, 0.7f, 1f);
        }, 1, 3).SetEase(Ease.Linear).SetLoops(-1, LoopType.Restart).SetId(this);
        void CreateSegment(float totalHeight, SegmentData segmentData, bool showScoreText = true)
        {
            var segment = Instantiate(segmentPrefab, transform);
            segment.transform.localPosition = new Vector3(0, totalHeight, 0.4f);
            segment.Initialize(segmentData.weight * height, segmentData.coins, segmentData.largeCoins, segmentData.color, showScoreText);
        }

        void CreateLights()
        {
            _leftLights = leftFrame.GetComponentsInChildren<Toggler>();
            _rightLights = rightFrame.GetComponentsInChildren<Toggler>();
            int lightIndex = 0;
            int mod = 0;
            DOTween.Sequence().AppendCallback(() =>
            {
                // Lights are grouped by i mod 4, and positions lightIndex and lightIndex+1 are
                // lit, wrapping so lightIndex 3 lights positions 3 and 0. The right frame is
                // indexed with the same i, so it needs at least as many Togglers as the left.
                for (int i = 0; i < _leftLights.Length; i++)
                {
                    mod = i % 4;
                    if (mod == lightIndex || mod == lightIndex + 1 ||
                        (lightIndex == 3 && mod == 0))
                    {
                        _leftLights[i].ToggleOn();
                        _rightLights[i].ToggleOn();
                    }
                    else
                    {
                        _leftLights[i].ToggleOff();
                        _rightLights[i].ToggleOff();
                    }
                }
                // Steps 0, 1, 2, 3, 0 every 0.5 seconds, giving a moving chaser.
                if (lightIndex < 3)
                    lightIndex++;
                else
                    lightIndex = 0;
            }).AppendInterval(0.5f).SetLoops(-1, LoopType.Restart).SetId(this + "_lights");
        }

        CreateLights();
    }

    void OnDestroy()
    {
        DOTween.Kill(this);
        DOTween.Kill(this + "_lights");
    }

    void Update()
    {
        if(isPlaying && _player != null)
        {
            var height = Mathf.Abs(_player.transform.position.y - floor.position.y);
            _maximumPlayerHeight = Mathf.Max(_maximumPlayerHeight, height);
        }
    }

    [ContextMenu("StartPlaying")]
    public void StartPlaying(Transform followGroup)
    {
        isPlaying = true;
        listenToPlayerHit = true;
        _maximumPlayerHeight = 0;
        virtualCamera.Follow = followGroup;
        _player.transform.position = new Vector3(spawnPosition.position.x, spawnPosition.position.y, _player.transform.position.z);
        // Disabling the brain while forcing the virtual camera onto the player at z -10 and
        // copying that to the main camera makes the view cut to the spawn point rather than blend.
        Camera.main.GetComponent<CinemachineBrain>().enabled = false;
        virtualCamera.ForceCameraPosition(_player.transform.position + new Vector3(0,0,-10), _player.transform.rotation);
        Camera.main.transform.position = virtualCamera.transform.position;
        Camera.main.GetComponent<CinemachineBrain>().enabled = true;
        // The true argument includes inactive children, so granters and hittables switched off
        // earlier come back.
        foreach(ScoreGranter granter in transform.parent.GetComponentsInChildren<ScoreGranter>(true))
        {
            granter.gameObject.SetActive(true);
        }
        foreach(Hittable hittable in transform.parent.GetComponentsInChildren<Hittable>(true))
        {
            hittable.gameObject.SetActive(true);
        }
    }

    void NormalizeAllWeights()
    {
        float sum = 0;
        foreach (var data in segmentsData)
        {
            sum += data.weight;
        }
        // Multiplying by the reciprocal makes the weights sum to 1; 2, 2, 4 become 0.25, 0.25,
        // 0.5.
        var func = 1 / sum;
        for (int i = 0; i < segmentsData.Length; i++)
        {
            segmentsData[i].weight *= func;
        }
    }

    public void OnPlayerCollision(Collision2D collisionInfo)
    {
        if (!listenToPlayerHit)
            return;

        StartCoroutine(Shoot());
    }

    private IEnumerator Shoot()
    {
        // A peak of 14 gives 0.5; anything at or above 28 gives 1.
        var percent = Mathf.Min(_maximumPlayerHeight / 28f, 1);
        var segment = GetSegment(percent);
        // A hit in the lowest segment stops here without clearing listenToPlayerHit, so the player
        // may strike again.
        if(segment == segmentsData[0])
            yield break;
        
        listenToPlayerHit = false;

        _cameraController.AddCameraTarget(movingPart);
        _cameraController.RemoveCameraTarget(_player.transform);

        foreach (var particle in riseParticles)
            particle.Play();

        for (int i = 0; i < _leftLights.Length; i++)
        {
            _leftLights[i].ToggleOff();
            _rightLights[i].ToggleOff();
        }
        // Stops the idle chaser so the bulbs can show the rise instead.
        DOTween.Kill(this + "_lights");
        var currentBulbIndex = 0;
        var maxPitchDelta = 1f;
        // Relative rise of height times percent; OnComplete moves back down by the same distance.
        movingPart.DOLocalMoveY(height * percent, 2f).SetEase(Ease.OutSine).SetRelative().OnUpdate(() =>
        {
            // Only the next unlit bulb is checked. Once the part passes it, it and its right twin
            // switch on with pitch 1 + index/count; bulb 4 of 8 plays at 1.5. The index is capped
            // at the last bulb.
            var bulb = _leftLights[currentBulbIndex];
            if(movingPart.transform.position.y > bulb.transform.position.y && 
               currentBulbIndex < _leftLights.Length &&
               !bulb.isOn)
            {
                bulb.ToggleOn();
                var channel = _audioManager.CreateNewChannel(riseSFX, true, true, true);
                channel.audioSource.pitch = 1 + maxPitchDelta * ((float)currentBulbIndex / _leftLights.Length); 
                _rightLights[currentBulbIndex].ToggleOn();
                currentBulbIndex = Mathf.Min(currentBulbIndex + 1, _leftLights.Length - 1);
            }
        }).OnComplete(() =>
        {
            // Bulbs up to the last one reached are forced on, then blink every 0.5 seconds under
            // this id.
            for (int i = 0; i <= currentBulbIndex; i++)
            {
                _leftLights[i].ToggleOn();
                _rightLights[i].ToggleOn();
            }
            foreach (var particle in riseParticles)
                particle.Stop();

            coinExplosionParticle.Play();
            _audioManager.PlaySoundOneShot(fireworkExplosionSFX, 0.7f);

            cameraFollowTarget.transform.position = new Vector3(movingPart.position.x, movingPart.position.y, cameraFollowTarget.position.z);
            
            _cameraController.AddCameraTarget(cameraFollowTarget);
            _cameraController.RemoveCameraTarget(movingPart);
            movingPart.DOLocalMoveY(-height * percent, 2f).SetEase(Ease.InSine).SetRelative();

            var sequence = DOTween.Sequence();
            sequence.AppendCallback(() =>
            {
                for (int i = 0; i <= currentBulbIndex; i++)
                {
                    _leftLights[i].Toggle();
                    _rightLights[i].Toggle();
                }
            }).AppendInterval(0.5f).SetLoops(-1, LoopType.Restart).SetId(this);

            
            
            // A bell plays, plus a looping tune that starts fading after 2 seconds, fades over
            // 1.75 seconds and is then destroyed.
            if(segment == jackpotSegmentData)
            {
                _audioManager.CreateNewChannel(bellSFX, true, true, true);
                var jackpotSound = _audioManager.CreateNewChannel(jackpotSFX, true, true, false);
                jackpotSound.audioSource.loop = true;

                DOTween.Sequence().AppendInterval(2).AppendCallback(() =>
                {
                    jackpotSound.FadeVolume(0, 1.75f, jackpotSound.Destroy);
                }).SetId(this);

                _gameStore.UnlockAchievement("HighStriker", true);
            }
        });

        // The tween runs alongside this coroutine; 4 seconds covers the 2-second rise plus the
        // 2-second fall.
        yield return new WaitForSeconds(4);

        // The camera target glides back to the player before focus returns to the player's
        // transform.
        cameraFollowTarget.DOMove(_player.transform.position, 1.5f).SetEase(Ease.InSine).OnComplete(()=>
        {
            _cameraController.RemoveCameraTarget(cameraFollowTarget);
            _cameraController.AddCameraTarget(_player.transform);
        }).SetId(this);

        yield return new WaitForSeconds(1);

        yield return ShootCoins(segment.coins, segment.largeCoins, segment.frameDelayPerCoin);
        
        yield return new WaitForSeconds(7);

        isPlaying = false;
        onExitStrikerMachine.Invoke();
    }

    private IEnumerator ShootCoins(int coinsAmount, int largeCoins, int frameDelayPerCoin)
    {
        var coinDelay = new WaitForEndOfFrame();
        int k = 0;
        // Coins go out in largeCoins + 1 batches of coinsAmount / batches small coins, each
        // followed by a large coin while any remain. Example: 10 coins and 2 large give 3 batches
        // of 3, with a large coin after the first two.
        int coins = largeCoins + 1;
        int coinAmount = coinsAmount / coins;
        int i = largeCoins, j = 0;
        IEnumerator CreateProjectile(GameObject prefab)
        {
            // Cannons rotate round-robin. k already names the next cannon when the even check
            // decides whether the spawn sound plays.
            var cannon = coinCannons[k];
            k = k + 1 < coinCannons.Length ? k + 1 : 0;
            var coin = diContainer.InstantiatePrefab(prefab);
            coin.transform.SetParent(transform);
            coin.transform.position = cannon.position;
            coin.GetComponent<Rigidbody2D>().velocity = cannon.up * 13;

            if(k % 2 == 0)
            {
                _audioManager.PlaySoundOneShot(coinSpawnSFX, 0.7f);
            }

            for (int i = 0; i < frameDelayPerCoin; i++)
            {
                yield return coinDelay;
            }
        }
        for (; j < coins; j++)
        {
            for (int x = 0; x < coinAmount; x++)
            {

                yield return CreateProjectile(coinPrefab);
            }

            if (i > 0)
            {
                yield return CreateProjectile(LargeCoinPrefab);
                --i;
            }
        }
    }

    /// <summary>
    /// Returns the first segment whose running weight total exceeds p. With 0.25, 0.25, 0.5, p 0.5
    /// gets the third segment because 0.5 &lt; 0.5 fails, and p 1 gets the jackpot.
    /// </summary>
    private SegmentData GetSegment(float p)
    {
        var totalDist = 0f;
        for (int i = 0; i < segmentsData.Length; i++)
        {
            totalDist += segmentsData[i].weight;
            if (p < totalDist)
                return segmentsData[i];
        }
        return jackpotSegmentData;
    }

    [Serializable]
    public class SegmentData
    {
        /// <summary>
        /// Awake rescales every weight in segmentsData so they sum to 1.
        /// </summary>
        [Range(0f, 1f)]
        public float weight = 1f;
        public int coins;
        public int largeCoins;
        [ReadOnly]
        public float length;
        public Color color = Color.white;
        /// <summary>
        /// Count of end-of-frame waits between spawned coins.
        /// </summary>
        public int frameDelayPerCoin = 3;
    }

}
