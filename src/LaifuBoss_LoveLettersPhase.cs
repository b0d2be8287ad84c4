/*
 * Drives the love-letters part of the boss fight through dialogue commands registered in
 * Initialize. The locker slides in and opens. The letter flood then plays sound and particles,
 * swaps cameras and shakes the screen, while the player is walked to the centre and a sea of
 * letters rises. StartPhaseAttack starts the easy or hard AI state, chosen by whether the stored
 * $route variable equals "Hate". FinishLoveLettersPhase restores the floor, lowers the sea and the
 * boss, and then passes its completion callback to the battle's finish routine.
 */
using System;
using System.Collections;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;

public class LaifuBoss_LoveLettersPhase : MonoBehaviour
{
    [SerializeField] private LaifuBossBattle _laifuBossBattle;
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private DialogueCharacter _laifuBoss;
    [SerializeField] private Animator _lockerAnimator;
    [SerializeField] private Transform _lockerEntrancePos;
    [SerializeField] private Transform _lockerSidePos;
    [SerializeField] private ParticleSystem _lettersStreamParticles;
    [SerializeField] private CinemachineVirtualCamera _fightVcam;
    [SerializeField] private CinemachineVirtualCamera _shakeVcam;
    [SerializeField] private Transform _seaOfLetters;
    [SerializeField] private Transform _seaOfLettersPos;
    [SerializeField] private Transform _centerPos;
    [SerializeField] private GameObject _floorColliderParent;
    [SerializeField] private MonoStateRunner _aiRunner;
    [SerializeField] private MonoState _loveLettersEasyState;
    [SerializeField] private MonoState _loveLettersInitialEasySubstate;
    [SerializeField] private MonoState _loveLettersHardState;
    [SerializeField] private MonoState _loveLettersInitialHardSubstate;
    
    [Header("SFX")]
    [SerializeField] private AudioClip _lettersSFX;

    [Header("Music")]
    [SerializeField] private ChangeBackgroundMusic _laifuBossPinchMusic;
    
    public UnityEvent onSeaRaiseStart;
    
    public bool isInitialized { get; set; }
    
    [Inject] PlayerInputController _player;
    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private AudioManager _audioManager;

    /// <summary>
    /// Both properties read the route each time they are used, so a route change between calls
    /// switches which state is started.
    /// </summary>
    private MonoState loveLettersState => (!isHardmode ? _loveLettersEasyState : _loveLettersHardState);
    private MonoState loveLettersInitialSubstate => (!isHardmode ? _loveLettersInitialEasySubstate : _loveLettersInitialHardSubstate);
    public bool isHardmode => _variableStorage.GetValue("$route").AsString == "Hate";

    public void Initialize()
    {
        // This guard stops repeat calls from registering the same commands twice.
        if(isInitialized) return;
        var stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("LockerAppear", LockerAppear);
        stage.AddYarnCommand("DoorOpen", DoorOpen);
        stage.AddYarnCommand("LettersFlood", LettersFlood);
        stage.AddYarnCommand("StartPhaseAttack", StartPhaseAttack);
        stage.AddYarnCommand("PreFinishLoveLettersPhase", PreFinishLoveLettersPhase);
        stage.AddYarnCommand("FinishLoveLettersPhase", FinishLoveLettersPhase);

        isInitialized = true;
    }

    private void LockerAppear()
    {
        _lockerAnimator.transform.DOMoveY(_lockerEntrancePos.position.y, 0.75f).SetEase(Ease.OutSine).SetLink(_lockerAnimator.gameObject);
        // While the locker rises, the boss moves to 4 units left of the locker's entrance x.
        _laifuBoss.transform.DOMoveX(_lockerEntrancePos.position.x - 4f, 0.75f).SetEase(Ease.InOutSine).SetLink(_laifuBoss.gameObject);
    }
    
    private void DoorOpen()
    {
        _lockerAnimator.Play("open");
    }

    private IEnumerator LettersFlood(Action complete)
    {
        _laifuBossPinchMusic.ChangeMusic();

        var lettersChannel = _audioManager.CreateNewChannel(_lettersSFX, true, true, false);
        lettersChannel.audioSource.loop = true;
        lettersChannel.FadeVolumeAndDestroy(0, 10);

        _lettersStreamParticles.Play();
        
        // The staggered waits of 0.1 s, then 0.15 s, then 1.5 s set the order of three steps: the
        // boss falls, the view switches to the shake camera, and then it returns to the fight
        // camera.
        yield return new WaitForSeconds(0.1f);
        _laifuBoss.characterAnimationSystem.animator.Play("Fall");
        
        yield return new WaitForSeconds(0.15f);
        _fightVcam.gameObject.SetActive(false);
        _shakeVcam.gameObject.SetActive(true);
        
        // The screen shake runs only after the locker has finished sliding to its side position.
        _lockerAnimator.transform.DOMoveX(_lockerSidePos.position.x, 0.5f).SetEase(Ease.InSine).SetLink(_lockerAnimator.gameObject).OnComplete(() =>
        {
            Camera.main.GetComponent<CameraController>().ShakeScreen();
        });
        
        yield return new WaitForSeconds(1.5f);
        _fightVcam.gameObject.SetActive(true);
        _shakeVcam.gameObject.SetActive(false);

        // This loop waits frame by frame until the player is grounded, so control is taken away
        // only while the player is standing.
        while (!_player.platformAttachable.isOnGround)
        {
            yield return null;
        }
        
        _player.inputEnabled = false;
        _player.characterMovementController.enabled = false;
        _player.characterRenderer.canSetAnimations = false;
        // The ShadowStarAbility found on the player's entity is told to cancel preparation and
        // retrieve its star before the scripted run.
        _player.entity.properties.GetObjectOfType<ShadowStarAbility>().CancelPrepration(true);
        _player.entity.properties.GetObjectOfType<ShadowStarAbility>().RetrieveStar();

        // The player is run to the centre x at speed 8. Its callback re-enables only movement and
        // animation, so input stays off until the sea finishes rising.
        ShinobiUtility.RunCharacterToSpeedBased(_player.transform, _player.spriteRenderer, _centerPos.position.x,false, 8f, "runEyesShadow", "standSerious", Ease.Linear,() =>
        {
            _player.characterRenderer.canSetAnimations = true;
            _player.characterMovementController.enabled = true;
        });
        
        onSeaRaiseStart.Invoke();

        // When the 3-second rise ends, input comes back and the floor colliders are switched off.
        _seaOfLetters.DOMoveY(_seaOfLettersPos.position.y, 3f).SetEase(Ease.InOutSine).SetLink(_seaOfLetters.gameObject).OnComplete(() =>
        {
            _player.inputEnabled = true;
            _floorColliderParent.SetActive(false);
        });
        
        // After the same 3 seconds, the boss drops 20 units relative to its position within 0.01
        // s, and the command completes.
        yield return new WaitForSeconds(3f);
        _laifuBoss.transform.DOMoveY(-20f, 0.01f).SetRelative().SetLink(_laifuBoss.gameObject);
        complete.Invoke();
    }
    
    private void StartPhaseAttack()
    {
        // The runner state's starting point is pointed at the love-letters state for the current
        // route, and the write is skipped when it already matches.
        if (_aiRunner.GetComponent<MonoState>().currentSequenceStartingPoint.currentSequenceStartingPoint != loveLettersState)
        {
            _aiRunner.GetComponent<MonoState>().currentSequenceStartingPoint.currentSequenceStartingPoint = loveLettersState;
        }

        // The state is started only if it is not already running, and its starting substate is set
        // either way.
        if (!loveLettersState.isRunning)
        {
            loveLettersState.StartCommand();
        }
        
        loveLettersState.currentSequenceStartingPoint = loveLettersInitialSubstate;
    }

    private void PreFinishLoveLettersPhase()
    {
        // This places the boss at local y -20 while keeping its x and z.
        _laifuBoss.transform.localPosition = new Vector3(_laifuBoss.transform.localPosition.x, -20f, _laifuBoss.transform.localPosition.z);
    }
    
    private IEnumerator FinishLoveLettersPhase(Action complete)
    {
        // This waits frame by frame until the player is grounded before input is disabled.
        while (!_player.platformAttachable.isOnGround)
        {
            yield return null;
        }
        
        _player.inputEnabled = false;
        // The floor colliders that were switched off when the sea rose are switched back on, and
        // the letter stream stops.
        _floorColliderParent.SetActive(true);
        _lettersStreamParticles.Stop();
        
        _lockerAnimator.transform.DOMoveX(6, 2).SetRelative().SetLink(_lockerAnimator.gameObject).SetEase(Ease.InSine);
        // The boss is reparented to its grandparent. Its local x, rotation and scale are then
        // reset, so the local move that follows works in that parent's space.
        _laifuBoss.transform.parent = _laifuBoss.transform.parent.parent;
        _laifuBoss.transform.localPosition = new Vector3(0, _laifuBoss.transform.localPosition.y, _laifuBoss.transform.localPosition.z);
        _laifuBoss.transform.eulerAngles = Vector3.zero;
        _laifuBoss.transform.localScale = Vector3.one;
        _laifuBoss.transform.DOLocalMoveY(-9.632f, 3).SetEase(Ease.InOutSine).SetLink(_laifuBoss.gameObject).SetDelay(1f);
        // Both the boss and the sea start moving after a 1-second delay and take 3 seconds. Only
        // the sea tween is awaited, so the finish routine starts about 4 seconds in.
        yield return _seaOfLetters.DOLocalMoveY(-13.75f, 3).SetEase(Ease.InOutSine).SetLink(_seaOfLetters.gameObject).SetDelay(1f).WaitForCompletion();
        
        // The completion callback is not invoked here; it is passed to FinishBossBattle instead.
        StartCoroutine(_laifuBossBattle.FinishBossBattle(complete));
    }
}
