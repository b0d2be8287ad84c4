/*
 * Runs a three-lap race between the player and a lake fairy that follows a looping path.
 * OnRaceEnter resets the lap counts, places both racers and weakens the fairy according to how
 * many races the player has already lost. It then hands off to PrepareToRace, which plays a long
 * intro once before a coroutine runs camera zooms and a 3-2-1 countdown and sets isRacing. While
 * isRacing holds, MoveFairyAgentOnPath steps the fairy's rigidbody along the path every physics
 * tick. The public finish-line tick methods count laps, and the first side to reach three ends the
 * race through FinishRace. FinishRace fades out, moves to another room and starts a dialogue node
 * chosen from the outcome and the loss count.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using TMPro;
using Zenject;
using Cinemachine;
using UnityEngine.Events;
using UnityEngine.Experimental.Rendering.Universal;

/// <summary>
/// A stage that has the race sequence with the lake fairy.
/// </summary>
public class LaifuStage_Race : MonoBehaviour
{
    [System.Serializable]
    public class PathPoint
    {
        /// <summary>
        /// Offset from this stage's transform; SetPathPoint and MoveFairyAgentOnPath add
        /// transform.position to get the world point.
        /// </summary>
        public Vector2 position;
        /// <summary>
        /// Read from the destination point by SetPathPoint, so it sets the speed of the segment
        /// that leads into this point.
        /// </summary>
        public float speedMultiplier = 1f;
    }

    // unity
    public PathPoint[] path;
    /// <summary>
    /// OnRaceEnter scales this in place, so the cuts compound across entries: starting at 1, an
    /// entry after one loss gives 0.75, and a later entry after two losses gives 0.75 × 0.5 =
    /// 0.375.
    /// </summary>
    public float baseAgentSpeed = 1f;
    public bool skipIntroInEditor;
    /// <summary>
    /// Index of the path point the fairy is heading toward; 1 matches the SetPathPoint(0, 1) that
    /// starts each run.
    /// </summary>
    public int currentPathPointIndex { get; private set; } = 1;
    ///<summary>Positive laps only count don't count the negative ones.</summary>
    public int playerPositiveLaps { get; private set; } = -1;
    /// <summary>
    /// Any value above zero when the player reaches three positive laps makes that win count as
    /// cheated, unless the fairy has already lost three times.
    /// </summary>
    public int playerNegativeLaps { get; private set; }
    public int fairyLaps { get; private set; } = -1;
    /// <summary>
    /// Raised only when the fairy reaches three laps; it picks the fairy's handicap, the dialogue
    /// node and the post-race pose.
    /// </summary>
    public int numberOfLoses { get; private set; }
    public bool isInitialized { get; private set; }
    /// <summary>
    /// PlayerWinCheated turns this off, so in later races a backward crossing takes a positive lap
    /// away instead of being counted as negative.
    /// </summary>
    public bool countNegativeLaps { get; set; } = true;
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private DialogueCharacter _lakeFairy;
    [SerializeField] private Rigidbody2D _lakeFairyRigidbody;
    [SerializeField] private Transform _playerStartingPos;
    [SerializeField] private Transform _fairyStartingPos;
    [SerializeField] private Transform _fairyAfterRacePos;
    [SerializeField] private GameObject _basement;
    [SerializeField] private RoomPortal outOfRaceRoomPortal;
    [SerializeField] private CinemachineVirtualCamera _raceIntroVcam;
    [SerializeField] private CinemachineVirtualCamera _lakeVcam;
    [SerializeField] private CinemachineVirtualCamera[] zoomInCameras;
    [SerializeField] private SpriteRenderer _fakeFairy;
    [SerializeField] private RaceContestant _raceContestantPrefab;
    [Header("UI")]
    [SerializeField] private UIFadeable _raceUI;
    [SerializeField] private TextMeshProUGUI _lumiLapsText;
    [SerializeField] private TextMeshProUGUI _fairyLapsText;
    [SerializeField] private SuperTextMesh _countdownText;
    [Header("SFX")]
    public AudioClip _crossFinishlineSFX;
    public ChangeBackgroundMusic _fairyTheme;
    public ChangeBackgroundMusic _raceTheme;
    public UnityEvent onRaceStarted;
    public UnityEvent onRaceWonFair;

    // components
    [Inject]
    private PlayerInputController _player;
    [Inject]
    private ScreenEffectsManager _screenEffectsManager;
    [Inject]
    private AudioManager _audioManager;
    [Inject]
    private Yarn.Unity.VariableStorageBehaviour _variableStorage;
    [Inject] private IGameStoreService _gameStore;

    // vars
    public bool isRacing { get; private set; }
    public float currentSpeedMultiplier { get; private set; } = 1f;
    /// <summary>
    /// Displacement per physics tick before speed scaling: segment direction times the destination
    /// point's speedMultiplier.
    /// </summary>
    public Vector2 velocityPerTick { get; private set; }
    /// <summary>
    /// Set when the countdown starts, so the intro camera and its 30.25 s wait happen only before
    /// the first race.
    /// </summary>
    private bool _tutorialCamPlayed;
    /// <summary>
    /// Created on the first OnRaceEnter and reused; a fair win destroys it, and Unity's null check
    /// then lets the next entry create a new one.
    /// </summary>
    private RaceContestant _playerContestant;

    /// <summary>
    /// OnRaceEnter reparents the fairy to this stage and FinishRace reparents it to
    /// _fairyAfterRacePos; this detaches it from both.
    /// </summary>
    public void UnparentFairy()
    {
        _lakeFairy.transform.SetParent(null);
    }

    public void OnRaceEnter()
    {
        if (_playerContestant == null)
        {
            // Parented to the player at local zero so it moves with the player.
            _playerContestant = Instantiate(_raceContestantPrefab, _player.transform);
            _playerContestant.transform.localPosition = Vector3.zero;
            _playerContestant.isPlayer = true;
        }

        _lakeFairy.transform.SetParent(transform);
        _fakeFairy.gameObject.SetActive(false);
        _lakeFairy.transform.position = _fairyStartingPos.position;
        _lakeFairy.GetComponent<Animator>().enabled = false;
        _player.transform.position = _playerStartingPos.position;
        _player.rigidbody.velocity = Vector2.zero;
        _player.velocity = Vector2.zero;
        _player.inputEnabled = false;
        _lakeVcam.gameObject.SetActive(false);
        Camera.main.GetComponent<CameraController>().ForceMoveToPosition(_player.transform.position);
        playerPositiveLaps = 0;
        playerNegativeLaps = 0;
        fairyLaps = 0;
        _lakeFairy.GetComponent<DirectionComponent>().direction = Vector2.left;
        // Fairy handicap by prior losses: none, speed ×0.75, speed ×0.5, or at three losses speed
        // 0 with the fairy placed on the player and shown dead. Counts above three match no case
        // and leave speed and animation unchanged.
        switch (numberOfLoses)
        {
            case 0:
                _lakeFairy.SetCharacterAnimation("flying");
                break;
            case 1:
                baseAgentSpeed *= 0.75f;
                _lakeFairy.SetCharacterAnimation("exhausted");
                break;
            case 2:
                baseAgentSpeed *= 0.5f;
                _lakeFairy.SetCharacterAnimation("exhausted");
                break;
            case 3:
                baseAgentSpeed = 0f;
                _lakeFairy.transform.position = _player.transform.position;
                _lakeFairy.SetCharacterAnimation("dead");
                break;
        }

        PrepareToRace();
    }

    private void UpdateLapsText()
    {
        // Only positive laps are shown, for example "2/ 3".
        _lumiLapsText.text = $"{playerPositiveLaps}/ 3";
        _fairyLapsText.text = $"{fairyLaps}/ 3";
    }

    public void PrepareToRace()
    {
        if (!_tutorialCamPlayed)
        {
            // The intro is skipped only in the editor with skipIntroInEditor set; in a build it
            // always plays on the first race.
            if (!(Application.isEditor && skipIntroInEditor))
            {
                _fairyTheme.ChangeMusic();
                _raceIntroVcam.gameObject.SetActive(true);

                // Waits 30.25 s before the countdown; SetLink kills the tween if this object is
                // destroyed first.
                DOTween.Sequence()
                    .AppendInterval(30.25f)
                    .AppendCallback(() => { StartRaceCountdown(); })
                    .SetLink(gameObject); // safety

                // Returns so the countdown is not also started at once below.
                return;
            }
        }

        StartRaceCountdown();
    }

    public void StartRaceCountdown()
    {
        StartCoroutine(_StartRaceCountdown());
    }

    IEnumerator _StartRaceCountdown()
    {
        _tutorialCamPlayed = true;
        _raceTheme.ChangeMusic();
        _raceIntroVcam.gameObject.SetActive(false);
        _player.inputEnabled = false;
        // The player is hidden and frozen during the zooms and countdown and restored once it
        // ends.
        _player.characterRenderer.enabled = false;
        _player.characterRenderer.animationSystem.ForceDirection(true);
        _player.characterMovementController.enabled = false;

        // Three 1.7 s steps, each setting the pixel-perfect assets PPU (96, 128, then 64) and
        // switching cameras; zoomInCameras needs at least two entries.
        yield return new WaitForSeconds(1.7f);
        Camera.main.GetComponent<PixelPerfectCamera>().assetsPPU = 96;
        zoomInCameras[0].gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(zoomInCameras[0]);

        yield return new WaitForSeconds(1.7f);
        Camera.main.GetComponent<PixelPerfectCamera>().assetsPPU = 128;
        zoomInCameras[0].gameObject.SetActive(false);
        zoomInCameras[1].gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(zoomInCameras[1]);

        yield return new WaitForSeconds(1.7f);
        Camera.main.GetComponent<PixelPerfectCamera>().assetsPPU = 64;
        zoomInCameras[1].gameObject.SetActive(false);
        Camera.main.GetComponent<CameraController>().ForceMoveToPlayerPosition();

        _raceUI.Show();
        UpdateLapsText();

        _countdownText.gameObject.SetActive(true);

        // Shows 3, 2, 1 for 0.4 s each, 1.2 s in all.
        for (int i = 3; i > 0; i--)
        {
            _countdownText.text = i.ToString();
            yield return new WaitForSeconds(0.4f);
        }
        _countdownText.gameObject.SetActive(false);
        _player.characterRenderer.enabled = true;
        _player.characterMovementController.enabled = true;
        _player.characterMovementController.ForceInputDirectionNone();
        _player.inputEnabled = true;
        isRacing = true;
        // Cleared at every start; PlayerWinFair grants the achievement only if dialogue set it
        // back to true during the race.
        _variableStorage.SetValue("$talkedWithHeart", 0); // for achievement
        // At three losses the fairy never moves, so only ForceFiaryWin can give it laps.
        if (numberOfLoses < 3)
        {
            StartCoroutine(MoveFairyAgentOnPath());
        }

        onRaceStarted.Invoke();
    }

    /// <summary>
    /// Each fixed step either moves the fairy one step toward the target point or, if the point is
    /// within one step, snaps onto it and turns toward the next. Example: velocityPerTick (1,0),
    /// baseAgentSpeed 0.5 and multiplier 1 give a 0.5 step; at a distance of 0.4 the fairy snaps
    /// instead of overshooting.
    /// </summary>
    IEnumerator MoveFairyAgentOnPath()
    {
        var wait = new WaitForFixedUpdate();
        var fairyDirection = _lakeFairyRigidbody.GetComponent<DirectionComponent>();
        // Starts on path[0] heading for path[1], so path needs at least two points.
        SetPathPoint(0, 1);
        while (isRacing)
        {
            if ((((Vector2)transform.position + path[currentPathPointIndex].position) - _lakeFairyRigidbody.position).sqrMagnitude <=
                (velocityPerTick * baseAgentSpeed * currentSpeedMultiplier).sqrMagnitude)
            {
                // Wraps from the last point to 0, so the fairy loops the path until isRacing turns
                // false.
                int nextIndex = (currentPathPointIndex == path.Length - 1) ? 0 : currentPathPointIndex + 1;
                SetPathPoint(currentPathPointIndex, nextIndex);
            }
            else
            {
                _lakeFairyRigidbody.MovePosition(_lakeFairyRigidbody.position + velocityPerTick * baseAgentSpeed * currentSpeedMultiplier);
                // Facing uses only the x sign; Mathf.Sign(0) is 1, so a purely vertical segment
                // faces right.
                fairyDirection.direction = new Vector2(Mathf.Sign(velocityPerTick.x), 0);
            }

            yield return wait;
        }
    }

    private void SetPathPoint(int fromIndex, int toIndex)
    {
        // Placing the fairy exactly on the reached point drops whatever distance the last step
        // fell short.
        _lakeFairyRigidbody.position = transform.position + (Vector3)path[fromIndex].position;
        currentPathPointIndex = toIndex;
        var direction = (path[toIndex].position - path[fromIndex].position).normalized;
        // Example: from (0,0) to (3,4) with speedMultiplier 2, the direction is (0.6,0.8) and
        // velocityPerTick is (1.2,1.6).
        velocityPerTick = direction * path[toIndex].speedMultiplier;
    }

    public void PlayerFinishLineTick(bool movedForward)
    {
        if (!isRacing)
            return;

        if (movedForward)
        {
            _audioManager.PlaySoundOneShot(_crossFinishlineSFX, 0.7f);
            playerPositiveLaps++;
        }
        else if (countNegativeLaps)
        {
            playerNegativeLaps++; // only count negative laps for yarn usage
        }
        else
        {
            // With negative laps off, crossing backward and then forward again nets zero.
            playerPositiveLaps--;
        }

        UpdateLapsText();

        // Exact equality, so the win is checked only on the crossing that brings the count to
        // three.
        if (playerPositiveLaps == 3)
        {
            if (playerNegativeLaps > 0 && numberOfLoses < 3)
            {
                PlayerWinCheated();
                return;
            }
            PlayerWinFair();
        }
    }

    /// <summary>
    /// Sets two laps so the tick below reaches three; FairyFinishLineTick does not check isRacing.
    /// </summary>
    [ContextMenu("Force fairy win")]
    public void ForceFiaryWin()
    {
        fairyLaps = 2;
        FairyFinishLineTick();
    }

    public void FairyFinishLineTick()
    {
        fairyLaps++;

        UpdateLapsText();

        if (fairyLaps == 3)
        {
            numberOfLoses++;
            // For example, a second loss gives "LoseRace_Twice"; counts above three fall back to
            // "LoseRace_Once".
            string nodeName = numberOfLoses switch
            {
                1 => "LoseRace_Once",
                2 => "LoseRace_Twice",
                3 => "LoseRace_ThreeTimes",
                _ => "LoseRace_Once"
            };
            FinishRace(nodeName);
        }
    }

    [ContextMenu("Force player fair win")]
    private void PlayerWinFair()
    {
        // Losses 0 or 1 use the first/second-try node; 2 or more use the last-try node.
        FinishRace(numberOfLoses < 2 ? "WinRace_1stAnd2ndTry" : "WinRace_LastTry");
        onRaceWonFair.Invoke();
        Destroy(_playerContestant.gameObject);
        
        if (_variableStorage.GetValue("$talkedWithHeart").AsBool)
        {
            _gameStore.UnlockAchievement("NoTimeToWaste", true);
        }
    }

    [ContextMenu("Force player cheat win")]
    private void PlayerWinCheated()
    {
        countNegativeLaps = false;
        FinishRace("WinRace_Cheated", true);
    }

    /// <summary>
    /// Setting isRacing false ends the fairy's path loop and makes later player ticks return early.
    /// After a 1 s fade to black, the room transition gets one callback that places and poses the
    /// fairy and another that runs the dialogue node.
    /// </summary>
    private void FinishRace(string nodeName, bool cheatedThisRound = false)
    {
        _player.inputEnabled = false;
        isRacing = false;
        _raceUI.Hide();
        _screenEffectsManager.FadeIn(Color.black, 1f, 0f, () =>
        {
            outOfRaceRoomPortal.StartRoomTransition(() =>
            {
                _fairyTheme.ChangeMusic();
                _lakeFairy.transform.SetParent(_fairyAfterRacePos);
                _lakeFairy.transform.localPosition = Vector3.zero;
                _player.characterRenderer.Flip(true);
                _lakeFairy.GetComponent<DirectionComponent>().direction = Vector2.right;

                switch (numberOfLoses)
                {
                case 0: case 1: case 2:
                    // Holding the earlier losses, a cheated round leaves the fairy standing; a
                    // fair one leaves it exhausted.
                    _lakeFairy.characterAnimationSystem.animator.Play(cheatedThisRound ? "stand" : "exhausted");
                    break;
                case 3:
                    baseAgentSpeed = 0f;
                    // The dead fairy is set 0.5 units below its after-race point.
                    _lakeFairy.transform.localPosition = new Vector3(_lakeFairy.transform.localPosition.x, _lakeFairy.transform.localPosition.y - 0.5f, _lakeFairy.transform.localPosition.z);
                    _lakeFairy.characterAnimationSystem.animator.Play("dead");
                    break;
                }
            }, () =>
            {
                _startDialogue.RunDialogueFromNode(nodeName);
            });
        });
    }
}
