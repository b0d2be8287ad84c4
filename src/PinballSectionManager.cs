/*
 * Runs the pinball section and its side trip into the high striker machine. StartPlaying resets
 * the score, switches to the pinball camera and listens for the score to reach scoreGoal. At that
 * point it tears down any high striker machine, moves the player to the sales room, shows static
 * for a second and starts the post-sales dialogue. OnGateOpenCallback creates a looping 3D vortex
 * sound at the gate. PlayerEnterHighStrikerRoom then spins the player into the gate, fades the
 * sound and screen, and spawns the machine. ExitHighStrikerRoom destroys the machine and regrows
 * the player at the pinball spawn. The three share _highStrikerMachine and _gateVortexChannel.
 * PlayerEnterHighStrikerRoom uses the channel without a null check, so OnGateOpenCallback must run
 * before it.
 */
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class PinballSectionManager : MonoBehaviour
{
    public Transform highStrikerGate;
    public Transform pinballSpawnPosition;
    public GameObject pinballMachine;
    public int scoreGoal = 10000;

    [SerializeField] private GameObject _highStrikerMachinePrefab;
    public CinemachineVirtualCamera virtualCamera;
    public CinemachineVirtualCamera salesRoomVirtualCamera;
    public GameObject salesRoom;
    public Transform salesRoomPlayerPosition;
    public SetSpawnPointCommand spawnPosition;
    public StartDialogue _postSalesDialogue;
    public Transform background;

    public AudioClip gateVortexSFX;

    public UnityEvent onPlayerEnterHighStrikerRoomComplete;
    public UnityEvent onStartedPlaying;
    public UnityEvent onGoalReached;

    [Zenject.Inject] PlayerInputController _player;
    [Zenject.Inject] ScreenEffectsManager _screenEffectsManager;
    [Zenject.Inject] Zenject.DiContainer _diContainer;
    [Zenject.Inject] ScoreService _scoreService;
    [Zenject.Inject] AudioManager _audioManager;

    private HighStrikerMachine _highStrikerMachine;
    private AudioManager.Channel _gateVortexChannel;
    UnityAction<int> onScoreSet;
    /// <summary>
    /// Set while the score listener is registered, so OnDestroy removes the listener only then.
    /// </summary>
    bool _isPlaying;

    public void StartPlaying()
    {
        _isPlaying = true;
        spawnPosition.PlacePlayerAtSpawn();
        _player.enabled = true;
        _player.inputEnabled = true;
        salesRoom.SetActive(false);
        AttachBackgroundToCamera();
        _scoreService.score = 0;

        CameraController cameraController = Camera.main.GetComponent<CameraController>();
        cameraController.ForceMoveToPosition(virtualCamera.transform.position);

        virtualCamera.gameObject.SetActive(true);

        // Runs on every score update but acts only at or above the goal. With scoreGoal 10000, a
        // score of 9990 is ignored and 10000 triggers. It then unregisters itself, so the
        // transition runs once.
        onScoreSet = (int score) =>
        {
            if (score >= scoreGoal)
            {
                _isPlaying = false;

                _scoreService.onScoreSet.RemoveListener(onScoreSet);

                // The channel is null if the gate was never opened, and it may already be
                // destroyed after the enter sequence.
                _gateVortexChannel?.Destroy();

                // Non-null only while the player is still inside the high striker room. Unity's
                // overloaded equality reports a destroyed machine as null. In that case the black
                // screen is cleared instantly and the machine's root object is removed.
                if (_highStrikerMachine != null)
                {
                    _screenEffectsManager.KillAllScreenTweens();
                    _screenEffectsManager.FadeOut(Color.black, 0, 0);
                    _player.platformAttachable.DeattachPlatform();
                    Destroy(_highStrikerMachine.transform.parent.gameObject);
                }

                if (_player != null)
                {
                    _player.spriteRenderer.flipX = false;
                    _player.entity.properties.GetObjectOfType<Damageable>().isInvincible = true;
                    _player.inputEnabled = false;
                }
                else
                {
                    Debug.LogError("ERROR: Player is null for some reason");
                }

                // All velocity sources on the player are zeroed after the teleport, so no momentum
                // carries into the sales room.
                cameraController.ForceMoveToPosition(salesRoomVirtualCamera.transform.position);
                salesRoom.SetActive(true);
                virtualCamera.gameObject.SetActive(false);
                _player.transform.position = salesRoomPlayerPosition.position;
                _player.rigidbody.velocity = Vector2.zero;
                _player.velocity = Vector2.zero;
                _player.characterMovementController.velocity = Vector2.zero;
                _player.characterMovementController.inputDirection = Vector2.zero;
                _player.entity.properties.GetObjectOfType<Damageable>().isInvincible = false;

                onGoalReached.Invoke();

                _screenEffectsManager.ToggleStatic(true);
                // The static lasts a 1-second interval. Input and the post-sales dialogue resume
                // only after it ends.
                DOTween.Sequence()
                    .AppendInterval(1)
                    .onComplete += () =>
                    {
                        _screenEffectsManager.ToggleStatic(false);
                        _player.inputEnabled = true;
                        _postSalesDialogue.RunDialogue();
                    };
            }
        };

        _scoreService.onScoreSet.AddListener(onScoreSet);
        onStartedPlaying.Invoke();
    }

    private void OnDestroy()
    {
        if (_isPlaying)
        {
            _scoreService.onScoreSet.RemoveListener(onScoreSet);
        }
    }

    public void PlayerEnterHighStrikerRoom()
    {
        // The player is disabled for the whole entry sequence, so repeated gate triggers during
        // the 2-second tween return here.
        if (!_player.enabled)
        {
            return;
        }

        _player.enabled = false;
        _player.canProcessCollision = false;
        _player.rigidbody.isKinematic = true;
        _player.GetComponentInChildren<DashTrailRenderer>().GetComponent<TrailRenderer>().enabled = false;

        // A temporary parent at the gate lets three tweens combine into a spiral. The player
        // slides to the parent's origin and shrinks to zero while the parent turns 720°.
        // FastBeyond360 keeps both full turns instead of taking the shortest rotation.
        var parent = new GameObject("Player parent");
        parent.transform.position = highStrikerGate.position;
        _player.transform.SetParent(parent.transform);

        int tweenLength = 2;

        _player.transform
            .DOLocalMove(new Vector3(0, 0, _player.transform.localPosition.z), tweenLength);
        _player.transform
            .DOScale(new Vector3(0, 0, 0), tweenLength);

        parent.transform
            .DOLocalRotate(new Vector3(0, 0, 720), tweenLength, RotateMode.FastBeyond360)
            .OnComplete(() =>
            {
                _player.transform.SetParent(null);
                _player.gameObject.SetActive(false);
                Destroy(parent);

                float fadeOutTime = 0.5f;
                // Requires OnGateOpenCallback to have created the channel, since there is no null
                // check.
                _gateVortexChannel
                    .FadeVolume(0, fadeOutTime, () =>
                    {
                        _gateVortexChannel.Destroy();
                    });
                _screenEffectsManager.FadeIn(Color.black, fadeOutTime, 0, () =>
                {
                    // The machine component sits below a root object, and that root's parent
                    // object is what gets activated and later destroyed.
                    _highStrikerMachine = _diContainer.InstantiatePrefab(_highStrikerMachinePrefab).GetComponentInChildren<HighStrikerMachine>();

                    _highStrikerMachine.onExitStrikerMachine.AddListener(ExitHighStrikerRoom);

                    _player.gameObject.SetActive(true);
                    _player.enabled = true;
                    _player.rigidbody.isKinematic = false;
                    _player.canProcessCollision = true;
                    _player.transform.localEulerAngles = Vector3.zero;
                    _player.transform.localScale = Vector3.one;
                    _player.GetComponentInChildren<DashTrailRenderer>().GetComponent<TrailRenderer>().enabled = true;
                    // Everything the entry tween changed is undone: kinematic body, collisions,
                    // rotation, scale and the trail. Input is then reset before the machine takes
                    // over.
                    _player.ResetInput();

                    onPlayerEnterHighStrikerRoomComplete.Invoke();
                    virtualCamera.gameObject.SetActive(false);
                    _highStrikerMachine.transform.parent.gameObject.SetActive(true);
                    _highStrikerMachine.StartPlaying(virtualCamera.Follow);

                    _screenEffectsManager.FadeOut(Color.black, 0.5f, 0.25f);
                });
            });
    }

    public void ExitHighStrikerRoom()
    {
        _screenEffectsManager.FadeIn(Color.black, 0.5f, 0, () =>
        {
            _highStrikerMachine.listenToPlayerHit = true;
            virtualCamera.gameObject.SetActive(true);
            _player.platformAttachable.DeattachPlatform();
            Destroy(_highStrikerMachine.transform.parent.gameObject);
            // The regrow tween in the fade callback below finishes the return. Rigidbody physics
            // and input are restored only when that scale tween completes.
            _player.transform.position = pinballSpawnPosition.position + new Vector3(0, 0.01f, 0);

            //move the camera directly behind the player - teleport it away and inform cinemachine about this
            Camera.main.GetComponent<CinemachineBrain>().enabled = false;
            virtualCamera.ForceCameraPosition(_player.transform.position + new Vector3(0, 0, -10), _player.transform.rotation);
            Camera.main.transform.position = virtualCamera.transform.position;
            Camera.main.GetComponent<CinemachineBrain>().enabled = true;

            //handle the previous black screen
            _screenEffectsManager.FadeOut(Color.black, 0.5f, 0.25f, () =>
            {
                //when the black screen is gone, expand the player from the hole out
                //player will be unmovable while they are expanding
                int fadeOutTime = 1;
                _player.transform.DOScale(new Vector3(1, 1, 1), fadeOutTime)
                    .OnComplete(() =>
                    {
                        _player.rigidbody.isKinematic = false;
                        _player.inputEnabled = true;
                    });
            });
        });
    }

    public void AttachBackgroundToCamera()
    {
        background.SetParent(Camera.main.transform);
        background.localPosition = new Vector3(0, 0, 100);
    }

    public void OnGateOpenCallback()
    {
        // The sound is placed at the gate with spatialBlend 1, so it is fully 3D. It is at full
        // volume within 2 units and fades out by 10 units.
        _gateVortexChannel = _audioManager.CreateNewChannel(gateVortexSFX, true, true, false);
        _gateVortexChannel.audioSource.transform.position = highStrikerGate.position;
        _gateVortexChannel.audioSource.loop = true;
        _gateVortexChannel.audioSource.minDistance = 2;
        _gateVortexChannel.audioSource.maxDistance = 10;
        _gateVortexChannel.audioSource.spatialBlend = 1;
    }
}
