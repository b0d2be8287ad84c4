/*
 * Runs one desktop stage as a StageFunctions subclass. InitializeStage registers the Yarn commands
 * that start its scripted sequences, spawns the dog, and resumes from the phase stored in
 * $chapter4StagePhase, which SetDesktop4Savepoint writes and saves as the story moves on. In the
 * sonar minigame, SonarGame listeners call OutOfDistanceAction, which stores a pulse interval,
 * material, sound index and volume in fields that Update reads every frame to emit pulses at the
 * mouse. Entering correct folder index 2 ends the search through FindLumiGlitchBall. The other
 * coroutines animate the player, glitch ball, clones and outfit, and call their completion
 * callbacks at the end.
 */
using System.Collections;
using System.IO;
using Cinemachine;
using DG.Tweening;
using Yarn.Unity;
using Zenject;
using UnityEngine;
using Debug = UnityEngine.Debug;


/// <summary>
/// Stage logic lives here, but the audio manager, player, dialogue runner, save manager and desktop
/// managers it uses come from StageFunctions.
/// </summary>
public class Desktop4 : StageFunctions
{
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private Entity dogPrefab;
    /// <summary>
    /// Set by SpawnDog, which creates it only when it is null. Most methods below dereference it
    /// without a check, so they need SpawnDog to have run in InitializeStage first.
    /// </summary>
    public Entity dog { get; set; }

    [SerializeField] private SuperTextMesh[] _breakdownTexts;
    [SerializeField] private GameObject _glitchBall;

    [SerializeField] private AnimationSystem.AnimationReference[] _blackLumiAnimationReferences;
    [SerializeField] private RuntimeAnimatorController _clownNoseAnimatorAsset;
    [SerializeField] private SpriteRenderer shine;
    [SerializeField] private ParticleSystem transformParticleSystem;
    [SerializeField] private ParticleSystem _lumiDisappearsParticleSystem;
    [SerializeField] private SpriteRenderer _clownNoseSpriteRenderer;
    [SerializeField] private Material _clownNoseMaterial;
    /// <summary>
    /// Guards SetLumiAnimationsToBlack so the animation swap runs only once, even though both the
    /// outfit sequence and the free-mode load can call it.
    /// </summary>
    public bool changedOutfit { get; private set; }

    [Header("Sonar game")] 
    [SerializeField] private SonarGame _sonarGame;

    [SerializeField] private Material _regularSonarMaterial;
    [SerializeField] private Material _greenSonarMaterial;
    [SerializeField] private ParticleSystem _sonarParticlePrefab;

    [SerializeField] private AudioClip[] _sonarSFXs;
    /// <summary>
    /// Seconds between sonar pulses. OutOfDistanceAction replaces it with 2, 1 or 0.5 depending on
    /// how close the mouse is to the target.
    /// </summary>
    private float _timeToEmitSonarPulse = 1.5f;
    /// <summary>
    /// Multiplied by 0.5 in Update, so the loudest pulse plays at half volume.
    /// </summary>
    private float _sonarBaseVolume = 1;
    
    [Header("Boss")]
    [SerializeField] private DesktopBoss _desktopBoss;
    [SerializeField] private DesktopBossFirstPhase _firstPhase;

    [Header("SFX")]
    [SerializeField] private AudioClip _barkSFX;
    [SerializeField] private AudioClip _lumiScreamSFX;
    [SerializeField] private PlaySoundMonoCommand _glitchBallSFX;
    [SerializeField] private PlaySoundMonoCommand _dogTailBLinkSFX;
    
    [SerializeField] private PlaySoundMonoCommand _manyLumisSFX;
    [SerializeField] private PlaySoundMonoCommand _manyLumisDisappearSFX;

    [SerializeField] private PlaySoundMonoCommand _jumpEchoSFX;
    [SerializeField] private PlaySoundMonoCommand _transformationSFX;
    [SerializeField] private PlaySoundMonoCommand _transformationCompleteSFX;

    [Header("SFX")]
    [SerializeField] private ChangeBackgroundMusic _startMusic;
    [SerializeField] private ChangeBackgroundMusic _bitterTruthMusic;

    [Inject] private ExtendedWindowController _windowController;
    [Inject] private DiContainer _diContainer;

    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private LocalizationService _localizationManager;

    /// <summary>
    /// Points only at the most recent pulse. Update makes a new instance for each pulse.
    /// </summary>
    private ParticleSystem _sonarParticle;
    private Material _currentSonarMaterial;
    /// <summary>
    /// Grows by Time.deltaTime in Update. A pulse fires once it goes past _timeToEmitSonarPulse.
    /// </summary>
    private float _timeSinceLastSonarPulse;
    /// <summary>
    /// Index into _sonarSFXs. The onUpdate listener passes 0 (far), 1 (near) or 2 (over the
    /// target), so the array needs at least three clips.
    /// </summary>
    private int _sonarSFXIndex;

    /// <summary>
    /// Applies one proximity reading from the sonar listener. It stores the pulse settings that
    /// Update uses and picks which sonarIndicator animation the dog shows.
    /// </summary>
    private void OutOfDistanceAction(float timeToPulse, Material material, int sonarSFXIndex, float sonarVolume, bool isVeryClose, SonarGame.TargetIcon targetIcon)
    {
        // If the new interval is shorter, the timer jumps to that interval so a pulse fires within
        // a frame or two. For example, going from 2 s to 0.5 s sets the timer to 0.5: on the next
        // Update it is not yet greater and gets a deltaTime added, and on the frame after that it
        // fires. A longer interval keeps the timer running.
        if (timeToPulse < _timeToEmitSonarPulse)
        {
            _timeSinceLastSonarPulse = timeToPulse;
        }

        // Index mapping: no target or a far correct target gives 1, a correct target under the
        // mouse gives 2, and any other correctTypeIndex, including -1, gives 3.
        int sonarIndicatorIndex;
        
        if (targetIcon != null)
        {
            if (targetIcon.correctTypeIndex == 0) // If correct folder type
            {
                if (isVeryClose)
                {
                    sonarIndicatorIndex = 2;
                }
                else
                {
                    sonarIndicatorIndex = 1;
                }
            }
            else //If incorrect folder type
            {
                sonarIndicatorIndex = 3;
            }
        }
        else
        {
            sonarIndicatorIndex = 1;
        }

        string animationName = "sonarIndicator" + sonarIndicatorIndex;
        
        // The idle animation is always updated so the indicator comes back after other animations.
        // It is only played right away when the dog is on the ground, so a falling or dragged dog
        // is not interrupted.
        dog.properties.GetObjectOfType<CharacterRenderer>().idleAnimationName = animationName;
        if (dog.properties.GetObjectOfType<PlatformAttachable>().isOnGround)
        {
            dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName(animationName);
        }

        _timeToEmitSonarPulse = timeToPulse;
        _currentSonarMaterial = material;
        _sonarSFXIndex = sonarSFXIndex;
        _sonarBaseVolume = sonarVolume;
    }

    private void Update()
    {
        // Pulses run only while the game plays and the sonar is active. While the sonar is
        // inactive the timer stays frozen, because the increment sits in the else branch.
        if (_sonarGame.isPlaying)
        {
            //Sonar pulse
            if (_timeSinceLastSonarPulse > _timeToEmitSonarPulse && _sonarGame.isSonarActive)
            {
                _sonarParticle = Instantiate(_sonarParticlePrefab);
                // The pulse goes at the mouse cursor, turned from screen pixels into world space
                // through the main camera.
                _sonarParticle.transform.position = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                // sharedMaterial is set on each new instance, so green pulses and regular pulses
                // can both be on screen at the same time.
                _sonarParticle.GetComponent<ParticleSystemRenderer>().sharedMaterial = _currentSonarMaterial;
                _timeSinceLastSonarPulse = 0;
                _sonarParticle.Emit(1);
                _audioManager.PlaySoundOneShot(_sonarSFXs[_sonarSFXIndex], 0.5f * _sonarBaseVolume);
            }
            else
            {
                _timeSinceLastSonarPulse += Time.deltaTime;
            }
        }
    }


    /// <summary>
    /// Registers the stage's Yarn commands, prepares the window, dialogue UI and dog, and then
    /// restores the scene for the stored stage phase. The final switch is the single place where
    /// each savepoint becomes a scene state.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        Stage stage = GetComponentInParent<Stage>();

        stage.AddYarnCommand("LumiMentalBreakdown", LumiMentalBreakdown);
        stage.AddYarnCommand("LumiRunsAway", LumiRunsAway);
        stage.AddYarnCommand("ActivateSonarGame", ActivateSonarGame);
        stage.AddYarnCommand("ManyLumis", ManyLumis);
        stage.AddYarnCommand("LumiChangeOutfit", LumiChangeOutfit);
        stage.AddYarnCommand("StartFinalBossFight", StartFinalBossFight);

        stage.AddYarnCommand("PlayBitterTruth", () => { _bitterTruthMusic.ChangeMusic(); });
        stage.AddYarnCommand("StopMusicFade", (string[] parameters) =>
        {
            // Parsing with the invariant culture means a fade time such as "1.5" is read the same
            // way on every system locale.
            _audioManager.StopMusic(float.Parse(parameters[0], System.Globalization.CultureInfo.InvariantCulture));
        });

        stage.AddYarnCommand("SetDesktop4Savepoint", (string[] parameters) =>
        {
            SetDesktop4Savepoint(int.Parse(parameters[0]));
        });

        // Outside the editor, every other window is minimized and this one is brought to the
        // front. The two end-of-frame waits give the window changes time to take effect before the
        // scene is built.
        if (!Application.isEditor)
        {
            _windowController.MinimizeAllToDesktop();
            _windowController.BringThisToFront();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        dialogueUI.useSmallDialogueUI = true;
        dialogueUI.bubbleTransformToFollow = _player.transform;
        dialogueBubble.ForceRefresh();
        
        SpawnDog();
        // The dog is spawned, or kept if it already exists, before anything else uses the dog
        // property.
        dog.properties.GetObjectOfType<DesktopCharacter>().allowCollisionWithDesktopWindows = false;

        _clownNoseSpriteRenderer.gameObject.SetActive(_storyModeManager.clownNoseEnabled);

        _startDialogue.LoadYarnProgram();
        
        // A non-zero entry index overwrites the stored phase, so the switch below reads either the
        // requested entry point or the saved progress.
        InitalizeByEntryPoint(entryIndex);
        InitializeSonarGame();
        DissolveScreen();
        _variableStorage.SetValue("$currentPhase", 1);
        // Phase is read as a Yarn number and cast to int. A missing value that reads as 0 falls
        // into the first case.
        int stagePhase = (int)_dialogueRunner.variableStorage.GetValue("$chapter4StagePhase").AsNumber;

        _dialogueRunner.variableStorage.SetValue("$sonarActive", false);

        switch (stagePhase)
        {
            // Phases 0 and 1 both start the chapter from the beginning and save phase 1.
            case 0:
            case 1:
                SetupInitialStagePhase();
                SetDesktop4Savepoint(1);
                break;
            // Phase 2 resumes right before the sonar search. The dog setup finishes over time in a
            // coroutine.
            case 2:
                SetKLevReadyForSonarGame();
                SetDesktop4Savepoint(2);
                break;
            // Phases 3 to 5 place Lumi, set the poses, and restart the dialogue from the node that
            // matches that savepoint.
            case 3:
                PlaceLumi();
                _player.animationSystem.SetAnimationByName("sad2");
                dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("whimper");
                _startDialogue.RunDialogueFromNode("LumiFound");
                SetDesktop4Savepoint(3);
                break;
            case 4:
                PlaceLumi();
                _player.animationSystem.SetAnimationByName("serious2");
                dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("whimper");
                _startDialogue.RunDialogueFromNode("AskQuestionsSavePoint");
                SetDesktop4Savepoint(4);
                break;
            case 5:
                PlaceLumi();
                _player.animationSystem.SetAnimationByName("serious2");
                dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("serious");
                _startDialogue.RunDialogueFromNode("LumiTalksAboutHerPlan");
                SetDesktop4Savepoint(5);
                break;
            // Phase 6 and any higher value enter free mode and save phase 6. For example, entry
            // index 7 stores phase 7 and lands here, saves 6, and the check below moves the player
            // to (0, 200) and makes her kinematic.
            case 6:
            default:
                SetDesktop4Savepoint(6);
                SetLumiAnimationsToBlack();
                PlaceLumi();
                // Story and free states are both pointed at the same free-mode nodes, so either
                // mode resumes in the same place.
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Desktop4_Free1";
                _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "FreeModeMenu";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop4_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeModeMenu";
                // These flags are set here too, so loading straight into phase 6 still reads as if
                // the earlier dialogue had set them.
                _dialogueRunner.variableStorage.SetValue("$chapter4Started", true);
                _dialogueRunner.variableStorage.SetValue("$agreedToHelpHackTheComputer", true);
                _virtualDesktopManager.EnterFreeState(true);
                dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("serious");
                _player.animationSystem.SetAnimationByName("standSerious");

                if (entryIndex > 6)
                {
                    _player.transform.position = new Vector3(0,200,0);
                    _player.rigidbody.isKinematic = true;
                }

                break;
        }
    }
    
    /// <summary>
    /// Public entry that runs the coroutine on this component, so the sequence stops if the stage
    /// object is disabled.
    /// </summary>
    public void ReturnToDesktop(int phaseLost)
    {
        StartCoroutine(_ReturnToDesktop(phaseLost));
    }

    /// <summary>
    /// Resets the desktop after a lost boss phase and runs the give-up dialogue for that phase. For
    /// example, phaseLost 2 runs node "GiveUpPhase2" one frame plus one second later.
    /// </summary>
    private IEnumerator _ReturnToDesktop(int phaseLost)
    {
        _virtualDesktopManager.EnterDesktopMode();

        PlaceLumi();
        MoveDogToDefaultPosition();
        ToggleDogVisibile(true);
        
        _player.animationSystem.SetAnimationByName("sad2");
        _variableStorage.SetValue("$currentPhase", 1);
        // One frame passes before the dog's idle and current animation are set to "serious".
        yield return null;
        
        dog.GetComponentInChildren<CharacterRenderer>().idleAnimationName = "serious";
        dog.GetComponentInChildren<AnimationSystem>().ForceSetAnimation("serious");
        
        // Clears the boss's transformed flag so a later fight starts with the dog in its normal
        // state.
        _desktopBoss.dogTransformed = false;
        
        yield return new WaitForSeconds(1f);
        _startDialogue.RunDialogueFromNode("GiveUpPhase" + phaseLost);
    }

    /// <summary>
    /// Start-of-chapter setup for phases 0 and 1. It sets the dialogue nodes for both modes and
    /// applies the story state immediately.
    /// </summary>
    private void SetupInitialStagePhase()
    {
        PlaceLumi();
        _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Chapter4Start";
        _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "Desktop4_FreeMenu1";
        _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop4_Free1";
        _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Desktop4_FreeMenu1";
        _dialogueRunner.variableStorage.SetValue("$chapter4Started", true);
        _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);
        dog.GetComponentInChildren<CharacterRenderer>().idleAnimationName = "whimper";
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("whimper");
        _player.animationSystem.SetAnimationByName("horror");
        _startMusic.ChangeMusic();
    }

    /// <summary>
    /// An entry point of 0 leaves the saved phase alone. Any other value replaces it before
    /// InitializeStage reads it.
    /// </summary>
    public void InitalizeByEntryPoint(int entryPoint)
    {
        if (entryPoint != 0)
        {
            _dialogueRunner.variableStorage.SetValue("$chapter4StagePhase", entryPoint);
        }
    }

    private void SetKLevReadyForSonarGame()
    {
        StartCoroutine(_SetKLevReadyForSonarGame());
    }

    /// <summary>
    /// Shows "serious" for one second, then "tailBlinking", and points the dialogue bubble at the
    /// dog. It also enables the dog's menu, so the search can begin from there.
    /// </summary>
    private IEnumerator _SetKLevReadyForSonarGame()
    {
        dog.GetComponentInChildren<CharacterRenderer>().idleAnimationName = "serious";
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("serious");
        yield return new WaitForSeconds(1f);
        dog.GetComponentInChildren<CharacterRenderer>().idleAnimationName = "tailBlinking";
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("tailBlinking");
        _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop4_Free1";
        _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "StoryMode_LookingForLumiMenu";
        dog.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = true;
        dialogueUI.useSmallDialogueUI = true;
        dialogueUI.bubbleTransformToFollow = dog.transform;
        _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.freeState, true);
        yield return new WaitForSeconds(0.5f);
        // An endless loop plays the tail-blink sound once a second. Its id is the sound command,
        // so DOTween.Kill(_dogTailBLinkSFX) in ActivateSonarGame stops it. The link ends it if
        // that object is destroyed.
        DOTween.Sequence()
            .AppendCallback(() => { _dogTailBLinkSFX.PlaySound(); })
            .AppendInterval(1).SetLoops(-1)
            .SetId(_dogTailBLinkSFX)
            .SetLink(_dogTailBLinkSFX.gameObject);
    }

    /// <summary>
    /// Creates the dog only once, through the Zenject container so its fields get injected, as a
    /// sibling of this object under the same parent.
    /// </summary>
    private void SpawnDog()
    {
        if(dog == null)
        {
            dog = _diContainer.InstantiatePrefabForComponent<Entity>(dogPrefab, transform.parent);
            MoveDogToDefaultPosition();

            // Once the dog memory has been experienced, the dog can no longer be dropped into the
            // memory window.
            if(_dialogueRunner.variableStorage.GetValue("$experiencedDogMemory").AsBool)
            {
                dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow = false;
            }
        }
    }

    private void MoveDogToDefaultPosition()
    {
        // Puts the dog at x = -1 with its pivot on the top edge of the bottom collider.
        dog.transform.position = new Vector2(-1, _virtualDesktopManager.bottomCollider.bounds.max.y);
    }

    /// <summary>
    /// Sets the idle animation to "stand" even in the air. The bark animation and sound only play
    /// when the dog is grounded.
    /// </summary>
    private void DogSingleBark()
    {
        dog.properties.GetObjectOfType<CharacterRenderer>().idleAnimationName = "stand";

        if (dog.properties.GetObjectOfType<PlatformAttachable>().isOnGround)
        {
            dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("barkSingle");
            _audioManager.PlaySoundOneShot(_barkSFX);
        }
    }

    /// <summary>
    /// Shows each breakdown text 0.2 s apart, holds for 2 s, fades them all over 1 s, then hides
    /// them and crossfades the music. With N texts it takes 0.2·N + 3 s before onComplete.
    /// </summary>
    private IEnumerator LumiMentalBreakdown(System.Action onComplete)
    {
        _startMusic.StopMusic(0);
        _audioManager.PlaySoundOneShot(_lumiScreamSFX);

        string lumiScreamText = _localizationManager.GetTranslation("LumiScream");
        WaitForSeconds wait = new WaitForSeconds(0.2f);
        
        foreach(SuperTextMesh textRenderer in _breakdownTexts)
        {
            textRenderer.gameObject.SetActive(true);
            textRenderer.text = lumiScreamText;
            yield return wait;
        }

        yield return new WaitForSeconds(2);

        foreach(SuperTextMesh textRenderer in _breakdownTexts)
        {
            DOTween.ToAlpha(() => textRenderer.color, (value) => textRenderer.color = value, 0, 1).SetLink(textRenderer.gameObject);
        }

        yield return new WaitForSeconds(1);
        // Only the parent of the first text is deactivated, so the array must not be empty and the
        // texts are expected to share that parent.
        _breakdownTexts[0].transform.parent.gameObject.SetActive(false);

        _bitterTruthMusic.ChangeMusicWithCrossfade(0.5f);

        onComplete();
    }

    /// <summary>
    /// Turns the player into the glitch ball and flies it off screen, then starts the dog's sonar
    /// setup. The looped sound fades out over the same 5.5 s that the coroutine waits.
    /// </summary>
    private IEnumerator LumiRunsAway(System.Action complete)
    {
        _glitchBallSFX.CreateChannelLooped();
        _bitterTruthMusic.StopMusic(7f);

        // The ball appears 0.35 units above the player's sprite.
        _glitchBall.transform.position = new Vector3(_player.spriteRenderer.transform.position.x, _player.spriteRenderer.transform.position.y + 0.35f, _player.spriteRenderer.transform.position.z);
        _glitchBall.gameObject.SetActive(true);

        yield return new WaitForSeconds(0.75f);

        // Before the player is parked at (0, 100), she is detached from her platform, her trail is
        // cleared, and movement and physics are frozen, so she neither falls nor leaves a streak
        // while hidden.
        _player.characterMovementController.platformAttachable.DeattachPlatform();
        _player.transform.position = new Vector3(0, 100, 0);
        _player.characterRenderer.trailRendererController.trailRenderer.Clear();
        _player.characterMovementController.enabled = false;
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;

        // Blendable moves add together, so this vertical path and the horizontal one below run at
        // once. Up 10 over 2 s, then down 15 over 2.25 s, ends 5 units below the start.
        _glitchBall.transform.DOBlendableMoveBy(new Vector3(0, 10, 0), 2).SetEase(Ease.InOutSine).SetLink(_glitchBall).OnComplete(() => 
        {
            _glitchBall.transform.DOBlendableMoveBy(new Vector3(0, -15, 0), 2.25f).SetEase(Ease.InSine).SetLink(_glitchBall);
        });

        // Left 5 over 1 s, then four yoyo loops of 10 units at 1 s each. An even yoyo count
        // returns to the left point, so the ball ends 5 units left after 5 s.
        _glitchBall.transform.DOBlendableMoveBy(new Vector3(-5, 0, 0), 1).SetEase(Ease.InOutSine).SetLink(_glitchBall).OnComplete(() => 
        {
            _glitchBall.transform.DOBlendableMoveBy(new Vector3(10, 0, 0), 1).SetEase(Ease.InOutSine).SetLink(_glitchBall).SetLoops(4, LoopType.Yoyo);
        });

        _glitchBallSFX.DestroyChannelFade(4+1.5f);
        yield return new WaitForSeconds(4 + 1.5f);

        _glitchBall.gameObject.SetActive(false);
        complete();

        // The sonar setup starts after complete(), so the dialogue can go on while the dog
        // switches to its tail-blink state.
        SetKLevReadyForSonarGame();
    }

    /// <summary>
    /// Opens the system drive root in the OS shell and, if no game is running, starts the sonar
    /// game. The route is the index of "Windows" among the root's subfolders followed by the index
    /// of "System32" inside it.
    /// </summary>
    private void ActivateSonarGame()
    {
        // Returns the position of a named subfolder in Directory.GetDirectories order. Both paths
        // are normalized with GetFullPath and compared in lower case. If there is no match it logs
        // every candidate and throws.
        int GetSubfolderIndexByName(string parent, string name)
        {
            string[] directories = System.IO.Directory.GetDirectories(parent);
            string wantedPath = System.IO.Path.Combine(parent, name).ToLower();

            for(int i=0; i<directories.Length; i++)
            {
                if(System.IO.Path.GetFullPath(directories[i]).ToLower().Equals(System.IO.Path.GetFullPath(wantedPath)))
                {
                    return i;
                }
            }
            
            Debug.LogError("Failed to find index of " + wantedPath);
            for(int i=0; i<directories.Length; i++)
            {
                Debug.LogError(directories[i]);
            }
            
            throw new System.Exception("Failed to find index of subfolder " + name + " in " + parent);
        }
        
        
        // Gives the root of the drive that holds the system directory, for example the root of C:
        // when the system directory is on C:.
        string driveLetter = System.IO.Path.GetPathRoot(System.Environment.SystemDirectory);
        System.Diagnostics.Process.Start(driveLetter);
        
        if(_sonarGame.isPlaying == false)
        {
            // Stops the tail-blink sound loop started in _SetKLevReadyForSonarGame.
            DOTween.Kill(_dogTailBLinkSFX);

            int[] route= new[] { GetSubfolderIndexByName(driveLetter, "Windows"), GetSubfolderIndexByName(System.IO.Path.Combine(driveLetter, "Windows"), "System32")};
            _sonarGame.StartGame(driveLetter, route);
            _dialogueRunner.variableStorage.SetValue("$sonarActive", true);
        }
    }
    
    /// <summary>
    /// Attaches the sonar listeners once, during stage setup. onUpdate maps the target's distance
    /// to pulse settings, and the folder events drive the dog's reactions and
    /// $sonarGame_HierarchyOpen.
    /// </summary>
    private void InitializeSonarGame()
    {
        _sonarGame.onUpdate.AddListener((targetIcon) =>
        {
            if(_sonarGame.isSonarActive)
            {
                if(targetIcon == null)
                {
                    OutOfDistanceAction(2, _regularSonarMaterial, 0, 1, false, targetIcon);
                    return;
                }
                else
                {
                    // Mouse and icon rectangle are both in desktop pixel space. Note that vertical
                    // holds the rectangle's width and horizontal holds its height.
                    Vector2Int mousePos = _windowController.GetDesktopSpaceMousePosition();
                    var vertical = Mathf.Abs(targetIcon.folderItem.rect.left - targetIcon.folderItem.rect.right);
                    var horizontal = Mathf.Abs(targetIcon.folderItem.rect.top - targetIcon.folderItem.rect.bottom);

                    int referenceValue;
                    float referenceDistance;

                    // The shorter side of the icon sets the scale, and distance is measured only
                    // along that axis. For example, an icon 40 wide and 60 tall uses 40, and the
                    // horizontal gap to its center. A gap of 100 is more than 80, so the reading
                    // counts as far.
                    if(vertical < horizontal)
                    {
                        referenceValue = vertical;
                        referenceDistance = Mathf.Abs(targetIcon.folderItem.rect.center.Item1 - mousePos.x);
                    }
                    else if(horizontal < vertical)
                    {
                        referenceValue = horizontal;
                        referenceDistance = Mathf.Abs(targetIcon.folderItem.rect.center.Item2 - mousePos.y);
                    }
                    else
                    {
                        // For a square icon, the SonarGame's own distance to the target is used
                        // instead of a single axis.
                        referenceValue = vertical;
                        referenceDistance = targetIcon.distance;
                    }

                    // Far readings pulse every 2 s with the regular material, sound 0, full base
                    // volume.
                    if(referenceDistance > referenceValue * 2)
                    {
                        OutOfDistanceAction(2, _regularSonarMaterial, 0, 1, false, targetIcon);
                        return;
                    }
                    else
                    {
                        // Over the icon's rectangle and not type -1 gives a fast green pulse: 0.5
                        // s, sound 2, half base volume, very close. Anywhere else in range pulses
                        // every 1 s with sound 1 at 0.75.
                        if(targetIcon.correctTypeIndex != -1 
                            && mousePos.x > targetIcon.folderItem.rect.left && mousePos.x < targetIcon.folderItem.rect.right
                            && mousePos.y > targetIcon.folderItem.rect.top && mousePos.y < targetIcon.folderItem.rect.bottom)
                        {
                            OutOfDistanceAction(0.5f, _greenSonarMaterial, 2, 0.5f, true, targetIcon);
                        }
                        else
                        {
                            OutOfDistanceAction(1, _regularSonarMaterial, 1, 0.75f, false, targetIcon);
                        }
                    }
                }
            }
        });

        _sonarGame.onEnterIncorrectFolder.AddListener((childDirectories, folderDepth) => 
        {
            // Opening a wrong folder marks the hierarchy as closed for the dialogue and makes the
            // dog whimper.
            _variableStorage.SetValue("$sonarGame_HierarchyOpen", false);
            dog.GetComponentInChildren<CharacterRenderer>().animationSystem.SetAnimationByName("whimper");
        });
        
        _sonarGame.onEnterCorrectFolder.AddListener((folderIndex) => 
        {
            _variableStorage.SetValue("$sonarGame_HierarchyOpen", true);
            
            //Last hierarchy
            if(folderIndex == 2)
            {
                StartCoroutine(FindLumiGlitchBall());
            }
        });
        
        _sonarGame.onExitHierarchy.AddListener(() => 
        {
            // The idle is set to "whimper" in any case, but it is only played now if the dog is
            // grounded.
            dog.properties.GetObjectOfType<CharacterRenderer>().idleAnimationName = "whimper";

            if (dog.properties.GetObjectOfType<PlatformAttachable>().isOnGround)
            {
                dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("whimper");
            }

            _variableStorage.SetValue("$sonarGame_HierarchyOpen", false);
        });
    }

    /// <summary>
    /// Ends the search. It stops the sonar game, shows the glitch ball at the matching open window,
    /// flies it to the floor, puts the player back at that spot, and restarts the dialogue at
    /// "LumiFound".
    /// </summary>
    private IEnumerator FindLumiGlitchBall()
    {
        DogSingleBark();
        _sonarGame.StopGame();
        
        _dialogueRunner.variableStorage.SetValue("$sonarActive", false);
        _dialogueRunner.variableStorage.SetValue("$foundLumi", true);
        
        Vector2 targetPositionOnScreen = Vector2.zero;
        // The open windows are filled into the desktop manager's list, and the returned count
        // limits the loop.
        int openedWindowsCount = _windowController.GetOpenWindows(_virtualDesktopManager.openWindows);
        for(int i=0; i<openedWindowsCount; i++)
        {
            ExtendedWindowController.WindowInformation window = _virtualDesktopManager.openWindows[i];
            // Titles are compared in lower case with currentFolderTitle. If no window matches, the
            // zero vector is used directly as a world position and the ball starts at the world
            // origin.
            if(window.title.ToLower() == _sonarGame.currentFolderTitle)
            {
                targetPositionOnScreen = Camera.main.ScreenToWorldPoint(new Vector2(window.rect.X + window.rect.Width * 0.5f, window.rect.Y + window.rect.Height * 0.5f));
                break;
            }
        }
        
        _glitchBall.transform.position = targetPositionOnScreen;
        _glitchBall.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.5f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("serious");

        Vector2 blobPosition = _glitchBall.transform.position;
        Vector2 centerDistance = new Vector2(0 - blobPosition.x, 3 - blobPosition.y);
        
        // The ball first moves to (0, 3), then by this delta, so it ends at
        // pointAboveBottomCollider + 0.25. For example, with pointAboveBottomCollider at -4 the
        // delta is -6.75 and the final y is -3.75.
        float downPosDelta = _virtualDesktopManager.pointAboveBottomCollider - 3 + 0.25f;
        
        _glitchBall.transform.DOBlendableMoveBy(centerDistance, 2).SetEase(Ease.InOutSine).SetLink(_glitchBall).OnComplete(() => 
        {
            _glitchBall.transform.DOBlendableMoveBy(new Vector3(0, downPosDelta, 0), 3).SetEase(Ease.InOutSine).SetLink(_glitchBall);
        });

        // Five seconds covers the 2 s and 3 s moves above.
        yield return new WaitForSeconds(5);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("whimper");

        _player.canProcessCollision = true;
        dialogueBubble.transformToFollow = _player.transform;
        _player.entity.properties.GetObjectOfType<DesktopCharacter>().allowCollisionWithDesktopWindows = false;
        _player.characterRenderer.canSetAnimations = false;
        // The player is placed 0.25 below the ball, which is exactly pointAboveBottomCollider, and
        // her physics and movement are turned back on.
        _player.transform.position = _glitchBall.transform.position + new Vector3(0, -0.25f, 0);
        _player.characterMovementController.enabled = true;
        _player.rigidbody.isKinematic = false;
        _player.rigidbody.velocity = Vector2.zero;
        _player.animationSystem.SetAnimationByName("sad2");

        // Stopping the particle systems lets live particles fade during the second before the ball
        // is hidden.
        foreach(ParticleSystem particleSystem in _glitchBall.GetComponentsInChildren<ParticleSystem>()) {particleSystem.Stop();}

        yield return new WaitForSeconds(1);
        
        _glitchBall.gameObject.SetActive(false);

        // The running dialogue is stopped first so that "LumiFound" starts from a clean runner.
        _dialogueRunner.Stop();
        _startDialogue.RunDialogueFromNode("LumiFound");
    }

    /// <summary>
    /// Outfit-change sequence. The player spins up to y = 0, plays the 6 s transform effect, swaps
    /// to the black animations, floats down to the collider below her, then gets physics back and,
    /// after about 4 s, animation control. Only then does complete run.
    /// </summary>
    private IEnumerator LumiChangeOutfit(System.Action complete)
    {
        _player.animationSystem.SetAnimationByName("spin");
        _player.rigidbody.isKinematic = true;
        _player.characterMovementController.enabled = false;
        // Stops other systems from changing the player's animation while this sequence sets it
        // directly.
        _player.canSetAnimations = false;
        _jumpEchoSFX.PlaySound();
        _player.characterMovementController.platformAttachable.DeattachPlatform();
        
        yield return _player.transform.DOMoveY(0, 0.75f).SetEase(Ease.OutSine).SetLink(_player.gameObject).WaitForCompletion();
        _player.animationSystem.SetAnimationByName("gatherEnergy");
        yield return new WaitForSeconds(1);

        yield return StartCoroutine(TransformLumiStartAnimation());

        //Lumi disappears animation
        _lumiDisappearsParticleSystem.transform.position = _player.spriteRenderer.transform.parent.position;
        _lumiDisappearsParticleSystem.Play();
        _transformationCompleteSFX.PlaySound();

        // Called after the disappear particles so the swap is hidden by the effect. Because of the
        // changedOutfit guard, a second call does nothing.
        SetLumiAnimationsToBlack();
        
        // Forced so that "gatherEnergy" plays with the new black animation set even though it was
        // already the current animation name.
        _player.animationSystem.ForceSetAnimation("gatherEnergy");
        yield return new WaitForSeconds(2);

        //Moves Down
        yield return _player.transform.DOMoveY(GetColliderUnderLumi().y, 3).SetEase(Ease.InOutSine).SetLink(_player.gameObject).WaitForCompletion();
        
        _player.animationSystem.SetAnimationByName("eyesClosed");

        _player.rigidbody.isKinematic = false;
        _player.characterMovementController.enabled = true;

        yield return new WaitForSeconds(2);

        _player.animationSystem.SetAnimationByName("openEyes");
        yield return new WaitForSeconds(2);

        _player.canSetAnimations = true;

        complete();
    }

    /// <summary>
    /// Shows a glowing copy of the player's sprite and a particle burst that grows over 6 seconds
    /// of frame time, then removes both.
    /// </summary>
    public IEnumerator TransformLumiStartAnimation()
    {
        _transformationSFX.PlaySound();
        shine.gameObject.SetActive(true);
        // The shine is parented to the player's sprite at zero offset and takes its sprite and
        // flip, so it covers the player exactly.
        shine.transform.parent = _player.spriteRenderer.transform;
        shine.transform.localPosition = Vector3.zero;
        shine.sprite = _player.spriteRenderer.sprite;
        shine.flipX = _player.spriteRenderer.flipX;

        shine.color = new Color(1, 1, 1, 0);
        DOTween.ToAlpha(() => shine.color, (value) => shine.color = value, 1, 1f).SetEase(Ease.InOutSine).SetLink(shine.gameObject);

        transformParticleSystem.transform.position = _player.spriteRenderer.transform.parent.position;
        transformParticleSystem.Play();
        // Particle modules are handles to the system, so assigning through emission and main
        // changes the running particle system.
        var emission = transformParticleSystem.emission;
        var main = transformParticleSystem.main;

        float startSize = main.startSizeMultiplier;
        // Each frame the shine copies the current sprite so it follows the animation. Emission
        // grows by 10 per second from 1, reaching about 61 per second near t = 6, and start size
        // grows by one unit per second.
        for(float timePassed = 0; timePassed < 6; timePassed += Time.deltaTime)
        {
            shine.sprite = _player.spriteRenderer.sprite;
            emission.rateOverTime = 1 + timePassed * 10;
            main.startSizeMultiplier = startSize + timePassed;
            yield return null;
        }

        shine.gameObject.SetActive(false);
        transformParticleSystem.Stop();
        transformParticleSystem.Clear();
    }

    /// <summary>
    /// Swaps the player to the black animation references and gives the first child of the
    /// animator's object the clown-nose controller. That child must exist and must have an
    /// Animator.
    /// </summary>
    public void SetLumiAnimationsToBlack()
    {
        if (changedOutfit)
        {
            return;
        }
        
        _player.animationSystem.ReplaceAnimationReferences(_blackLumiAnimationReferences);
        _player.animationSystem.animator.transform.GetChild(0).GetComponent<Animator>().runtimeAnimatorController = _clownNoseAnimatorAsset;
        changedOutfit = true;
    }

    /// <summary>
    /// Fades the dog's sprite over 0.5 s and turns physics and every child collider on or off, so a
    /// hidden dog neither falls nor collides.
    /// </summary>
    public void ToggleDogVisibile(bool visible)
    {
        if(visible)
        {
            dog.properties.GetObjectOfType<SpriteRenderer>().DOFade(1, 0.5f).SetLink(dog.gameObject);
            dog.properties.GetObjectOfType<Rigidbody2D>().isKinematic = false;

            foreach(Collider2D collider in dog.GetComponentsInChildren<Collider2D>())
            {
                collider.enabled = true;
            }
        }
        else
        {
            dog.properties.GetObjectOfType<SpriteRenderer>().DOFade(0, 0.5f).SetLink(dog.gameObject);
            dog.properties.GetObjectOfType<Rigidbody2D>().isKinematic = true;

            foreach(Collider2D collider in dog.GetComponentsInChildren<Collider2D>())
            {
                collider.enabled = false;
            }
        }
    }

    /// <summary>
    /// Turns dragging, menu, movement and animation control on or off together, so the dog is
    /// either fully interactive or fully scripted.
    /// </summary>
    public void ToggleDogDraggable(bool draggable)
    {
        dog.properties.GetObjectOfType<DesktopCharacter>().canDrag = draggable;
        dog.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = draggable;
        dog.properties.GetObjectOfType<CharacterMovementController>().enabled = draggable;
        dog.properties.GetObjectOfType<CharacterRenderer>().canSetAnimations = draggable;
    }
    
    private void StartFinalBossFight()
    {
        // The player's menu is disabled before the boss fight starts.
        _player.entity.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = false;
        _desktopBoss.StartBossFight(false);
    }

    public void ToggleDesktop(bool toggle)
    {
        if(toggle) _virtualDesktopManager.EnterDesktopMode();
        else _virtualDesktopManager.ExitDesktopMode();
    }

    public void SetDogAnimationAsIdleMonster()
    {
        dog.properties.GetObjectOfType<AnimationSystem>().ForceSetAnimation("idleMonster");
    }

    /// <summary>
    /// Stores the phase that InitializeStage reads on the next load and saves right away, so every
    /// savepoint is written to disk when it is reached.
    /// </summary>
    public void SetDesktop4Savepoint(int entryPoint)
    {
        _dialogueRunner.variableStorage.SetValue("$chapter4StagePhase", entryPoint);
        _saveManager.SaveGame();
    }

    /// <summary>
    /// Filled by ManyLumis with parameter 0 and used by any other parameter, so the creating call
    /// has to come before the removing one.
    /// </summary>
    private SpriteRenderer[] _lumiClones;
    [SerializeField] private Sprite _cloneClownNose;

    private void ManyLumis(string[] parameters)
    {
        // Parameter "0" creates the clones. Any other number fades and destroys them.
        if(int.Parse(parameters[0]) == 0)
        {
            // 46 clones. Alpha goes from 0.8 for i = 0 down to about 0.21 for i = 45, so later
            // clones are fainter.
            _lumiClones = new SpriteRenderer[46];
            
            _manyLumisSFX.PlaySound();

            for(int i=0; i<_lumiClones.Length; i++)
            {
                SpriteRenderer clone = new GameObject("LumiClone #" + i).AddComponent<SpriteRenderer>();
                clone.sprite = _player.spriteRenderer.sprite;
                clone.flipX = _player.spriteRenderer.flipX;
                clone.color = new Color(1, 1, 1, 0.8f - 0.6f * ((float)i / _lumiClones.Length));

                // When the clown nose is on, each clone gets a nose child with the same fade, 0.1
                // units toward the camera so it draws over the clone.
                if (_storyModeManager.clownNoseEnabled)
                {
                    SpriteRenderer clownNose = new GameObject("Clown nose").AddComponent<SpriteRenderer>();
                    clownNose.transform.parent = clone.transform;
                    clownNose.transform.localPosition = new Vector3(0, 0, -0.1f);
                    clownNose.sprite = _cloneClownNose;
                    clownNose.flipX = _player.spriteRenderer.flipX;
                    clownNose.color = new Color(1, 1, 1, 0.8f - 0.6f * ((float)i / _lumiClones.Length));
                    clownNose.sharedMaterial = _clownNoseMaterial;
                }
                
                clone.transform.position = _player.transform.position;
                
                // Even indexes move right and odd ones move left, in mirrored pairs. i = 0 and 1
                // go 0.25 units, i = 2 and 3 go 0.75, and in general the offset is (even index +
                // 1) × 0.25. With SetSpeedBased the 10 is units per second, not a duration.
                int direction = i % 2 == 0 ? 1 : -1;
                float speed = ((i%2 == 0? i : i-1) + 1) * 0.25f;
                clone.transform.DOMoveX(_player.transform.position.x + (speed * direction), 10).SetEase(Ease.OutSine).SetLink(clone.gameObject).SetSpeedBased().OnComplete(() =>
                {
                    // When it arrives, each clone starts jittering by 0.05 units on each axis,
                    // updated every 5 frames.
                    Vibrator vibrator = clone.gameObject.AddComponent<Vibrator>();
                    vibrator.vibrationStrengh = new Vector2(0.05f, 0.05f);
                    vibrator.framesPerUpdate = 5;
                });

                _lumiClones[i] = clone;
            }
        }
        else
        {
            _manyLumisDisappearSFX.PlaySound();

            for(int i=0; i<_lumiClones.Length; i++)
            {
                // A per-iteration copy of the index is captured, because all callbacks from a for
                // loop share one i, which would equal the array length by the time the fades
                // finish.
                int iterator = i;
                _lumiClones[i].DOFade(0, 1).SetEase(Ease.InOutSine).SetLink(_lumiClones[i].gameObject).OnComplete(()=> {Destroy(_lumiClones[iterator].gameObject);});
                
                // The nose is faded on its own, and it is destroyed along with its parent clone
                // when that clone's fade finishes.
                if (_storyModeManager.clownNoseEnabled)
                {
                    _lumiClones[i].transform.GetChild(0).GetComponent<SpriteRenderer>().DOFade(0, 1)
                        .SetEase(Ease.InOutSine)
                        .SetLink(_lumiClones[i].transform.GetChild(0).gameObject);
                }
            }
        }
    }
}
