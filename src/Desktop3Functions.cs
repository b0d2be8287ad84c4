/*
 * Sets up a desktop stage where a dog character helps the player hunt for a hidden file with a
 * hot-and-cold sonar game, then decrypt it and load a memory. InitializeStage registers Yarn
 * commands and a function, spawns the dog, and asks the file manager to build a folder hierarchy
 * under a "Lumi_" folder on the user's desktop. It then wires SonarGame events that retune the
 * pulse timing, colour, sound and dog animation, which Update reads each frame to emit pulses at
 * the mouse. Dialogue drives the later steps (folder checks, file drop, decryption timer, memory
 * loader, idle game) through the registered commands, which mostly report back through an
 * onComplete callback. Story progress lives in Yarn variables and the save's dialogue node names,
 * so a reloaded stage resumes where the player left off.
 */
using System;
using System.Collections;
using System.IO;
using DG.Tweening;
using SharedOutcoreLibraries;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Yarn;
using Yarn.Unity;
using Zenject;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public class Desktop3Functions : StageFunctions
{
    /// <summary>
    /// Used to start dialogue nodes from sonar game events, and to load the Yarn program during
    /// initialization.
    /// </summary>
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private ParticleSystem _sonarParticlePrefab;
    [SerializeField] private Entity dogPrefab;
    /// <summary>
    /// Set by SpawnDog, which creates the dog only while this is null; the sonar listeners, barks
    /// and memory loader all assume it has been set.
    /// </summary>
    public Entity dog { get; set; }

    [SerializeField] private GameObject decryptParticlePrefab;
    [SerializeField] private Material _regularSonarMaterial;
    [SerializeField] private Material _greenSonarMaterial;
    [SerializeField] private AudioClip _decryptParticleSFX;
    [SerializeField] private AudioClip[] _sonarSFXs;
    [SerializeField] private AudioClip _barkSFX;
    [SerializeField] private AudioClip _fileDropSFX;
    [SerializeField] private AudioClip _staticSFX;

    /// <summary>
    /// Seconds between sonar pulses; starts at 1.5 and is then replaced by SetSonarVariables on
    /// each sonar update.
    /// </summary>
    private float _timeToEmitSonarPulse = 1.5f;
    private ParticleSystem _sonarParticle;
    private float _timeSinceLastSonarPulse = 0f;

    // Game
    private bool _isReadyToRunHotColdGame = false;
    private string _rootFolder;
    /// <summary>
    /// The same array goes to both CreateFile4FolderHierarchy and SonarGame.StartGame, so the
    /// hierarchy that is built and the one that is searched stay in step.
    /// </summary>
    private int[] _filePathIndicies = new int[] { 19, 7, 4 };
    [Inject] private YarnStaticCommands _yarnStaticCommands;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private LumiFileManager _lumiFileManager;
    [Inject] private DiContainer _diContainer;
    [Inject] private MemoryLoaderProcessManager _memoryLoaderProcessManager;
    [Inject] private YarnStaticCommands _yarnCommands;
    [Inject] private SonarGame _hotAndColdGame;
    [Inject] private DecryptionProgressBarManager _decrypionProgressBarManager;
    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private IdleGameManager _idleGameManager;
    /// <summary>
    /// Closes the decryption progress bar and unhooks PlayAfterDecryptionNode, so the manager does
    /// not call back into a destroyed stage.
    /// </summary>
    private void OnDestroy()
    {
        _decrypionProgressBarManager.CloseProgressBar();
        _decrypionProgressBarManager.onEnoughTimePassed.RemoveListener(PlayAfterDecryptionNode);
    }


    /// <summary>
    /// Commands and the function are registered before the first yield, so they exist even while
    /// the coroutine waits for frames. Outside the editor, other windows are minimized and two
    /// end-of-frame waits let the window changes settle before the dialogue UI and characters are
    /// placed.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        var stage = GetComponentInParent<Stage>();

        // Commands
        stage.AddYarnCommand("StartHotColdGame", () => StartCoroutine(_RunHotColdGame()));
        stage.AddYarnCommand("OpenMemoryLoader", () => StartCoroutine(OpenMemoryLoader()));
        stage.AddYarnCommand("CheckIfLumiFolderIsOpen", (_, onComplete) => CheckIfLumiFolderIsOpen(onComplete));
        stage.AddYarnCommand("WaitForLumiFolderToOpen", (_, onComplete) => WaitForLumiFolderToOpen(onComplete));
        stage.AddYarnCommand("WaitForFile4Drop", (_, onComplete) => WaitForFile4Drop(onComplete));
        stage.AddYarnCommand("OpenDecryptionProgressBar", (_, onComplete) => OpenDecryptionProgressBar(onComplete));
        stage.AddYarnCommand("AllowOpeningDecryptionProgressBar", AllowOpeningDecryptionProgressBar);
        stage.AddYarnCommand("OpenIdleGame", (_, onComplete) => StartCoroutine(OpenIdleGame(onComplete)));
        stage.AddYarnCommand("WaitUntilGameOpens", (_, onComplete) => WaitUntilGameOpens(onComplete));

        // Functions
        stage.AddYarnFunction("IsLumiFolderOpenAtRoot", 0, (Value[] parameters) => _isLumiFolderOpenAtRoot);
        // Creates an initial sonar particle instance; Update later creates a fresh instance for
        // every pulse.
        _sonarParticle = Instantiate(_sonarParticlePrefab);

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
        PlaceLumi();
        SpawnDog();

        _variableStorage.SetValue("$decryptionProgressBarOpen", false);

        // Initiialize game
        _rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Lumi_");
        // The callback sets the ready flag that _RunHotColdGame polls, so the game cannot start
        // until the hierarchy exists.
        _lumiFileManager.CreateFile4FolderHierarchy(_rootFolder, _filePathIndicies,
            () => _isReadyToRunHotColdGame = true);

        _currentSonarMaterial = _regularSonarMaterial;

        _dialogueRunner.variableStorage.SetValue("$sonarActive", false);
        // Each sonar update picks one of three pulse settings: none or far away (2 s, regular,
        // sound 0, volume 1), near (1 s, regular, sound 1, volume 0.75), or over a correct icon
        // (0.5 s, green, sound 2, volume 0.5).
        _hotAndColdGame.onUpdate.AddListener((SonarGame.TargetIcon targetIcon) =>
        {
            if (_hotAndColdGame.isSonarActive)
            {
                if (targetIcon == null)
                {
                    SetSonarVariables(2.0f, _regularSonarMaterial, 0, 1.0f, false);
                    return;
                }

                var mouse_pos = _windowController.GetDesktopSpaceMousePosition();
                // Distance is measured along the icon's shorter side. For an icon 64 wide and 80
                // tall, lowerBound is 64 and distance is the horizontal gap between the icon
                // centre and the mouse; a square icon uses SonarGame's own distance.
                int iconWidth = Mathf.Abs(targetIcon.folderItem.rect.left - targetIcon.folderItem.rect.right);
                int iconHeight = Mathf.Abs(targetIcon.folderItem.rect.top - targetIcon.folderItem.rect.bottom);
                int lowerBound;
                float distance;
                if (iconWidth < iconHeight)
                {
                    lowerBound = iconWidth;
                    distance = Mathf.Abs(targetIcon.folderItem.rect.center.Item1 - mouse_pos.x);
                }
                else if (iconHeight < iconWidth)
                {
                    lowerBound = iconHeight;
                    distance = Mathf.Abs(targetIcon.folderItem.rect.center.Item2 - mouse_pos.y);
                }
                else
                {
                    lowerBound = iconWidth;
                    distance = targetIcon.distance;
                }

                // Continuing the 64-wide example, a gap over 128 counts as far away and gives the
                // slow regular pulse.
                if (distance > lowerBound * 2)
                {
                    SetSonarVariables(2.0f, _regularSonarMaterial, 0, 1.0f, false);
                    return;
                }

                // Counts as very close only when the icon has a correct type index (not -1) and
                // the mouse is strictly inside its rect; y grows downward here because top is
                // compared as the lower bound.
                if (targetIcon.correctTypeIndex != -1 && 
                    mouse_pos.x > targetIcon.folderItem.rect.left && mouse_pos.x < targetIcon.folderItem.rect.right && 
                    mouse_pos.y > targetIcon.folderItem.rect.top && mouse_pos.y < targetIcon.folderItem.rect.bottom)
                {
                    SetSonarVariables(0.5f, _greenSonarMaterial, 2, 0.5f, true);
                    return;
                }

                SetSonarVariables(1f, _regularSonarMaterial, 1, 0.75f, false);
            }

            void SetSonarVariables(float timeToPulse, Material material, int sonarSFXIndex, float sonarVolume, bool isVeryClose)
            {
                // When the new interval is shorter, elapsed time is set equal to it, so a pulse
                // fires about two frames later instead of after a full wait. Going from 2.0 to
                // 0.5, elapsed becomes 0.5: Update adds deltaTime on the next frame (0.5 is not
                // greater than 0.5) and emits on the frame after that.
                if (timeToPulse < _timeToEmitSonarPulse)
                {
                    _timeSinceLastSonarPulse = timeToPulse;
                }

                int childDirectories;
                if (targetIcon != null)
                {
                    // Picks which sonarIndicator animation (1 to 3) the dog shows: index 0 gives 2
                    // when very close and 1 otherwise, indices 2, 4 and 6 give 3, and anything
                    // else gives 1.
                    childDirectories = targetIcon.correctTypeIndex switch
                    {
                        0 => isVeryClose ? 2 : 1,
                        2 or 4 or 6 => 3,
                        _ => 1,
                    };
                }
                else
                {
                    childDirectories = 1;
                }

                string animName = "sonarIndicator" + childDirectories;
                // The idle animation is always updated so the dog shows it after landing; it is
                // played at once only if the dog is on the ground.
                dog.properties.GetObjectOfType<CharacterRenderer>().idleAnimationName = animName;
                if (dog.properties.GetObjectOfType<PlatformAttachable>().isOnGround)
                {
                    dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName(animName);
                }

                _timeToEmitSonarPulse = timeToPulse;
                _currentSonarMaterial = material;
                _sonarSFXIndex = sonarSFXIndex;
                _sonarBaseVolume = sonarVolume;
            }
        });

        string closestIconOutsideMainScreenDialogueName = "ClosestIconOutsideMainScreen";
        // Plays the off-screen hint node at most once, because the flag is cleared here and no
        // code in this class sets it back to true; it is also skipped while that node is already
        // running.
        _hotAndColdGame.onClosestIconOutsideMainscreen.AddListener(() =>
        {
            if (_allowOutOfScreenDialogue && _dialogueRunner.CurrentNodeName != closestIconOutsideMainScreenDialogueName)
            {
                _allowOutOfScreenDialogue = false;
                _startDialogue.RunDialogueFromNode(closestIconOutsideMainScreenDialogueName);
            }
        });

        // Only wrong items at depth 3 count. The first and second each bark, play
        // OnWrongFileFound1 or OnWrongFileFound2 and stop the game; from the third on, the counter
        // still rises but nothing else happens.
        _hotAndColdGame.onEnterIncorrectFolder.AddListener((int childDirectories, int folderDepth) =>
        {
            if (folderDepth == 3)
            {
                ++_numberOfTimesWrongFileWasFound;
                if (_numberOfTimesWrongFileWasFound < 3)
                {
                    DogSingleBark();
                    _startDialogue.RunDialogueFromNode("OnWrongFileFound" + _numberOfTimesWrongFileWasFound);
                    _hotAndColdGame.StopGame();
                }
            }
        });

        // Reaching folder index 3 ends the hunt: the sonar flag is cleared and any running
        // dialogue is stopped before LastFileFound starts.
        _hotAndColdGame.onEnterCorrectFolder.AddListener((int folderIndex) =>
        {
            if (folderIndex == 3)
            {
                DogSingleBark();
                _hotAndColdGame.StopGame();
                _dialogueRunner.variableStorage.SetValue("$sonarActive", false);
                _dialogueRunner.Stop();
                _startDialogue.RunDialogueFromNode("LastFileFound");
            }
        });

        _hotAndColdGame.onExitHierarchy.AddListener(() =>
        {
            dog.properties.GetObjectOfType<CharacterRenderer>().idleAnimationName = "stand";
            if (dog.properties.GetObjectOfType<PlatformAttachable>().isOnGround)
            {
                dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
            }
        });

        // The Yarn program is loaded before InitalizeByEntryPoint writes to the variable storage
        // and before the variables are read below.
        _startDialogue.LoadYarnProgram();
        
        // Entry points 2 to 4 set $chapter3Started, so the check below then takes the
        // PlayFreeState branch; entry points 0 and 1 leave it as it was.
        InitalizeByEntryPoint(entryIndex);

        DissolveScreen();
        // The drag listener is only needed until the file has been dropped once, which
        // OnLastFileDrag records in $file4Dropped.
        if (!_dialogueRunner.variableStorage.GetValue("$file4Dropped").AsBool)
        {
            ListenToFile4Drop();
        }

        if (!_dialogueRunner.variableStorage.GetValue("$chapter3Started").AsBool)
        {
            _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Chapter3Start";
            _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "Desktop3_FreeMenu1";

            _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop3_Free1";
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Desktop3_FreeMenu1";
            _dialogueRunner.variableStorage.SetValue("$chapter3Started", true);
            
            _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);
        }
        else
        {
            PlayFreeState();
        }
    }

    /// <summary>
    /// Rewrites the saved node names and Yarn variables so the stage starts at a chosen story
    /// point; case 0 changes nothing, and unknown values do the same.
    /// </summary>
    public void InitalizeByEntryPoint(int entryPoint)
    {
        switch (entryPoint)
        {
            // chapter completed / just play
            case 0:

                break;

            // meets dog
            case 1:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Chapter3Start";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop3_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Desktop3_FreeMenu1";
                break;

            // play hot and cold
            case 2:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "AgreedToLookForLastFile";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop3_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Desktop3_FreeMenu1";
                _dialogueRunner.variableStorage.SetValue("$chapter3Started", true);
                // Clearing the stored start time makes StartDecryptionProgressBar begin a fresh
                // timer from the current time.
                _dialogueRunner.variableStorage.SetValue("$file4InitialTimeSet", "");
                break;

            // decrypt file
            case 3:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "StartDecryption";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop3_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Desktop3_FreeMenu1";
                _dialogueRunner.variableStorage.SetValue("$chapter3Started", true);
                _dialogueRunner.variableStorage.SetValue("$file4InitialTimeSet", "");
                _dialogueRunner.variableStorage.SetValue("$canOpenDecryptionProgressBar", true);
                break;

            // after decryption
            case 4:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "AfterDecryption";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Desktop3_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Desktop3_FreeMenu1";
                _dialogueRunner.variableStorage.SetValue("$chapter3Started", true);
                break;
        }
    }

    /// <summary>
    /// The idle animation is reset to stand whether or not the dog is grounded, but the bark
    /// animation and sound only play when it is on the ground.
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

    private void AllowOpeningDecryptionProgressBar()
    {
        _variableStorage.SetValue("$canOpenDecryptionProgressBar", true);
        // Saves right away so the permission survives a restart.
        _saveManager.SaveGame();
    }

    /// <summary>
    /// Polls once per frame until the hierarchy-creation callback has set the ready flag.
    /// </summary>
    private IEnumerator _RunHotColdGame()
    {
        while (!_isReadyToRunHotColdGame)
        {
            yield return null;
        }

        _dialogueRunner.variableStorage.SetValue("$sonarActive", true);
        _hotAndColdGame.StartGame(_rootFolder, _filePathIndicies);
    }

    /// <summary>
    /// Watches for a drag of item 3 from the file manager. If no WaitForFile4Drop coroutine has
    /// ever been started, LastFileDropped is played here; otherwise that coroutine ends the waiting
    /// command instead. The field is never reset to null, so after the first WaitForFile4Drop call
    /// this branch no longer plays the node.
    /// </summary>
    private void ListenToFile4Drop()
    {
        StartCoroutine(_lumiFileManager.WaitForFileDragCoroutine(3, () =>
        {
            _yarnCommands.EnableDialogueInput(true);
            OnLastFileDrag();
            if (_waitForFile4DropCoroutine == null)
            {
                _yarnCommands.PlayNode("LastFileDropped");
            }
        }));
    }

    private bool _allowOutOfScreenDialogue = true;

    private void WaitForFile4Drop(Action onComplete)
    {
        _waitForFile4DropCoroutine = StartCoroutine(_WaitForFile4DropCoroutine(onComplete));
    }

    private Coroutine _waitForFile4DropCoroutine = null;

    /// <summary>
    /// Blocks dialogue input for as long as the file manager is still waiting for the file,
    /// checking once per end of frame, then restores input and lets the Yarn command continue.
    /// </summary>
    private IEnumerator _WaitForFile4DropCoroutine(Action onComplete)
    {
        var waitFrame = new WaitForEndOfFrame();
        _dialogueRouter.enableDialogueInput = false;

        while (_lumiFileManager.isWaitingForFile)
        {
            yield return waitFrame;
        }

        _dialogueRouter.enableDialogueInput = true;
        onComplete();
    }

    private bool _isLumiFolderOpenAtRoot;

    /// <summary>
    /// A window handle of 0 means no Explorer window is open at the root folder. The result is
    /// cached for the IsLumiFolderOpenAtRoot Yarn function, so this command must run before that
    /// function is read.
    /// </summary>
    private void CheckIfLumiFolderIsOpen(Action onComplete)
    {
        _windowController.GetExplorerWindowHWMD(_rootFolder, hwmdInt =>
        {
            _isLumiFolderOpenAtRoot = hwmdInt != 0;
            onComplete();
        });
    }

    private void OnLastFileDrag()
    {
        dog.properties.GetObjectOfType<CharacterRenderer>().idleAnimationName = "stand";
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
        _dialogueRunner.variableStorage.SetValue("$file4Dropped", true);
        _audioManager.PlaySoundOneShot(_fileDropSFX);
        _hotAndColdGame.StopGame();
        this.StartCoroutine(this.PlayStaticSFXDelay());
    }

    /// <summary>
    /// Static plays at 0.7 volume for 0.1 s, goes silent for 0.15 s, plays for another 0.25 s and
    /// is then destroyed, about 0.5 s in total.
    /// </summary>
    private IEnumerator PlayStaticSFXDelay()
    {
        var staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true);
        staticChannel.UpdateCurrentVolume(0.7f);
        yield return new WaitForSeconds(0.1f);
        staticChannel.UpdateCurrentVolume(0f);
        yield return new WaitForSeconds(0.15f);
        staticChannel.UpdateCurrentVolume(0.7f);
        yield return new WaitForSeconds(0.25f);
        staticChannel.Destroy();
    }

    private void WaitForLumiFolderToOpen(Action onComplete)
    {
        Debug.Log("DEBUG: Waiting for Lumi folder to open: " + _rootFolder);
        // Completes only once an Explorer window showing the root folder becomes active.
        _windowController.WaitForExplorerWindowToBeActive(new [] { new WaitForExplorerWindowToBeInFrontMessage.WindowLocation { locationName = "", locationURL = _rootFolder } }, () =>
        {
            Debug.Log("DEBUG: Lumi folder is in front");
            onComplete();
        });
    }

    private void OpenDecryptionProgressBar(Action onComplete)
    {
        StartDecryptionProgressBar(onComplete);
    }

    private void SpawnDog()
    {
        if (dog == null)
        {
            // The dog is placed at x = -1 with its position resting on the top edge of the bottom
            // collider.
            dog = _diContainer.InstantiatePrefabForComponent<Entity>(dogPrefab, transform.parent);
            dog.transform.position = new Vector2(-1.0f, _virtualDesktopManager.bottomCollider.bounds.max.y);

            if (_dialogueRunner.variableStorage.GetValue("$experiencedDogMemory").AsBool)
            {
                dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow = false;
            }
        }
    }

    private void StartDecryptionProgressBar(Action onComplete)
    {
        // Removing before adding keeps exactly one listener however many times the bar is opened.
        _decrypionProgressBarManager.onEnoughTimePassed.RemoveListener(PlayAfterDecryptionNode);
        _decrypionProgressBarManager.onEnoughTimePassed.AddListener(PlayAfterDecryptionNode);

        DateTime fileStartTime;
        // The start time is stored as a tick count string, with empty or "null" meaning unset.
        // Once Now's ticks are saved, a later opening parses the same ticks, so decryption
        // progress counts from the first opening. long.Parse throws if the stored text is not a
        // number.
        if (_dialogueRunner.variableStorage.GetValue("$file4InitialTimeSet").AsString != "null" &&
            !string.IsNullOrEmpty(_dialogueRunner.variableStorage.GetValue("$file4InitialTimeSet").AsString))
        {
            fileStartTime = new DateTime(long.Parse(_dialogueRunner.variableStorage.GetValue("$file4InitialTimeSet").AsString));
        }
        else
        {
            fileStartTime = DateTime.Now;
            _dialogueRunner.variableStorage.SetValue("$file4InitialTimeSet", fileStartTime.Ticks.ToString());
        }

        _decrypionProgressBarManager.OpenProgressBar(fileStartTime, () =>
        {
            onComplete?.Invoke();
        });
    }

    private void PlayAfterDecryptionNode()
    {
        _yarnCommands.PlayNode("AfterDecryption");
    }

    /// <summary>
    /// Plays the dog's decrypt sequence before opening the memory loader. The progress bar is
    /// closed first, and the particle is mirrored on x when the dog's sprite is flipped so it stays
    /// in front of the dog.
    /// </summary>
    private IEnumerator OpenMemoryLoader()
    {
        _decrypionProgressBarManager.CloseProgressBar();

        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("shootLaser");
        var decryptParticle = Instantiate(decryptParticlePrefab, dog.transform);
        if (dog.properties.GetObjectOfType<SpriteRenderer>().flipX)
        {
            decryptParticle.transform.localPosition = new Vector3(-decryptParticle.transform.localPosition.x, decryptParticle.transform.localPosition.y, 0);
        }

        var halfSecondWait = new WaitForSeconds(0.5f);

        // Three sounds half a second apart make the laser last about 1.5 s.
        for (short i = 0; i < 3; ++i)
        {
            _audioManager.PlaySoundOneShot(_decryptParticleSFX);
            yield return halfSecondWait;
        }

        decryptParticle.GetComponentInChildren<ParticleSystem>().Stop();
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("bark");
        yield return new WaitForSeconds(0.3f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");

        // Stops the dog from being dropped into the memory window here; the loader's drop callback
        // then switches to stage 7 at entry 0.
        dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow = false;

        _memoryLoaderProcessManager.OpenMemoryLoader(null, (DesktopCharacter droppedCharacter) =>
        {
            _storyModeManager.currentStageData.stageIndex = 7;
            _storyModeManager.currentStageData.entryIndex = 0;
            _storyModeManager.LoadStage(_storyModeManager.currentStageData);
        },
        "UnexpectedMemoryLoaderQuit3");

        // Waits half a second before destroying the particle object, so the already emitted
        // particles can finish after Stop.
        yield return new WaitForSeconds(0.5f);

        Destroy(decryptParticle);
    }

    /// <summary>
    /// Turns the idle game's completion callback into a coroutine wait, checking once per frame,
    /// and then completes the Yarn command.
    /// </summary>
    private IEnumerator OpenIdleGame(Action onComplete)
    {
        bool wait = true;
        _idleGameManager.OpenIdleGame(() =>
        {
            wait = false;
        });

        while (wait)
        {
            yield return null;
        }

        onComplete();
    }

    private void WaitUntilGameOpens(Action onComplete)
    {
        _idleGameManager.WaitUntilGameOpens(onComplete);
    }

    #region Sonar

    private int _numberOfTimesWrongFileWasFound;
    private int _sonarSFXIndex;

    // Audio
    float _sonarBaseVolume = 1f;

    /// <summary>
    /// A pulse fires only when elapsed time is strictly greater than the interval while the sonar
    /// is active; time does not accumulate on the emitting frame. Each pulse is a new particle
    /// instance at the mouse's world position, with the current material and sound.
    /// </summary>
    void Update()
    {
        if (_hotAndColdGame != null && _hotAndColdGame.isPlaying)
        {
            if (_timeSinceLastSonarPulse > _timeToEmitSonarPulse && _hotAndColdGame.isSonarActive)
            {
                _sonarParticle = Instantiate(_sonarParticlePrefab);

                _sonarParticle.transform.position = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                _sonarParticle.GetComponent<ParticleSystemRenderer>().sharedMaterial = _currentSonarMaterial;
                _timeSinceLastSonarPulse = 0;
                _sonarParticle.Emit(1);

                // Volume is half the base volume: 0.5 when far, 0.375 when near, 0.25 when very
                // close.
                _audioManager.PlaySoundOneShot(_sonarSFXs[_sonarSFXIndex], 0.5f * _sonarBaseVolume);
            }
            else
            {
                _timeSinceLastSonarPulse += UnityEngine.Time.deltaTime;
            }
        }
    }

    /// <summary>
    /// Set during initialization to the regular material and swapped to green by SetSonarVariables
    /// when the mouse is over a correct icon.
    /// </summary>
    Material _currentSonarMaterial;

    #endregion
}
