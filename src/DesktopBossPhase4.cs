/*
 * Runs a boss cutscene, then takes one of two exits chosen by dialogue. `StartCutscene` registers
 * two Yarn commands with the parent `Stage` once, and kneels the player at the spawn point,
 * parented to it. It then slides this object to local y 0 and starts the "Phase4" dialogue.
 * `PrepareToStartFinalBossFinalPhase` launches the player upward, fades out and hands control to
 * `phase5`. `GiveUpOnFight` runs the player off an edge, fades, dissolves the screen and returns
 * to desktop 4. Both exits unparent the player and restore the position saved in `Initialize`.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Zenject;

public class DesktopBossPhase4 : MonoBehaviour
{
    public SetSpawnPointCommand spawnPoint;
    public StartDialogue _dialogueStarter;
    public Transform[] jumpDownPoints;
    public AnimationCurve jumpDownAnimationCurve;
    public Desktop4 desktop4;
    public Color fadeoutColor;
    public DesktopBossPhase5 phase5;
    
    [Header("SFX")]
    [SerializeField]
    private PlaySoundMonoCommand _jumpEchoSFX;
    
    [Header("Music")]
    [SerializeField]
    private ChangeBackgroundMusic _music;

    [Inject]
    private PlayerInputController _player;
    [Inject]
    private ScreenEffectsManager _screenEffectsManager;
    [Inject]
    private AudioManager _audioManager;

    /// <summary>
    /// Guards `Initialize` so the Yarn commands are registered only once, even when the cutscene is
    /// restarted from the context menu.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// World position captured before the first slide; both exits restore it so a later run starts
    /// from the same place.
    /// </summary>
    private Vector3 _initialPos;
    
    [ContextMenu("Start cutscene")]
    public void StartCutscene()
    {
        Initialize();
        
        spawnPoint.PlacePlayerAtSpawn();
        _player.transform.parent = spawnPoint.transform;
        _player.animationSystem.SetAnimationByName("kneelDepressed2");
        _music.ChangeMusicWithFadein(3);

        // Waits 2 seconds, then eases to local y 0 over 3 seconds. The dialogue only starts after
        // the slide completes, and `SetLink` ties the tween to this object's lifetime.
        transform
            .DOLocalMoveY(0, 3)
            .SetEase(Ease.InOutSine)
            .SetDelay(2)
            .SetLink(gameObject)
            .OnComplete(() =>
            {
                // Shows the cursor before the dialogue starts.
                Cursor.visible = true;
                _dialogueStarter.RunDialogueFromNode("Phase4");
            });
    }

    private void Initialize()
    {
        if (_isInitialized) return;

        var stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("PrepareToStartFinalBossFinalPhase", PrepareToStartFinalBossFinalPhase);
        stage.AddYarnCommand("GiveUpOnFight", GiveUpOnFight);

        _initialPos = transform.position;
        desktop4.SetLumiAnimationsToBlack();
        
        _isInitialized = true;
    }
    
    public IEnumerator PrepareToStartFinalBossFinalPhase()
    {
        _player.animationSystem.SetAnimationByName("despairJump");
        yield return new WaitForSeconds(1.5f);

        _jumpEchoSFX.PlaySound();
        _player.animationSystem.SetAnimationByName("spin");
        // Disables movement and makes the rigidbody kinematic, so the tween below moves the player
        // without physics or input interfering.
        _player.characterMovementController.enabled = false;
        _player.rigidbody.isKinematic = true;
        _audioManager.StopMusic(2.75f);

        // `SetRelative` raises the player 30 units above the current height over 1 second. Waiting
        // for completion keeps the teleport and fade from starting early.
        yield return _player.transform
            .DOMoveY(30, 1)
            .SetRelative(true)
            .SetEase(Ease.OutSine)
            .SetLink(_player.gameObject)
            .WaitForCompletion();
        
        // Moves the player to a fixed point high above the origin before the screen fades.
        _player.transform.position = new Vector3(0, 100, 0);

        yield return _screenEffectsManager
            .FadeIn(fadeoutColor, 2)
            .WaitForCompletion();

        // Position and parent are reset before this object is deactivated, so the next phase
        // starts from a clean hierarchy.
        transform.position = _initialPos;
        _player.transform.parent = null;
        
        gameObject.SetActive(false);
        
        phase5.gameObject.SetActive(true);
        phase5.Prebattle();
        
        // Fades from the colour back to the scene over 1 second while phase 5 begins its
        // prebattle.
        _screenEffectsManager.FadeOut(fadeoutColor, 1);
        gameObject.SetActive(false);
    }

    public IEnumerator GiveUpOnFight()
    {
        // Runs the player at speed 5 to the x of the first jump-down point, then restores the
        // "despairJump" animation.
        yield return ShinobiUtility.RunCharacterToSpeedBased(
            _player.transform,
            _player.spriteRenderer,
            jumpDownPoints[0].position.x,
            reverseDir: false,
            5f,
            runAnimation: "runEyesShadow",
            backOriginalAnim: "despairJump");
        yield return new WaitForSeconds(0.5f);

        _audioManager.StopMusic(2.5f);
        _player.animationSystem.SetAnimationByName("spin");
        // Spins the player along an arc to the second jump-down point, shaped by
        // `jumpDownAnimationCurve`. The fade only starts once the arc finishes.
        yield return ShinobiUtility
            .JumpObjectInArc(_player.transform, jumpDownPoints[1].position, 4, 1, jumpDownAnimationCurve)
            .WaitForCompletion();
        yield return _screenEffectsManager
            .FadeIn(fadeoutColor, 2)
            .WaitForCompletion();
        
        _screenEffectsManager.DissolveScreen();
        _player.transform.parent = null;
        
        // Restores this object's starting position before hiding it and handing back to desktop 4.
        transform.position = _initialPos;
        gameObject.SetActive(false);
        desktop4.ReturnToDesktop(4);
    }
}
