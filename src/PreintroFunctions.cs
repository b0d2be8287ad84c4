/*
 * Drives the pre-intro stage: it registers this stage's Yarn commands and functions on the parent
 * Stage, repairs or overrides the saved dialogue node names, and then runs either the glitch-ball
 * new-game sequence or the free-state resume. State shared between Yarn commands lives in fields:
 * the safe created by CreateAndInitializeSafe is used by the paint, keyhole, summon and explode
 * commands, and the waiting flags link explorer-window callbacks to the commands that wait on
 * them. _desktopItemsInfo is filled asynchronously by GetDesktopIconsInfo and polled by
 * MarkLumiFile, so GetDesktopIconsInfo has to be called first. Handlers that take an onComplete
 * callback invoke it once their step has finished.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using DG.Tweening;
using ProfanityFilter;
using SharedOutcoreLibraries;
using UnityEngine;
using UnityEngine.Events;
using Yarn.Unity;
using Zenject;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

public class PreintroFunctions : StageFunctions
{
    [SerializeField] private PlayerCommands _playerCommands;
    /// <summary>
    /// When set, the glitch ball's entrance animation, its looping sounds and the 11 second wait
    /// are skipped, and the ball's first child is placed at (0, 0, 10) instead.
    /// </summary>
    [SerializeField] private bool _skipIntro;

    /// <summary>
    /// Only element 0 is used here, to load the Yarn program at the end of _InitializeStage.
    /// </summary>
    [SerializeField] private StartDialogue[] _dialogueStarters;
    [SerializeField] private Animator _lumiGlichBallAnimator;
    [Header("SFX")]
    [SerializeField] private AudioClip tadaSFX;
    [SerializeField] private AudioClip cartoonBoingSFX;
    [SerializeField] private AudioClip blinkSFX;
    [SerializeField] private AudioClip glitchTranformationSFX;
    [SerializeField] private AudioClip glitchBallSFX;
    /// <summary>
    /// Invoked only when the saved story node is "GlitchBall" at stage start, which is the new-game
    /// path.
    /// </summary>
    public UnityEvent onNewGameStarted;
    /// <summary>
    /// Activated and tweened onto an orbit around the matched desktop icon in MarkLumiFile, and its
    /// particle systems are stopped once the first file has been dragged.
    /// </summary>
    [SerializeField] private GameObject _fileMarkerParticles;
    [SerializeField] private AudioClip choirSFX;
    /// <summary>
    /// Indices 0 to 5 are read in _BecomeLumiAnimation, so this array needs at least six entries.
    /// </summary>
    [SerializeField] private ParticleSystem[] glitchParticles;
    [SerializeField] private AudioClip failSFX;
    [SerializeField] private AudioClip lumiThemeMusic;
    [SerializeField] private AudioClip fileDropSFX;
    [SerializeField] private Material transitionOutMaterial;
    [SerializeField] private KeyholePaintGame _keyholePaintGamePrefab;
    [SerializeField] private GameObject _safeExplosionPrefab;
    [SerializeField] private ParticleSystem _safeDecryptionKeyParticlePrefab;
    [SerializeField] private UIFadeable _festivalDemoEndScreen;
    [SerializeField] private AudioClip flipInTheAirSFX;
    [SerializeField] private AudioClip hitFloor;
    /// <summary>
    /// Shapes the arc the player is thrown along when the safe lands in SummonSafe case 1.
    /// </summary>
    [SerializeField] private AnimationCurve _lumiSafeArcAnimationCurve;
    [SerializeField] private AudioClip longFall;
    [SerializeField] private AudioClip crowSFX;
    [SerializeField] private AudioClip safeHitsGroundSFX;
    [SerializeField] private AudioClip explosionSFX;
    [SerializeField] private ChangeBackgroundMusic _demoEndsceneMusic;
    [SerializeField] private GameObject _creepyEyes;
    [SerializeField] private PlaySoundMonoCommand _staticSFX;

    private Process _memoryLoaderProcess;
    /// <summary>
    /// Set when the newly submitted name equals the stored $playerName, and read through the Yarn
    /// function "PlayerPickedTheSameNameTwice". Nothing in this class sets it back to false.
    /// </summary>
    private bool _playerPickedTheSameNameTwice;

    [Inject] private ExtendedWindowController _windowController;
    [Inject] private InputFieldWindow _inputFieldWindow;
    [Inject] private AnalyticsManager _analyticsManager;
    [Inject] private YarnStaticCommands _yarnCommands;
    [Inject] private LumiFileManager _lumiFileManager;
    [Inject] private MemoryLoaderProcessManager _memoryLoaderProcessManager;
    [Inject] private LocalizationService _localizationService;
    [Inject] private DiContainer _diContainer;

    /// <summary>
    /// Two looping glitch-ball sound channels created in the intro. When the intro is skipped the
    /// entries stay null, which is why _BecomeLumiAnimation uses ?. on them.
    /// </summary>
    private AudioManager.Channel[] glitchBallChannels = new AudioManager.Channel[2];
    /// <summary>
    /// Stays null until the GetDesktopIcons callback delivers a value; _MarkLumiFile polls it every
    /// frame until then.
    /// </summary>
    private ExtendedWindowController.DesktopItem[] _desktopItemsInfo;
    /// <summary>
    /// One-shot flags: cleared by the explorer-window callbacks, and waitingForDocuments is polled
    /// by _WaitForMyDocumentsToOpenCoroutine.
    /// </summary>
    private bool waitingForMyComputer = true;
    private bool waitingForDocuments = true;

    private KeyholePaintGame _keyholePaintGameSafe;

    /// <summary>
    /// Stored in a field so the explorer callback invokes the continuation of the most recent
    /// WaitForMyComputerToOpen call.
    /// </summary>
    private Action _waitForComputerOnComplete;

    /// <summary>
    /// Non-null once WaitForFile2Drop has started; the ListenToFile2Drop callback checks it to
    /// decide whether it should play "File2Dropped" itself.
    /// </summary>
    private Coroutine _waitForFile2DropCoroutine;

    /// <summary>
    /// Created in SummonSafe case 0 and destroyed in case 1, so case 1 relies on case 0 having run
    /// earlier.
    /// </summary>
    private AudioManager.Channel safeFallChannel;

    private void OnApplicationQuit()
    {
        //files left open in Windows can really fuck with the game
        //here I'm making sure they are closed:
        if (_memoryLoaderProcess != null && _memoryLoaderProcess.HasExited == false)
        {
            _memoryLoaderProcess.Kill();
        }
    }

    /// <summary>
    /// Entry point for the stage. It registers commands, repairs stale save states, applies the
    /// overrides for entryIndex, and then branches on the resulting story node.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        // Runs first so every Yarn command and function exists before any node can be played
        // below.
        yield return _InitializeStage();

        DissolveScreen();

        // A free-state node of "PaintMiniGame3" is moved back to the OpenMemoryLoader story point
        // and saved at once.
        if (_saveManager.currentGameSave.states.freeState.currentDialogueNodeName == "PaintMiniGame3")
        {
            _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "OpenMemoryLoader";
            _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu1";
            _saveManager.SaveGame();
        }

        // An OpenMemoryLoader story state paired with any PaintMiniGame free node is normalised
        // the same way, for example a free node of "PaintMiniGame2".
        if (_saveManager.currentGameSave.states.storyState.currentDialogueNodeName == "OpenMemoryLoader" &&
            _saveManager.currentGameSave.states.freeState.currentDialogueNodeName.Contains("PaintMiniGame"))
        {
            _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "OpenMemoryLoader";
            _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu1";
            _saveManager.SaveGame();
        }

        // Same normalisation as above for a free node of "OpenMemoryLoader", but the save is not
        // written here.
        if (_saveManager.currentGameSave.states.freeState.currentDialogueNodeName == "OpenMemoryLoader")
        {
            _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "OpenMemoryLoader";
            _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu1";
        }


        string storyCurrentNode;
        // Entry indices 4 to 8 jump straight into a safe puzzle stage and set both menu nodes to
        // the safe-game ones; 9 jumps to the memory loader. Any other index keeps whatever the
        // save holds.
        switch (entryIndex)
        {
            case 4:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PaintMiniGame_Summon";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu_SafeGame";
                _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "StoryMenu_SafeGame";
                break;
            case 5:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PaintMiniGame1";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu_SafeGame";
                _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "StoryMenu_SafeGame";
                break;
            case 6:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PaintMiniGame2";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu_SafeGame";
                _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "StoryMenu_SafeGame";
                break;
            case 7:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PaintMiniGame3";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu_SafeGame";
                _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "StoryMenu_SafeGame";
                break;
            case 8:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PaintMiniGameFinished";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu_SafeGame";
                _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "StoryMenu_SafeGame";
                break;
            case 9:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "OpenMemoryLoader";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "FreeMenu1";
                break;
        }

        // When resuming in the middle of a safe puzzle, the safe has to be recreated because it
        // exists only in the scene, not in the save.
        storyCurrentNode = _saveManager.currentGameSave.states.storyState.currentDialogueNodeName;
        if (storyCurrentNode == "PaintMiniGame1" || storyCurrentNode == "PaintMiniGame1B" ||
            storyCurrentNode == "PaintMiniGame2" ||
            storyCurrentNode == "PaintMiniGame3")
        {
            // The level number is taken from the last character. For example "PaintMiniGame2"
            // gives "2", which is decremented to index 1. For "PaintMiniGame1B" the character is
            // "B", TryParse fails and leaves 0, which matches level 1's index.
            string levelNumberFromString = storyCurrentNode.Substring(storyCurrentNode.Length - 1, 1);
            var indexParsed = int.TryParse(levelNumberFromString, out var parsedIndex);
            if (indexParsed)
            {
                parsedIndex--;
            }

            CreateAndInitializeSafe(parsedIndex);
            // A resumed safe is placed directly above the floor rather than dropped from y 20 as
            // in SummonSafe.
            _keyholePaintGameSafe.transform.position = new Vector3(0, _virtualDesktopManager.pointAboveBottomCollider);

            PlayLumiTheme();
        }


        // New-game path: the glitch ball's bubble dialogue and its dialogue characters are enabled
        // for the intro, then disabled again after the first file has been dragged.
        if (_saveManager.currentGameSave.states.storyState.currentDialogueNodeName == "GlitchBall")
        {
            onNewGameStarted.Invoke();
            _yarnCommands.UseBubbleDialogueBox(true, "LumiGlitchBall");

            DialogueCharacter[] glitchBallDialogueCharacters =
                _lumiGlichBallAnimator.GetComponentsInChildren<DialogueCharacter>();
            foreach (var glitchBallDialogue in glitchBallDialogueCharacters)
            {
                glitchBallDialogue.enabled = true;
            }

            if (_skipIntro)
            {
                _lumiGlichBallAnimator.enabled = false;
                _lumiGlichBallAnimator.transform.GetChild(0).position = new Vector3(0, 0, 10);
            }
            else
            {
                // Waits for the screen dissolve started above to finish before the entrance plays.
                yield return new WaitForSeconds(_screenEffectsManager.dissolveWaitTime);

                _lumiGlichBallAnimator.Play("GlitchBallEntrance");

                // Two layered copies of the same loop. With i = 0 the pitch is unchanged and
                // playback starts at 0 s; with i = 1 the pitch is 0.3 lower and playback starts at
                // 0.4 s, so the copies don't play in lockstep.
                for (int i = 0; i < glitchBallChannels.Length; i++)
                {
                    glitchBallChannels[i] = _audioManager.CreateNewChannel(glitchBallSFX, true, false);
                    glitchBallChannels[i].audioSource.pitch -= 0.3f * i;
                    glitchBallChannels[i].UpdateCurrentVolume(0.25f);
                    glitchBallChannels[i].audioSource.loop = true;
                    glitchBallChannels[i].audioSource.time = 0.4f * i;
                    glitchBallChannels[i].audioSource.Play();
                }

                // Covers the length of the entrance before the desktop takes over.
                yield return new WaitForSeconds(11f);
            }

            // If a dialogue node is already current by this point, the coroutine ends here and the
            // file-drag wait and the transformation below don't run.
            if (_dialogueRunner.CurrentNodeName != null)
            {
                yield break;
            }

            _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);

            // Lumi file index 0 is awaited. The coroutine is created before dialogue input is
            // enabled and only yielded afterwards.
            var waitForFileDrag = _lumiFileManager.WaitForFileDragCoroutine(0);
            _dialogueRouter.enableDialogueInput = true;
            yield return waitForFileDrag;

            // Any dialogue started while waiting for the drag is stopped, and its box is hidden
            // over 0.3 s, so it doesn't overlap the transformation.
            if (_dialogueRunner.IsDialogueRunning)
            {
                _dialogueRunner.Stop();
                ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).Hide(0.3f);
            }

            foreach (var particleSystem in _fileMarkerParticles.GetComponentsInChildren<ParticleSystem>())
            {
                particleSystem.Stop();
            }

            foreach (var glitchBallDialogue in glitchBallDialogueCharacters)
            {
                glitchBallDialogue.enabled = false;
            }

            // The player's dialogue character is registered here, replacing the glitch ball's,
            // which were disabled just above.
            _player.entity.properties.GetObjectOfType<DialogueCharacter>().AddDialogueCharacter();

            BecomeLumiAnimation();
        }
        else
        {
            // Returning player: Lumi is placed, window tracking is turned on, and free-state
            // dialogue starts one second later.
            PlaceLumi();
            _virtualDesktopManager.trackWindows = true;
            yield return new WaitForSeconds(1);
            PlayFreeState();
        }
    }

    /// <summary>
    /// Registers every Yarn command and function this stage offers, prepares the real window, and
    /// loads the Yarn program.
    /// </summary>
    private IEnumerator _InitializeStage()
    {
        Stage stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("GetDesktopIconsInfo", GetDesktopIconsInfo);
        stage.AddYarnCommand("MarkLumiFile", (parameters, onComplete) => { MarkLumiFile(onComplete); });
        stage.AddYarnCommand("WaitForMyComputerToOpen", _WaitForMyComputerToOpen);
        stage.AddYarnCommand("ListenToMyDocumentsOpen", _ListenToMyDocumentsOpen);
        stage.AddYarnCommand("WaitForMyDocumentsToOpen", _WaitForMyDocumentsToOpen);
        stage.AddYarnCommand("ListenToFile2Drop", ListenToFile2Drop);
        stage.AddYarnCommand("WaitForFile2Drop", _WaitForFile2Drop);
        stage.AddYarnCommand("OpenMemoryLoader", OpenMemoryLoader);
        // Two methods are named SecondFileTransformation; the explicit Func cast selects the
        // coroutine overload that takes only onComplete.
        stage.AddYarnCommand("SecondFileTransformation", new Func<Action, IEnumerator>(SecondFileTransformation));
        stage.AddYarnCommand("AskForPlayerName", AskForPlayerName);
        stage.AddYarnCommand("PlayFailSFX", PlayFailSFX);
        stage.AddYarnCommand("PlayLumiTheme", PlayLumiTheme);
        stage.AddYarnCommand("CreepyEyes", CreepyEyes);
        stage.AddYarnCommand("SummonSafe", SummonSafe);
        stage.AddYarnCommand("OpenPaint", OpenPaint);
        stage.AddYarnCommand("StartListeningToCurrentPuzzleFileChanges", StartListeningToCurrentPuzzleFileChanges);
        stage.AddYarnCommand("StartListeningToKeyFileChanges", StartListeningToKeyFileChanges);
        stage.AddYarnCommand("StopListeningToKeyFileChanges", StopListeningToKeyFileChanges);
        stage.AddYarnCommand("SetKeyholeIndex", SetKeyholeIndex);
        stage.AddYarnCommand("SafeExplode", SafeExplode);
        stage.AddYarnCommand("CrowScream", CrowScream);

        // Both functions take 0 parameters and return a bool read at the moment the dialogue
        // evaluates them.
        stage.AddYarnFunction("PlayerPickedTheSameNameTwice", 0,
            parameters => { return _playerPickedTheSameNameTwice; });
        stage.AddYarnFunction("IsRecordingProgramOpen", 0, parameters => { return IsRecordingProgramOpen(); });

        // In a build, other windows are minimised and the game window is brought to the front,
        // with two end-of-frame waits before the window size is read below.
        if (!Application.isEditor)
        {
            _windowController.MinimizeAllToDesktop();
            _windowController.BringThisToFront();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        // A zero original height means no size was recorded, so the main screen's real size is
        // used. MarkLumiFile divides by this height.
        if (_windowController.uniWin.OriginalWindowSize.y == 0)
        {
            _windowController.uniWin.OriginalWindowSize.x = _windowController.screenInfo.mainScreen.realWidth;
            _windowController.uniWin.OriginalWindowSize.y = _windowController.screenInfo.mainScreen.realHeight;
        }

        _dialogueStarters[0].LoadYarnProgram();
    }

    /// <summary>
    /// Pauses dialogue input until an explorer window at the "Quick access" location is active,
    /// then resumes the dialogue through the stored callback.
    /// </summary>
    private void _WaitForMyComputerToOpen(string[] parameters, Action onComplete)
    {
        _waitForComputerOnComplete = onComplete;
        _yarnCommands.EnableDialogueInput(false);
        _windowController.WaitForExplorerWindowToBeActive(new[]
        {
            new WaitForExplorerWindowToBeInFrontMessage.WindowLocation
            {
                locationName = "Quick access",
                locationURL = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer),
            }
        }, () =>
        {
            // The flag makes the callback act once. If the Documents listener fired first and
            // cleared it, this callback does nothing.
            if (waitingForMyComputer)
            {
                waitingForMyComputer = false;
                _yarnCommands.EnableDialogueInput(true);
                _waitForComputerOnComplete.Invoke();
            }
        });
    }

    /// <summary>
    /// Non-blocking listener that accepts either the real Documents folder or its library file as
    /// the explorer location, then plays "File2Found".
    /// </summary>
    private void _ListenToMyDocumentsOpen(string[] parameters)
    {
        string documentsLocation =
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string libraryLocation = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft\\Windows\\Libraries\\Documents.library-ms");

        _windowController.WaitForExplorerWindowToBeActive(new[]
        {
            new WaitForExplorerWindowToBeInFrontMessage.WindowLocation
            {
                locationName = "Documents",
                locationURL = documentsLocation,
            },
            new WaitForExplorerWindowToBeInFrontMessage.WindowLocation
            {
                locationName = "Documents",
                locationURL = libraryLocation,
            },
        }, () =>
        {
            // Input is switched off first and only turned back on if the My Computer wait was
            // still pending; otherwise it stays off while "File2Found" plays.
            _yarnCommands.EnableDialogueInput(false);
            if (waitingForMyComputer)
            {
                waitingForMyComputer = false;
                _yarnCommands.EnableDialogueInput(true);
            }

            // Releases _WaitForMyDocumentsToOpenCoroutine, which polls this flag.
            waitingForDocuments = false;
            _yarnCommands.PlayNodeWithoutSaving("File2Found");
        });
    }

    private void _WaitForMyDocumentsToOpen(string[] parameters, Action onComplete)
    {
        StartCoroutine(_WaitForMyDocumentsToOpenCoroutine(onComplete));
    }

    /// <summary>
    /// Polls once per frame, so onComplete runs on the first frame after the Documents listener
    /// clears the flag.
    /// </summary>
    private IEnumerator _WaitForMyDocumentsToOpenCoroutine(Action onComplete)
    {
        while (waitingForDocuments)
        {
            yield return null;
        }
        onComplete();
    }

    /// <summary>
    /// Watches the drag of Lumi file index 1. "File2Dropped" is played only if WaitForFile2Drop
    /// hasn't started; otherwise that command's own coroutine resumes the dialogue.
    /// </summary>
    private void ListenToFile2Drop(string[] parameters)
    {
        StartCoroutine(_lumiFileManager.WaitForFileDragCoroutine(1, () =>
        {
            if (_waitForFile2DropCoroutine == null)
            {
                _yarnCommands.PlayNode("File2Dropped");
            }
        }));
    }

    private void _WaitForFile2Drop(string[] parameters, Action onComplete)
    {
        _waitForFile2DropCoroutine = StartCoroutine(_WaitForFile2DropCoroutine(onComplete));
    }

    /// <summary>
    /// Holds dialogue input off until the file manager stops waiting, checking at the end of each
    /// frame, then re-enables input and continues.
    /// </summary>
    private IEnumerator _WaitForFile2DropCoroutine(Action onComplete)
    {
        WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();

        _dialogueRouter.enableDialogueInput = false;
        while (_lumiFileManager.isWaitingForFile)
        {
            yield return waitFrame;
        }

        _dialogueRouter.enableDialogueInput = true;
        onComplete();
    }

    private void SecondFileTransformation(string[] parameters, Action onComplete)
    {
        StartCoroutine(SecondFileTransformation(onComplete));
    }

    /// <summary>
    /// Plays the choir at 1.25 times its pitch for 3 seconds, destroys the channel, then continues
    /// the dialogue.
    /// </summary>
    private IEnumerator SecondFileTransformation(Action onComplete)
    {
        AudioManager.Channel channel = _audioManager.CreateNewChannel(choirSFX, true, true);
        channel.audioSource.pitch *= 1.25f;
        yield return new WaitForSeconds(3f);
        channel.Destroy();

        onComplete();
    }

    private void PlayFailSFX(string[] parameters, Action onComplete)
    {
        _audioManager.PlaySoundOneShot(failSFX, 0.7f);
        onComplete();
    }

    /// <summary>
    /// Restarts the theme when different music is playing, or when the base music volume is 0 even
    /// though the same clip is current.
    /// </summary>
    private void PlayLumiTheme()
    {
        if (_audioManager.currentMusic != lumiThemeMusic || _audioManager.baseMusicVolume == 0f)
        {
            _audioManager.ChangeMusic(lumiThemeMusic, 0.3f, 0, 0f);
        }
    }

    /// <summary>
    /// Opens a name input near the player and maps the submitted name to $playerNameAnswerType,
    /// which the dialogue uses to pick its reaction.
    /// </summary>
    private void AskForPlayerName(string[] parameters, Action onComplete)
    {
        _inputFieldWindow.Open(_player.transform, submittedName =>
            {
                _inputFieldWindow.Close();
                // A null submission is normalised to an empty string so the string calls below
                // work.
                if (string.IsNullOrEmpty(submittedName))
                {
                    submittedName = "";
                }

                // The comparison must happen before the SetValue below overwrites the stored name.
                if (submittedName == _dialogueRunner.variableStorage.GetValue("$playerName").AsString)
                {
                    _playerPickedTheSameNameTwice = true;
                }

                _dialogueRunner.variableStorage.SetValue("$playerName", submittedName);

                // Any profanity sets answer type 1 and returns early, skipping every other
                // category. "booty" is allow-listed so such names can reach type 5.
                ProfanityFilter.ProfanityFilter profanityFilter = new ProfanityFilter.ProfanityFilter();
                profanityFilter.AllowList.Add("booty");
                if (profanityFilter.DetectAllProfanities(submittedName.ToLower()).Count > 0)
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 1);
                    onComplete();
                    return;
                }

                string trimmedAndLoweredName = submittedName.ToLower().Trim();

                // Checks run in order and the first match wins. For example "Lumi!" trims and
                // lowers to "lumi!", which isn't "lumi" but contains "!", so it gets type 3.
                if (trimmedAndLoweredName == "lumi")
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 2);
                }
                else if (submittedName.Contains("!") || submittedName.Contains("@") ||
                         submittedName.Contains("#") || submittedName.Contains("$") ||
                         submittedName.Contains("%") || submittedName.Contains("^") ||
                         submittedName.Contains("&") || submittedName.Contains("*") ||
                         submittedName.Contains("(") || submittedName.Contains(")") ||
                         submittedName.Contains("_") || submittedName.Contains("=") ||
                         submittedName.Contains("_") || submittedName.Contains("[") ||
                         submittedName.Contains("]") || submittedName.Contains("{") ||
                         submittedName.Contains("}") || submittedName.Contains("/") ||
                         submittedName.Contains("\\") || submittedName.Contains("~")
                        )
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 3);
                }
                else if (trimmedAndLoweredName == "captaintutorial" ||
                         submittedName.ToLower().Trim() == "captain tutorial")
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 4);
                }
                else if (trimmedAndLoweredName.Contains("booty"))
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 5);
                }
                else if (trimmedAndLoweredName.Contains("laifu"))
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 6);
                }
                else if (trimmedAndLoweredName.Contains("outcore"))
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 7);
                }
                else if (submittedName.Length == 0)
                {
                    // An empty name gets type 8, and $playerName is replaced by the translation
                    // stored under the "Null" key.
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 8);
                    _dialogueRunner.variableStorage.SetValue("$playerName",
                        _localizationService.GetTranslation("Null"));
                }
                else if (submittedName.Length < 3)
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 9);
                }
                else if (trimmedAndLoweredName == "marvello" || trimmedAndLoweredName == "tibbs")
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 10);
                }
                else if (trimmedAndLoweredName == "lumilia" || trimmedAndLoweredName == "lumilia tutorial")
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 11);
                }
                else if (trimmedAndLoweredName == "senpai")
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 12);
                }
                else if (trimmedAndLoweredName == "daddy")
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 13);
                }
                else
                {
                    _dialogueRunner.variableStorage.SetValue("$playerNameAnswerType", 0);
                }

                onComplete();
            }, null);
    }

    private void BecomeLumiAnimation()
    {
        StartCoroutine(_BecomeLumiAnimation());
    }

    /// <summary>
    /// Plays the glitch-to-Lumi transformation: particles and sounds cross-fade, the player floats,
    /// is dropped, lands, hops, and finally "LumiRestored1" starts.
    /// </summary>
    private IEnumerator _BecomeLumiAnimation()
    {
        _analyticsManager.ReportEvent("LumiFiledDragged_1");

        ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).Hide(0.3f);
        ParticleSystem glitchTransformation = glitchParticles[4];

        //making the background of the transformation particles custom so we can fade it out
        Material transitionInMaterial =
            new Material(glitchTransformation.GetComponent<ParticleSystemRenderer>().sharedMaterial);
        glitchTransformation.GetComponent<ParticleSystemRenderer>().sharedMaterial = transitionInMaterial;

        glitchParticles[2].Stop();
        glitchParticles[3].Stop();
        glitchParticles[5].Play();

        // Fades the copied material to opaque white over 2 s, then stops particle systems 0 and 1.
        transitionInMaterial.DOColor(new Color(1f, 1f, 1f, 1), 2f).OnComplete(() =>
        {
            glitchParticles[0].Stop();
            glitchParticles[1].Stop();
        });

        // Entries are null when the intro was skipped, hence the ?. operator.
        foreach (var channel in glitchBallChannels)
        {
            channel?.FadeVolume(0f, 0.75f, () => { channel.Destroy(); });
        }


        AudioManager.Channel transformationSFXChannel =
            _audioManager.CreateNewChannel(glitchTranformationSFX, true, true);
        transformationSFXChannel.audioSource.loop = true;
        yield return new WaitForSeconds(4f);

        glitchParticles[4].Stop();
        glitchParticles[5].Stop();

        //playing holy choir music
        transformationSFXChannel.FadeVolume(0f, 2f, () => { transformationSFXChannel.Destroy(); });
        AudioManager.Channel choirChannel = _audioManager.CreateNewChannel(choirSFX, true, true);
        choirChannel.audioSource.volume = 0;
        choirChannel.FadeVolume(0.5f, 1f);
        _player.gameObject.SetActive(true);
        _player.characterMovementController.enabled = false;
        _player.characterRenderer.canSetAnimations = false;
        // The player appears 0.4 units below particle system 0, which is the portal position used
        // for the drop.
        _player.transform.position = glitchParticles[0].transform.position - new Vector3(0, 0.4f, 0);
        _player.GetComponent<AnimationSystem>().SetAnimationByName("float");

        // Kinematic while floating so gravity doesn't act until the release below.
        _player.GetComponent<Rigidbody2D>().isKinematic = true;

        // The collider's physics material is removed for the drop and restored near the end of
        // this coroutine.
        var playerPhysicsMaterial = _player.characterMovementController.collider.sharedMaterial;
        _player.characterMovementController.collider.sharedMaterial = null;

        yield return new WaitForSeconds(3f);

        // Halves the choir's pitch over 2 seconds; the tween is killed when the player hits the
        // floor.
        var choirChannelSFXTween = DOTween.To(() => choirChannel.audioSource.pitch,
            (newValue) => { choirChannel.audioSource.pitch = newValue; }, choirChannel.audioSource.pitch * 0.5f, 2f);

        //yeeted out of the portal
        _player.GetComponent<Rigidbody2D>().isKinematic = false;
        _player.canProcessCollision = true;
        _player.canSetAnimations = false;

        bool waitForLock = true;
        UnityAction<Collision2D> onFloorHit = null;
        // The handler removes itself, so only the first collision after release plays the landing
        // effects.
        onFloorHit = (Collision2D collision) =>
        {
            choirChannelSFXTween.Kill(false);
            choirChannel.Destroy();

            _audioManager.PlaySoundOneShot(cartoonBoingSFX, 0.7f);

            _player.characterRenderer.CreateBigDust();
            _player.entity.properties.GetObjectOfType<StretchAndSquasher>().SquashAnimation(collision.relativeVelocity);

            _player.GetComponent<AnimationSystem>().SetAnimationByName("get up from faceplant");

            _player.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.RemoveListener(onFloorHit);
            waitForLock = false;
        };
        _player.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.AddListener(onFloorHit);


        // Waits up to one second, or less if the landing happens sooner; a player still airborne
        // after that switches to "float fall".
        for (float timePassed = 0f; timePassed < 1f && waitForLock; timePassed += Time.deltaTime)
        {
            yield return null;
        }

        if (waitForLock)
        {
            _player.GetComponent<AnimationSystem>().SetAnimationByName("float fall");
        }

        while (waitForLock)
        {
            yield return null;
        }

        // The three waits total about 4.17 s (3.167 + 0.383 + 0.617), with a blink sound at each
        // of the two intermediate points.
        yield return new WaitForSeconds(3.16666666f);
        _audioManager.PlaySoundOneShot(blinkSFX, 0.7f);
        yield return new WaitForSeconds(0.38333333f);
        _audioManager.PlaySoundOneShot(blinkSFX, 0.7f);
        yield return new WaitForSeconds(0.61666666f);

        _player.characterMovementController.enabled = true;
        _player.characterRenderer.canSetAnimations = true;
        _player.Jump();

        onFloorHit = (Collision2D collision) =>
        {
            _virtualDesktopManager.trackWindows = true;
            _player.canSetAnimations = false;

            _player.characterRenderer.CreateSmallDust();

            _player.characterRenderer.canSetAnimations = false;
            _player.GetComponent<AnimationSystem>().SetAnimationByName("hands up happy");
            _audioManager.PlaySoundOneShot(tadaSFX, 0.7f);

            _player.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.RemoveListener(onFloorHit);
            waitForLock = false;
        };
        _player.entity.properties.GetObjectOfType<CollisionEventer>().onCollisionEnter.AddListener(onFloorHit);

        while (waitForLock)
        {
            yield return null;
        }

        yield return new WaitForSeconds(3f);

        ((DialogueBubble)((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).currentDialogueUI).transformToFollow = _player.transform;
        ((DialogueBubble)((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).currentDialogueUI).ForceRefresh();

        // Restores the physics material saved before the drop.
        _player.characterMovementController.collider.sharedMaterial = playerPhysicsMaterial;
        _player.characterRenderer.canSetAnimations = true;
        _virtualDesktopManager.StartDialogueAtNode("LumiRestored1", true);
    }

    /// <summary>
    /// Requests the desktop icons asynchronously; the result is stored only when the callback runs.
    /// </summary>
    private void GetDesktopIconsInfo()
    {
        _windowController.GetDesktopIcons(desktopItems => { _desktopItemsInfo = desktopItems; }, true);
    }

    private void MarkLumiFile(Action onComplete)
    {
        StartCoroutine(_MarkLumiFile(onComplete));
    }

    /// <summary>
    /// Waits for GetDesktopIconsInfo's callback to fill the array, marks the file, then continues
    /// the dialogue.
    /// </summary>
    private IEnumerator _MarkLumiFile(Action onComplete)
    {
        while (_desktopItemsInfo == null)
        {
            yield return null;
        }

        MarkLumiFile();
        onComplete();
    }

    /// <summary>
    /// Finds the desktop icon of Lumi file 0 and sends the marker particles to orbit it.
    /// </summary>
    [ContextMenu("MarkLumiFile1")]
    private void MarkLumiFile()
    {
        if (!Application.isEditor)
            _windowController.MinimizeAllToDesktop();

        Vector2 originalWindowSize = new Vector2(_windowController.uniWin.OriginalWindowSize.x,
            _windowController.uniWin.OriginalWindowSize.y);
        // Converts from recorded window pixels to the current screen height. For example
        // Screen.height 1080, original height 2160 and scale 2 give 1080 / 1080 = 1.
        float heightScaleFactor = Screen.height /
                                  (originalWindowSize.y / _windowController.screenInfo.mainScreen.scale);


        // The lowered name is matched two ways: an icon equal to the text before the first dot, or
        // an icon containing the full name.
        string autoGlitchFileName = _lumiFileManager.lumiFiles[0].name.ToLower();
        string lumiNameGlitchFile =
            autoGlitchFileName.Substring(0, autoGlitchFileName.IndexOf("."));

        if (_desktopItemsInfo == null || _desktopItemsInfo.Length == 0)
        {
            Debug.LogError("Desktop items info failed to be retrieved. Can't mark lumi file");
        }

        foreach (var desktopFile in _desktopItemsInfo)
        {
            if (desktopFile.name.ToLower() == lumiNameGlitchFile ||
                desktopFile.name.ToLower().Contains(autoGlitchFileName))
            {
                var rect = desktopFile.rect;
                rect.left = (int)(rect.left * heightScaleFactor);
                // Top is flipped against the virtual height because Unity's screen coordinates
                // grow upward from the bottom.
                rect.top = (int)((_windowController.screenInfo.mainScreen.virtualHeight - desktopFile.rect.top) *
                                 heightScaleFactor);
                rect.right = (int)(rect.right * heightScaleFactor);
                var fileVDesktopHeight = Math.Abs(desktopFile.rect.bottom - desktopFile.rect.top) * heightScaleFactor;
                var fileWidth = rect.right - rect.left;

                // The pivot is the icon's centre: half the width to the right of left, half the
                // height below top.
                Vector2 fileIconPivot = new Vector2(rect.left + fileWidth * 0.5f, rect.top - fileVDesktopHeight * 0.5f);
                Vector3 fileIconWorldPivot = Camera.main.ScreenToWorldPoint(fileIconPivot);
                fileIconWorldPivot.z = 10;

                GameObject parentRotator = new GameObject("File marker rotator");
                parentRotator.transform.position = fileIconWorldPivot;
                // Spins 4 degrees per frame around z; the child 0.75 units out becomes the orbit
                // point.
                parentRotator.AddComponent<Rotator>().rotationPerFrame = new Vector3(0, 0, 4);

                GameObject target = new GameObject("Target");
                target.transform.SetParent(parentRotator.transform);
                target.transform.localPosition = new Vector3(0.75f, 0f, 0f);

                _fileMarkerParticles.gameObject.SetActive(true);

                var initialPos = _fileMarkerParticles.transform.position;
                // Moves the particles from where they are to the orbit point over 4 seconds, then
                // parents them to the rotator so they keep circling.
                DOTween.To(() => 0f, newValue =>
                    _fileMarkerParticles.transform.position =
                        Vector3.Lerp(initialPos, target.transform.position, newValue), 1, 4)
                    .OnComplete(() => { _fileMarkerParticles.transform.SetParent(parentRotator.transform); });

                // Only the first matching icon is marked.
                break;
            }
        }
    }

    /// <summary>
    /// Parameter 0 runs the safe's appearance in the sky and the start of its fall; parameter 1
    /// lands it and throws the player. Case 1 uses the safe and fall channel from case 0.
    /// </summary>
    private void SummonSafe(string[] parameters, Action onComplete)
    {
        StartCoroutine(_SummonSafe(parameters, onComplete));
    }

    private IEnumerator _SummonSafe(string[] parameters, Action onComplete)
    {
        // int.Parse throws if the parameter isn't a number; values other than 0 and 1 skip
        // straight to onComplete.
        int choice = int.Parse(parameters[0]);

        var pointAboveFloor = _virtualDesktopManager.pointAboveBottomCollider;
        switch (choice)
        {
            case 0:
                yield return StartCoroutine(JumpToDesignatedSpot(_player.characterMovementController,
                    _player.characterRenderer, "spin", new Vector2(0, pointAboveFloor), false));
                _player.characterRenderer.canSetAnimations = false;
                _player.characterRenderer.ForceSetAnimation("float");
                CreateAndInitializeSafe(0);
                // The safe waits at y 20 with physics off until case 1 moves it down.
                _keyholePaintGameSafe.gameObject.transform.position = new Vector3(0, 20, 0);
                _keyholePaintGameSafe.GetComponent<Rigidbody2D>().simulated = false;

                // The choir plays 2 s, then fades over 1 s while the fall sound fades in over 3.5
                // s; the choir channel is destroyed when its fade ends, after that 1 s wait.
                var channel = _audioManager.CreateNewChannel(choirSFX, true, true);
                channel.audioSource.pitch *= 1.25f;
                yield return new WaitForSeconds(2f);
                channel.FadeVolume(0f, 1f);

                safeFallChannel = _audioManager.CreateNewChannel(longFall, true, true);
                safeFallChannel.audioSource.volume = 0f;
                safeFallChannel.FadeVolume(1f, 3.5f);
                yield return new WaitForSeconds(1f);
                channel.Destroy();

                break;
            case 1:
                yield return new WaitForSeconds(2f);
                _dialogueRouter.Hide(0.3f);
                // The safe drops linearly over 0.5 s; its particle systems, including inactive
                // ones, start on impact.
                yield return _keyholePaintGameSafe.transform.DOMoveY(pointAboveFloor, 0.5f)
                    .SetLink(_keyholePaintGameSafe.gameObject).SetEase(Ease.Linear).WaitForCompletion();

                foreach (var particleSystem in _keyholePaintGameSafe.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particleSystem.Play();
                }

                safeFallChannel.Destroy();
                _audioManager.PlaySoundOneShot(safeHitsGroundSFX);
                const float flyTime = 1f;
                _player.characterMovementController.enabled = false;
                _player.rigidbody.isKinematic = true;
                _player.characterRenderer.ForceSetAnimation("death2");
                _audioManager.CreateNewChannel(flipInTheAirSFX, true, true).FadeVolumeAndDestroy(0f, flyTime);
                // The player is unparented so the spin and arc run in world space; the parent is
                // restored after the landing.
                var playerParent = _player.transform.parent;
                _player.transform.parent = null;
                // Adds three full turns (1080 degrees) over flyTime, running alongside the arc.
                _player.transform.DORotate(new Vector3(0, 0, 360 * 3), flyTime, RotateMode.LocalAxisAdd)
                    .SetRelative(true).SetLink(_player.gameObject).SetEase(Ease.Linear);
                // Throws the player along the curve to x = -5 at floor height, 5 units high, over
                // one second.
                yield return _player.transform.JumpObjectInArc(
                    new Vector3(-5, _virtualDesktopManager.pointAboveBottomCollider, _player.transform.position.z),
                    5f, flyTime, _lumiSafeArcAnimationCurve).WaitForCompletion();
                _player.characterRenderer.ForceSetAnimation("get up from faceplant");
                _audioManager.PlaySoundOneShot(hitFloor);
                yield return new WaitForSeconds(1f);
                _player.characterRenderer.ForceSetAnimation("spin");
                _audioManager.PlaySoundOneShot(_jumpSFX);
                // A 2 unit hop up and back, each half taking 0.35 s.
                yield return _player.transform.DOLocalMoveY(2f, flyTime * 0.35f).SetRelative(true)
                    .SetLink(_player.gameObject).SetEase(Ease.OutQuad).WaitForCompletion();
                yield return _player.transform.DOLocalMoveY(-2f, flyTime * 0.35f).SetRelative(true)
                    .SetLink(_player.gameObject).SetEase(Ease.InQuad).WaitForCompletion();
                _audioManager.PlaySoundOneShot(_landSFX);
                _player.characterRenderer.ForceSetAnimation("ohGod");
                _player.rigidbody.isKinematic = false;
                _player.transform.parent = playerParent;
                yield return new WaitForSeconds(1f);
                _player.characterMovementController.enabled = true;
                _player.characterRenderer.canSetAnimations = true;
                // The safe's physics resumes only after the player has regained control.
                _keyholePaintGameSafe.GetComponent<Rigidbody2D>().simulated = true;
                break;
        }

        onComplete();
    }

    private void OpenPaint(string[] parameters, Action onComplete)
    {
        StartCoroutine(_OpenPaint(onComplete));
    }

    /// <summary>
    /// Writes the key texture file, waits until it exists, then opens it in Paint.
    /// </summary>
    private IEnumerator _OpenPaint(Action onComplete)
    {
        _keyholePaintGameSafe.CreateKeyTextureFile(_keyholePaintGameSafe.filePath);

        while (File.Exists(_keyholePaintGameSafe.filePath) == false)
        {
            yield return null;
        }

        // Paint is looked up in three places in order: the System folder, the WindowsApps folder
        // under local app data, then package folders under Program Files\WindowsApps whose names
        // start with "Microsoft.Paint". If none is found, the second path stays selected.
        string filePathToUse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mspaint.exe");
        if (!File.Exists(filePathToUse))
        {
            filePathToUse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "mspaint.exe");
            if (!File.Exists(filePathToUse))
            {
                var allPaintPackages = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps"));
                foreach (var subpackage in allPaintPackages)
                {
                    if (Path.GetFileName(subpackage).StartsWith("Microsoft.Paint"))
                    {
                        string potentialPath = Path.Combine(subpackage, "PaintApp", "mspaint.exe");
                        if (File.Exists(potentialPath))
                        {
                            filePathToUse = potentialPath;
                            break;
                        }
                    }
                }
            }
        }

        Debug.Log("Trying to open MS paint at: " + filePathToUse);

        // The file path is quoted so paths containing spaces pass as one argument.
        Process.Start(filePathToUse, $"\"{_keyholePaintGameSafe.filePath}\"");

        onComplete();
    }

    /// <summary>
    /// Picks the next nodes from the current puzzle node, testing "1" before "2" and "3".
    /// "PaintMiniGame1B" therefore listens like level 1, and "PaintMiniGameFinished" starts
    /// nothing.
    /// </summary>
    private void StartListeningToCurrentPuzzleFileChanges()
    {
        var currentnode = _saveManager.currentGameSave.states.storyState.currentDialogueNodeName;
        if (currentnode.Contains("PaintMiniGame"))
        {
            if (currentnode.Contains("1"))
            {
                StartListeningToKeyFileChanges(new[] { "PaintMiniGame2", "PaintMiniGame1B" });
            }
            else if (currentnode.Contains("2"))
            {
                StartListeningToKeyFileChanges(new[] { "PaintMiniGame3" });
            }
            else if (currentnode.Contains("3"))
            {
                StartListeningToKeyFileChanges(new[] { "PaintMiniGameFinished" });
            }
        }
    }

    /// <summary>
    /// Parameter 0 is the node played once a key is inserted, and optional parameter 1 is the node
    /// played once a key is created. Returns early if the safe is already listening.
    /// </summary>
    private void StartListeningToKeyFileChanges(string[] parameters)
    {
        if (_keyholePaintGameSafe.isListeningToFile)
        {
            return;
        }

        var dialogueAfterKeyWasInserted = parameters[0];
        var dialogueAfterKeyWasCreated = parameters.Length > 1 ? parameters[1] : null;

        //remember to remove these listeners or things might be really wrong
        UnityAction onKeyCreated = null;
        UnityAction onKeyInserted = null;
        // Any earlier too-big listener is removed first so repeated starts don't stack handlers.
        if (onKeyIsTooBig != null)
        {
            _keyholePaintGameSafe.onKeyIsToBigToBeCreated.RemoveListener(onKeyIsTooBig);
            onKeyIsTooBig = null;
        }

        // Chained one-shot handlers: key creation removes its own listener and only then
        // subscribes the insertion handler, so an insertion counts only after a key was created.
        onKeyCreated = () =>
        {
            _keyholePaintGameSafe.onKeyCreated.RemoveListener(onKeyCreated);
            _keyholePaintGameSafe.onKeyInsertedToKeyhole.AddListener(onKeyInserted);
            if (dialogueAfterKeyWasCreated != null)
            {
                _yarnCommands.PlayNodeWithoutSaving(dialogueAfterKeyWasCreated);
            }
        };
        onKeyInserted = () =>
        {
            _keyholePaintGameSafe.onKeyInsertedToKeyhole.RemoveListener(onKeyInserted);
            // The inserted-key node is played with PlayNode, unlike the other nodes here, which
            // use PlayNodeWithoutSaving.
            _yarnCommands.PlayNode(dialogueAfterKeyWasInserted);
        };

        onKeyIsTooBig = () =>
        {
            _yarnCommands.PlayNodeWithoutSaving("PaintMiniGameKeyIsTooBig");
        };
        _keyholePaintGameSafe.onKeyIsToBigToBeCreated.AddListener(onKeyIsTooBig);

        _keyholePaintGameSafe.onKeyCreated.AddListener(onKeyCreated);

        _keyholePaintGameSafe.StartListeningToFile();

        _saveManager.currentGameSave.states.storyState.menuDialogueNodeName = "StoryMenu_SafeGame";
    }

    /// <summary>
    /// Kept as a field so StopListeningToKeyFileChanges and the next start can unsubscribe it; the
    /// other two handlers are locals that remove themselves.
    /// </summary>
    private UnityAction onKeyIsTooBig;

    private void StopListeningToKeyFileChanges(string[] parameters)
    {
        _keyholePaintGameSafe?.StopListeningToFile();

        if (onKeyIsTooBig != null)
        {
            _keyholePaintGameSafe.onKeyIsToBigToBeCreated.RemoveListener(onKeyIsTooBig);
            onKeyIsTooBig = null;
        }
    }

    private void SetKeyholeIndex(string[] parameters)
    {
        // int.Parse throws on a non-numeric parameter; nothing happens when no safe exists.
        int index = int.Parse(parameters[0]);
        _keyholePaintGameSafe?.SetKeyholeIndex(index);
    }

    private void SafeExplode(string[] parameters, Action onComplete)
    {
        StartCoroutine(_SafeExplode(onComplete));
    }

    /// <summary>
    /// Blows up the safe: the explosion and the decryption particle appear 2.5 units above it, the
    /// particle rises 5 units over 3 s, then the screen fades to white over 3 s.
    /// </summary>
    private IEnumerator _SafeExplode(Action onComplete)
    {
        _player.characterRenderer.ForceSetAnimation("curious");
        yield return new WaitForSeconds(1f);
        Vector3 safeExplosionPos = _keyholePaintGameSafe.transform.position + new Vector3(0, 2.5f, 0);
        _player.characterRenderer.ForceSetAnimation("surprised2");
        GameObject safeExplosion = Instantiate(_safeExplosionPrefab);
        safeExplosion.transform.position = safeExplosionPos;
        Destroy(_keyholePaintGameSafe.gameObject);
        _audioManager.PlaySoundOneShot(explosionSFX);
        ParticleSystem decryptionParticle = Instantiate(_safeDecryptionKeyParticlePrefab);
        decryptionParticle.transform.position = safeExplosionPos;
        var holyChannel = _audioManager.CreateNewChannel(glitchTranformationSFX, true, true);
        holyChannel.audioSource.loop = true;
        holyChannel.audioSource.volume = 0;
        holyChannel.FadeVolume(1, 0.25f);
        yield return new WaitForSeconds(2f);
        _player.characterRenderer.ForceSetAnimation("excited2");
        yield return decryptionParticle.transform.DOLocalMoveY(5f, 3f).SetRelative(true).SetLink(decryptionParticle.gameObject)
            .SetEase(Ease.InOutSine).WaitForCompletion();
        yield return new WaitForSeconds(1f);
        holyChannel.FadeVolumeAndDestroy(0f, 1.5f);
        _screenEffectsManager.SetFadeColor(Color.white);
        yield return new WaitForSeconds(2f);
        // onComplete runs only when the fade ends, while the decryption particle is destroyed
        // right after the fade starts.
        _screenEffectsManager.FadeOut(Color.white, 3f, 0, () =>
        {
            Destroy(safeExplosion.gameObject);
            onComplete();
        });
        Destroy(decryptionParticle.gameObject);
        _player.characterRenderer.ForceSetAnimation("happy");
    }

    private void CrowScream(string[] parameters)
    {
        _audioManager.PlaySoundOneShot(crowSFX);
    }

    /// <summary>
    /// Creates the safe through the DI container, so its injected fields are filled, and hooks
    /// handlers that remove inserted keys and react to keys that are too small.
    /// </summary>
    private void CreateAndInitializeSafe(int index)
    {
        _keyholePaintGameSafe =
            _diContainer.InstantiatePrefabForComponent<KeyholePaintGame>(_keyholePaintGamePrefab);
        _keyholePaintGameSafe.Initialize( index);
        _keyholePaintGameSafe.onKeyInsertedToKeyhole.AddListener(() =>
        {
            _keyholePaintGameSafe.DestroyCurrentKeyObject(0);
        });
        _keyholePaintGameSafe.onKeyFitsInHoleButTooSmall.AddListener(() =>
        {
            _yarnCommands.PlayNodeWithoutSaving("PaintMiniGameKeyIsTooSmall");
        });

        // The safe's first child collider never collides with the player's collider.
        Physics2D.IgnoreCollision(_keyholePaintGameSafe.GetComponentInChildren<Collider2D>(), _player.characterMovementController.collider);
    }

    private bool IsRecordingProgramOpen()
    {
        // Looks for a running process under either of the two listed names.
        return _windowController.GetProcessByNames(new[] { "obs", "obs64" }) != null;
    }

    #region debugging

    [ContextMenu("Simulate lumi file drag")]
    public void SimulateLumiFileDrag()
    {
        // Clearing the flag ends the polling loop in _WaitForFile2DropCoroutine without a real
        // drag.
        _lumiFileManager.isWaitingForFile = false;
    }

    #endregion

    #region free state

    [ContextMenu("Open memory loader")]
    private void OpenMemoryLoader()
    {
        // The callback runs once a character is dropped into the memory loader. The festival demo
        // ends there; other builds load stage 2 at entry 0. Unexpected exits use the
        // "UnexpectedMemoryLoaderQuit" dialogue.
        _memoryLoaderProcessManager.OpenMemoryLoader(null, droppedCharacter =>
        {
            if (_storyModeManager.buildType == StoryModeManager.BuildType.festivalDemo)
            {
                StartCoroutine(EndOfDemoScreen());
                return;
            }

            _storyModeManager.currentStageData.stageIndex = 2;
            _storyModeManager.currentStageData.entryIndex = 0;
            _storyModeManager.LoadStage(_storyModeManager.currentStageData);
        }, errorDialogueName: "UnexpectedMemoryLoaderQuit");
    }

    private IEnumerator EndOfDemoScreen()
    {
        _audioManager.FadeVMusicVolume(0f, 3f);
        // Music and screen fade over the same 3 s. Under black, desktop mode ends, the player is
        // parked at y 100, and the end screen is shown before the fade back in.
        _screenEffectsManager.FadeIn(Color.black, 3f, 0, () =>
        {
            _virtualDesktopManager.ExitDesktopMode();
            Cursor.visible = true;
            _player.rigidbody.isKinematic = true;
            _player.rigidbody.position = new Vector2(0f, 100f);
            _festivalDemoEndScreen.gameObject.SetActive(true);
            _festivalDemoEndScreen.Show(3);
            _memoryLoaderProcessManager.HideTransitionInImage();
            _screenEffectsManager.SetFadeColor(Color.black);
            _screenEffectsManager.FadeOut(Color.black, 2f, 1f);
        });
        yield return new WaitForSeconds(3);
        // The end-scene music starts after the 3 s wait, once the screen is black.
        _demoEndsceneMusic.ChangeMusic();
    }

    /// <summary>
    /// A 0.4 s flash of the eyes with looping static and a horror face; the previous animation is
    /// remembered and restored afterwards.
    /// </summary>
    private IEnumerator CreepyEyes(Action complete)
    {
        _staticSFX.CreateChannelLooped();
        var playerExpression = _player.animationSystem.currentAnimation;
        _player.animationSystem.ForceSetAnimation("horror");
        _creepyEyes.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.4f);
        _creepyEyes.gameObject.SetActive(false);
        _player.animationSystem.ForceSetAnimation(playerExpression);
        _staticSFX.DestroyChannel();
        complete();
    }

    #endregion
}
