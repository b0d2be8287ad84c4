/*
 * Drives one story stage in which dialogue, a separate idle game and an animated dog on the
 * desktop work together. InitializeStage first registers Yarn commands on the parent Stage, then
 * applies any debug entry point, repairs inconsistent save states and resumes either the story or
 * the free-state dialogue. Yarn scripts then call the registered commands, and many of them
 * receive an onComplete callback that must be invoked for the dialogue to continue. Listeners on
 * the idle game manager and the localization service are added during initialization and removed
 * in OnDisable. The dog, its poop and the wait flags are shared state that later commands expect
 * earlier ones to have set.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Cinemachine;
using DG.Tweening;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Yarn.Unity;
using Zenject;

/// <summary>
/// Stage controller whose public entry point is InitializeStage; most other behaviour is reached
/// through the Yarn commands it registers or through idle game events.
/// </summary>
public class IdleStageFunctions : StageFunctions
{
    [SerializeField]
    private StartDialogue _startDialogue;
    
    [SerializeField]
    private AudioClip _vortexSFX;
    
    [SerializeField]
    private GameObject dogSpawnParticlePrefab;
    
    [SerializeField]
    private GameObject dogSpawnExplosionPrefab;
    
    [SerializeField]
    private Entity dogPrefab;
    
    [SerializeField]
    private GameObject dogPoopPrefab;
    
    [SerializeField]
    private GameObject laserPrefab;
    
    [SerializeField]
    private GameObject laserExplosionPrefab;

    [SerializeField]
    private GameObject decryptParticlePrefab;
    
    [SerializeField]
    private GameObject dogEyeRingParticlePrefab;
    
    [SerializeField]
    private GameObject dogDustPrefab;
    
    [SerializeField]
    private GameObject dogShoutParticle;
    
    [SerializeField]
    private SecretDogMemoryCutscene dogMemoryScene;
    
    [SerializeField]
    private AudioClip _summonDogLoopSFX;

    [SerializeField]
    private AudioClip _summonRichochetSFX;
    
    [SerializeField]
    private AudioClip _summonExplosion;
    
    [SerializeField]
    private AudioClip _decryptParticleSFX;

    [SerializeField]
    private AudioClip _laserSFX;
    
    [SerializeField]
    private AudioClip _dogPatLumiSFX;
    
    [SerializeField]
    private AudioClip _dogEyeGlowSFX;
    
    [SerializeField]
    private AudioClip _dogMonsterShoutSFX;
    
    [SerializeField]
    private AudioClip _dogBarkSFX;
    
    [SerializeField]
    private AudioClip _dogBecomesMonsterSFX;
    
    [SerializeField]
    private AudioClip _monsterBecomesDogSFX;
    
    [SerializeField]
    private AudioClip _dogWhimperSFX;
    
    [SerializeField]
    private AudioClip _fartSFX;

    [SerializeField]
    private AudioClip _dogMusic;
    
    [Inject]
    private YarnStaticCommands _yarnStaticCommands;
    
    [Inject]
    private ExtendedWindowController _windowController;

    [Inject]
    private LumiFileManager _lumiFileManager;
    
    [Inject]
    private IdleGameManager _idleGameManager;
    
    [Inject]
    private DiContainer _diContainer;

    [Inject]
    private MemoryLoaderProcessManager _memoryLoaderProcessManager;

    /// <summary>
    /// Injected the same way as _yarnStaticCommands; the file-drop callback uses this reference and
    /// the stage-purchase handler uses the other.
    /// </summary>
    [Inject]
    private YarnStaticCommands _yarnCommands;

    [Inject]
    private LocalizationService _localizationManager;

    /// <summary>
    /// Set by Poop and read by CleanPoop, so CleanPoop needs a prior Poop call to have something to
    /// destroy.
    /// </summary>
    private GameObject dogPoop;
    /// <summary>
    /// Looping audio channel for the dog summoning effect; it is created in _UseDecryptionKey and
    /// destroyed when the final ricochet's fade-out completes.
    /// </summary>
    private AudioManager.Channel _summonDogLoopChannel;
    /// <summary>
    /// Null until SpawnDog runs. SpawnDog checks it so the dog is created only once, and the dog
    /// commands (bark, nod, pet, poop) dereference it without a check.
    /// </summary>
    public Entity dog { get; set; }
    /// <summary>
    /// Stage index requested by NotifyWhenNextLevelIsPurchased; -1 until a request is made.
    /// </summary>
    private int _waitingForStageIndex = -1;
    
    /// <summary>
    /// Used only to decrypt the idle game's save file before JSON deserialization.
    /// </summary>
    private SimpleAESEncryptor _encryptor = new();
    /// <summary>
    /// Non-null once WaitForFile3Drop has started. Nothing in this class clears it, so from then on
    /// a file drop only re-enables input and no longer plays the File3Dropped node.
    /// </summary>
    private Coroutine _waitForFile3DropCoroutine;
    /// <summary>
    /// Polled by OpenIdleGame; it is cleared either by the idle game manager's open callback or by
    /// IdleGameClosedCallback once the stage is 5 or higher.
    /// </summary>
    private bool _waitForIdleGameToOpen;

    /// <summary>
    /// Removes the listeners added during initialization so a disabled stage stops reacting to idle
    /// game and localization events.
    /// </summary>
    private void OnDisable()
    {
        _idleGameManager?.onStageUnlocked.RemoveListener(OnStagePurchased);
        _localizationManager.onLocalizationRefreshLate.RemoveListener(EditWebsiteLocalization);
        _idleGameManager?.finalMandatoryMidStageDialogueStart.RemoveListener(OnFinalMandatoryMidStageDialogueStart);
    }

    /// <summary>
    /// Starts the waiting node only when no dialogue is running, so a conversation already in
    /// progress is not cut off by the idle game's final mid-stage dialogue.
    /// </summary>
    private void OnFinalMandatoryMidStageDialogueStart(string dialogueName)
    {
        if (!_startDialogue.dialogueRunner.IsDialogueRunning)
        {
            _startDialogue.RunDialogueFromNode("WaitingForIdleGameLastStage");
        }
    }

    /// <summary>
    /// Order matters: commands must be registered and the Yarn program loaded before the save state
    /// is adjusted and dialogue is started. Entry index 12 skips PlaceLumi and PlayFreeState
    /// because that entry point jumps straight into the dog memory scene.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        // Waits for the whole setup coroutine, including the frames it spends minimizing windows,
        // before touching save or dialogue state.
        yield return _InitializeStage();
        
        // May overwrite story and free-state node names and Yarn variables; everything below reads
        // those values.
        InitalizeByEntryPoint(entryIndex);
        _idleGameManager.onStageUnlocked.AddListener(OnStagePurchased);
        DissolveScreen();
        if (entryIndex != 12)
        {
            PlaceLumi();
        }
        // Builds the idle game save path by replacing the trailing "Outcore" folder of the
        // persistent data path, so "<root>/Outcore" becomes "<root>/Idle Game/free.me". This
        // relies on the path containing "Outcore".
        var GetIdleGameSaveFile = Application.persistentDataPath.Substring(0, Application.persistentDataPath.LastIndexOf("Outcore")) + "Idle Game/free.me";
        
        // UnityEvent allows duplicate listeners, so removing first keeps exactly one subscription
        // if the stage is initialized more than once.
        _idleGameManager.finalMandatoryMidStageDialogueStart.RemoveListener(OnFinalMandatoryMidStageDialogueStart);
        _idleGameManager.finalMandatoryMidStageDialogueStart.AddListener(OnFinalMandatoryMidStageDialogueStart);

        // Edit Yarn file to update idle game current stage, set it to the highest unlocked stage the idle
        // game has. Do not do this when starting at a pivotal placeholder
        if (entryIndex < 4)
        {
            // The save stores a zero-based stage index and Yarn uses a one-based one: a saved
            // stageIndex of 2 sets $idleGameCurrentStage to 3. With no save file the variable
            // becomes 0.
            if (File.Exists(GetIdleGameSaveFile))
            {
                var saveData =
                    JsonConvert.DeserializeObject<IdleGameSaveData>(
                        _encryptor.Decrypt(File.ReadAllBytes(GetIdleGameSaveFile)));
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", saveData.progressData.stageIndex + 1);
            }
            else
            {
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 0);
            }
        }
        // Despite the name, this is the story-state node, which holds the chapter 2 progress
        // checked below.
        var currentChapter2NodeName = _saveManager.currentGameSave.states.storyState.currentDialogueNodeName;
        var currentStoryNodeName = _saveManager.currentGameSave.states.freeState.currentDialogueNodeName;
        var currentMenuNodeName = _saveManager.currentGameSave.states.freeState.menuDialogueNodeName;

        // Repairs saves where the dog was already reached in the story but the idle game flag was
        // never set, and marks every save at AboutToOpenMemoryLoader2 as having the dog spawned
        // and the idle game started.
        if (
            (!_dialogueRunner.variableStorage.GetValue("$idleGameStarted").AsBool
             && currentChapter2NodeName == "DogSpawned")
            || currentChapter2NodeName == "AboutToOpenMemoryLoader2"
            )
        {
            _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
            _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
            _saveManager.SaveGame();
        }

        // Guarantees the dog flag for saves already at AboutToOpenMemoryLoader2, so the resume
        // branch below spawns the dog.
        if (currentChapter2NodeName == "AboutToOpenMemoryLoader2" && !_dialogueRunner.variableStorage.GetValue("$chapter2DogSpawned").AsBool)
        {
            _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
        }
        
        // When the idle game is past stage index 3, or the story is at AboutToOpenMemoryLoader2,
        // but the free-state menu is still the stage 1 menu, the menu is moved forward to the
        // final free menu and all three progress flags are set so the states agree.
        if (
            (_saveManager.GetIdleGameStageIndex() > 3 && currentMenuNodeName == "IdleGameStage1FreeStateMenu")
            || (currentChapter2NodeName == "AboutToOpenMemoryLoader2" && currentMenuNodeName == "IdleGameStage1FreeStateMenu")
            )
        {
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free3Menu";
            _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
            _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
            _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
            _saveManager.SaveGame();
        }
        if (
            currentChapter2NodeName == "Stage6" ||
            currentChapter2NodeName == "Stage7" ||
            currentChapter2NodeName == "Stage8" ||
            currentStoryNodeName == "Stage6" ||
            currentStoryNodeName == "Stage7" ||
            currentStoryNodeName == "Stage8")
        {
            // EDGE CASE: Player solved idle game before Yarn file for chapter 2 updated,
            // meaning chapter 2 nodes don't loop
            // So if we hit one of this nodes, reset chapter 2 nodes
            _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Stage5";
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free3Menu";
            _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
            _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
            _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
            _saveManager.SaveGame();
        }

        // First entry into the chapter: resets both free-state nodes, starts the story at
        // IdleStageStart and shows the story state immediately.
        if (!_dialogueRunner.variableStorage.GetValue("$chapter2Started").AsBool)
        {
            _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
            _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free1Menu";
            _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "IdleStageStart";
            _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
            _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);
        } 
        else if (_saveManager.currentGameSave.states.storyState.currentDialogueNodeName != "IdleStageStart")
        {
            // Resuming after the idle game has started: re-subscribe to its close event, restore
            // the dog and its music if it had appeared, and pick Free2 or Free3 menu depending on
            // whether the idle game has ended.
            if (_dialogueRunner.variableStorage.GetValue("$idleGameStarted").AsBool)
            {
                ListenToIdleGameClose(true);
                if (_dialogueRunner.variableStorage.GetValue("$chapter2DogSpawned").AsBool)
                {
                    SpawnDog();
                    PlayDogMusic();
                }
                
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = _dialogueRunner.variableStorage.GetValue("$idleGameEnded").AsBool ? "Prebooty_Free3Menu" : "Prebooty_Free2Menu" ;
            }
            
            if (entryIndex != 12)
            {
                PlayFreeState();
            }
        } else
        {
            _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);
        }
    }

    /// <summary>
    /// Registers every Yarn command this stage provides, then prepares windows, the dialogue UI,
    /// the stage's file and localized website. Commands whose lambda takes onComplete block the
    /// dialogue until that callback is invoked. Integer and boolean parameters go through int.Parse
    /// and bool.Parse, which throw on malformed text.
    /// </summary>
    private IEnumerator _InitializeStage()
    {
        var stage = GetComponentInParent<Stage>();

        stage.AddYarnCommand("OpenScriptsFolder", () =>
        {
            _idleGameManager.OpenScriptsFolder();
        });
        
        stage.AddYarnCommand("OpenWorkerScriptFile", (parameters) =>
        {
            // The first parameter is the worker index passed as text from the Yarn script.
            _idleGameManager.OpenWorkerScriptFile(int.Parse(parameters[0]));
        });

        stage.AddYarnCommand("ForceShowTutorial", (parameters) =>
        {
            _idleGameManager.ForceShowTutorial(parameters[0]);
        });
        
        stage.AddYarnCommand("NotifyWhenNextLevelIsPurchased", (parameters) =>
        {
            NotifyWhenNextLevelIsPurchased(int.Parse(parameters[0]));
        });

        stage.AddYarnCommand("ReloadCurrentIdleGameStage", () =>
        {
            _idleGameManager.ReloadCurrentIdleGameStage();
        });

        stage.AddYarnCommand("Poop", () =>
        {
            Poop();
        });

        stage.AddYarnCommand("Whimper", () =>
        {
            Whimper();
        });

        stage.AddYarnCommand("DogBark", (parameters) =>
        {
            // Bark count is chosen in dogBark: 2 or 3 repeat the bark, any other value barks once.
            DogBark(int.Parse(parameters[0]));
        });

        stage.AddYarnCommand("DogNods", () =>
        {
            DogNods();
        });

        stage.AddYarnCommand("OpenMemoryLoader", () =>
        {
            StartCoroutine(OpenMemoryLoader());
        });

        stage.AddYarnCommand("SpawnDogIfNotSpawned", () =>
        {
            // SpawnDog does nothing if the dog already exists, so this command is safe to repeat.
            SpawnDog();
        });

        stage.AddYarnCommand("ListenToIdleGameClose", (parameters) =>
        {
            ListenToIdleGameClose(bool.Parse(parameters[0]));
        });

        // PetDog and CleanPoop are coroutines that invoke onComplete at their end, so dialogue
        // waits for the whole animation.
        stage.AddYarnCommand("PetDog", (parameters, onComplete) =>
        {
            StartCoroutine(PetDog(onComplete));
        });

        stage.AddYarnCommand("CleanPoop", (parameters, onComplete) =>
        {
            StartCoroutine(CleanPoop(onComplete));
        });
        
        stage.AddYarnCommand("WaitForDownloadsToOpen", (parameters, onComplete) =>
        {
            WaitForDownloadsToOpen(onComplete);
        });

        // Registered again as a command although _InitializeStage already calls ListenToFile3Drop,
        // so a script can restart the drag wait.
        stage.AddYarnCommand("ListenToFile3Drop", () =>
        {
            ListenToFile3Drop();
        });
        
        stage.AddYarnCommand("WaitForThirdFileDrop", (parameters, onComplete) =>
        {
            WaitForFile3Drop(onComplete);
        });

        stage.AddYarnCommand("OpenIdleGame", (parameters, onComplete) =>
        {
            StartCoroutine(OpenIdleGame(onComplete));
        });
        
        stage.AddYarnCommand("WaitUntilGameOpens", (parameters, onComplete) =>
        {
            WaitUntilGameOpens(onComplete);
        });
        
        stage.AddYarnCommand("WaitForPlaySessionToFinish", (parameters, onComplete) =>
        {
            WaitForPlaySessionToFinish(onComplete);
        });

        stage.AddYarnCommand("UseDecryptionKey", (parameters, onComplete) =>
        {
            UseDecryptionKey(onComplete);
        });
        
        stage.AddYarnCommand("GetStatsAfterPlayIsDone", (parameters, onComplete) =>
        {
            GetStatsAfterPlayIsDone(onComplete);
        });

        stage.AddYarnCommand("AutoFillWorkerScripts", (parameters, onComplete) =>
        {
            _idleGameManager.AutoFillWorkerScripts(onComplete);
        });

        // Both tutorial marker commands expect two integer parameters, parsed into a Vector2Int as
        // x then y.
        stage.AddYarnCommand("AddTutorialMarker", (parameters, onComplete) =>
        {
            AddTutorialMarker(parameters, onComplete);
        });

        stage.AddYarnCommand("RemoveTutorialMarker", (parameters, onComplete) =>
        {
            RemoveTutorialMarker(parameters, onComplete);
        });
            
        stage.AddYarnCommand("WaitForStoreToBeOpened", (parameters, onComplete) =>
        {
            _idleGameManager.WaitForStoreToBeOpened(onComplete);
        });

        stage.AddYarnCommand("StoreTutorialStep", (parameters, onComplete) =>
        {
            _idleGameManager.StoreTutorialStep(int.Parse(parameters[0]), onComplete);
        });

        stage.AddYarnCommand("JumpToStartPosition", (parameters, onComplete) =>
        {
            JumpToStartPosition(onComplete);
        });

        // Only in a build: other windows are minimized and the game window is brought to the front
        // before dialogue starts.
        if (!Application.isEditor)
        {
            _windowController.MinimizeAllToDesktop();
            _windowController.BringThisToFront();
        
            // Some delay is necessary for the minimization to complete
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        // Dialogue in this stage uses the small bubble that follows the player character.
        dialogueUI.useSmallDialogueUI = true;
        dialogueUI.bubbleTransformToFollow = _player.transform;
        dialogueBubble.ForceRefresh();
        
        // Creates the stage's file with index 2; the shortcut path, the drag wait and the
        // downloads-folder wait all use this same index.
        _lumiFileManager.CreateLumiFile(2);
        _startDialogue.LoadYarnProgram();
        
        // Set up translations for the website
        EditWebsiteLocalization(null);
        _localizationManager.onLocalizationRefreshLate.AddListener(EditWebsiteLocalization);
            
        ListenToFile3Drop();
        
        _startDialogue.LoadYarnProgram();
    }

    /// <summary>
    /// Rebuilds the HTML website from its "- source" template by splicing translated text into
    /// known font tags, then writes the result to the shortcut path. The template is never
    /// overwritten, so later calls with another language start from the original text again. Any
    /// failure, such as a missing tag making IndexOf return -1 and Substring throw, is logged and
    /// the output file is left unchanged.
    /// </summary>
    private void EditWebsiteLocalization(string languageCode)
    {
        try
        {
            var pathToFile = _lumiFileManager.GetShortcutPath(2);
            var pathToSource = pathToFile.Replace("Lumi's website.html", "Lumi's website - source.html");
            // Nothing is written when the source template does not exist.
            if (File.Exists(pathToSource))
            {
                var fileContent = File.ReadAllText(pathToSource);
                var updatedContent = new List<string>();

                var startIndex = fileContent.IndexOf("<font id=\"mainText\" size=\"5\" color=yellow>");
                updatedContent.Add(fileContent.Substring(0, startIndex));
                // 42 is the length of the mainText opening tag, so this slice is exactly that tag.
                // The comment tags are 41 characters and the footer tag 39 for the same reason.
                var endIndex = startIndex + 42;

                updatedContent.Add(fileContent.Substring(startIndex, endIndex - startIndex));
                // The original text between the opening tag and "</font>" is dropped and replaced
                // by the translation. The 7 in the next line is the length of "</font>".
                updatedContent.Add(_localizationManager.GetTranslation("mainText"));
                endIndex = fileContent.IndexOf("</font>", startIndex);
                updatedContent.Add(fileContent.Substring(endIndex, 7));

                startIndex = fileContent.IndexOf("<font id=\"comment1\" size=\"4\" color=white>");
                // The text between the mainText closing tag and the comment1 tag is copied, with
                // its "GUEST BOOK" heading translated.
                updatedContent.Add(fileContent.Substring(endIndex+7, startIndex - endIndex - 7).Replace("GUEST BOOK", _localizationManager.GetTranslation("guestBook")));
                endIndex = startIndex + 41;
                updatedContent.Add(fileContent.Substring(startIndex, endIndex - startIndex).Replace("Comment", _localizationManager.GetTranslation("comment")));
                updatedContent.Add(_localizationManager.GetTranslation("comment1"));
                endIndex = fileContent.IndexOf("</font>", startIndex);
                updatedContent.Add(fileContent.Substring(endIndex, 7));
                
                startIndex = fileContent.IndexOf("<font id=\"comment2\" size=\"4\" color=white>");
                updatedContent.Add(fileContent.Substring(endIndex+7, startIndex - endIndex - 7));
                endIndex = startIndex + 41;
                updatedContent.Add(fileContent.Substring(startIndex, endIndex - startIndex).Replace("Comment", _localizationManager.GetTranslation("comment")));
                // For comment2 a link element with its own translated text is appended after the
                // translated comment, inside the same font element.
                updatedContent.Add(_localizationManager.GetTranslation("comment2"));
                updatedContent.Add(" <a id =\"scamLink\" href=\"https:www.gamesite.example\" target=_blank>");
                updatedContent.Add(_localizationManager.GetTranslation("scamLink") + "</a>");
                
                endIndex = fileContent.IndexOf("</font>", startIndex);
                updatedContent.Add(fileContent.Substring(endIndex, 7));
                
                startIndex = fileContent.IndexOf("<font id=\"footer\" size=\"4\" color=white>");
                updatedContent.Add(fileContent.Substring(endIndex+7, startIndex - endIndex - 7));
                endIndex = startIndex + 39;
                updatedContent.Add(fileContent.Substring(startIndex, endIndex - startIndex));
                updatedContent.Add(_localizationManager.GetTranslation("footer"));
                endIndex = fileContent.IndexOf("</font>", startIndex);
                updatedContent.Add(fileContent.Substring(endIndex, 7));
                
                // Everything after the footer's closing tag is copied unchanged.
                updatedContent.Add(fileContent.Substring(endIndex+7));

                var sb = new StringBuilder();
                foreach (var part in updatedContent)
                {
                    sb.Append(part);
                }

                fileContent = sb.ToString();
                
                File.WriteAllText(pathToFile, fileContent);
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.Message);
        }
    }
    
    /// <summary>
    /// Maps a debug or chapter-select entry point to preset story and free-state nodes and Yarn
    /// variables. 0 leaves the save untouched. 1 to 3 are before the idle game starts. 4 to 8 are
    /// idle game stages 1 to 5, with $idleGameCurrentStage set to 1 to 5. 9 onward are later story
    /// points, and 10 onward have the dog already spawned.
    /// </summary>
    public void InitalizeByEntryPoint(int entryPoint)
    {
        switch (entryPoint)
        {
            case 0:
                // WORLD
                break;
            case 1:
                // DEFAULT
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "IdleStageStart";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free1Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", false);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 2:
                // LOOK FOR FILE 3 CHOSEN
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "LookForFile3Chosen";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free1Menu";
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", false);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 3:
                // FILE 3 DROPPED
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "File3Dropped";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free1Menu";
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", false);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 4:
                // STAGE1 (FREESTATE INTRO)
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Stage1";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free2Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 1);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 5:
                // STAGE2 (FREESTATE ECONOMY)
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Stage2";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free2Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 2);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 6:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Stage3";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free2Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 3);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 7:
                // STAGE4 (FREESTATE LATEGAME)
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Stage4";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free2Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 4);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", false);
                break;
            case 8:
                // STAGE5
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "Stage5";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free2Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 5);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                // From stage 5 on the idle game counts as ended, which makes InitializeStage
                // choose the Free3 menu when resuming.
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
                break;
            case 9:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PlayerChoseToDecryptFile";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free3Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 5);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
                break;
            case 10:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "DogSpawned";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free3Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 5);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
                _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
                break;
            case 11:
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "AboutToOpenMemoryLoader2";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free3Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 5);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
                _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
                break;
            case 12:
                // MEMORY LOADER AUTOSTART
                _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "AboutToOpenMemoryLoader2";
                _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Prebooty_Free1";
                _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "Prebooty_Free3Menu";
                _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", 5);
                _dialogueRunner.variableStorage.SetValue("$chapter2Started", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameStarted", true);
                _dialogueRunner.variableStorage.SetValue("$idleGameEnded", true);
                _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
                // Entry 12 also starts the dog memory scene directly; InitializeStage then skips
                // PlaceLumi and PlayFreeState for this index.
                dogMemoryScene.gameObject.SetActive(true);
                dogMemoryScene.Run();
                break;
        }
    }

    /// <summary>
    /// Adds or removes the close handler; the flag comes from Yarn or from the resume path in
    /// InitializeStage.
    /// </summary>
    private void ListenToIdleGameClose(bool shouldListen)
    {
        if (shouldListen)
        {
            _idleGameManager.onIdleGameClosed.AddListener(IdleGameClosedCallback);
        }
        else
        {
            _idleGameManager.onIdleGameClosed.RemoveListener(IdleGameClosedCallback);
        }
    }

    /// <summary>
    /// Closing the idle game before stage 5 interrupts the current dialogue with a dedicated node.
    /// From stage 5 on, closing only releases any OpenIdleGame wait.
    /// </summary>
    private void IdleGameClosedCallback()
    {
        if(_dialogueRunner.variableStorage.GetValue("$idleGameCurrentStage").AsNumber < 5)
        {
            _dialogueRunner.Stop();
            _dialogueRunner.StartDialogue("IdleGameClosedUnexpectedly");
        }
        else
        {
            _waitForIdleGameToOpen = false;
        }
    }
    
    /// <summary>
    /// Completes when a file explorer window showing the special folder of file 2 becomes active,
    /// then re-enables dialogue input and requires a click before continuing.
    /// </summary>
    private void WaitForDownloadsToOpen(System.Action onComplete)
    {
        _windowController.WaitForExplorerWindowToBeActive(new[]
        {
            new SharedOutcoreLibraries.WaitForExplorerWindowToBeInFrontMessage.WindowLocation()
            {
                locationName = "",
                locationURL = KnownFolders.GetPath(_lumiFileManager.lumiFiles[2].specialFolder),
            }
        }, () =>
        {
            _dialogueRouter.enableDialogueInput = true;
            _dialogueRouter.shouldWaitForInput = true;
            
            onComplete.Invoke();
        });
    }
    
    /// <summary>
    /// Waits for file 2 to be dragged. Input is always re-enabled, but File3Dropped is played only
    /// if no Yarn script is blocking on WaitForFile3Drop; otherwise that blocking command continues
    /// the dialogue itself.
    /// </summary>
    private void ListenToFile3Drop()
    {
        StartCoroutine(_lumiFileManager.WaitForFileDragCoroutine(2, () =>
        {
            _yarnCommands.EnableDialogueInput(true);
            if (_waitForFile3DropCoroutine == null)
            {
                _yarnCommands.PlayNode("File3Dropped");
            }
        }));
    }

    private void WaitForFile3Drop(System.Action onComplete)
    {
        _waitForFile3DropCoroutine = StartCoroutine(_WaitForFile3DropCoroutine(onComplete));
    }
    
    /// <summary>
    /// Disables dialogue input while the file manager is still waiting for the drag, polling once
    /// per frame, then restores input and resumes the dialogue.
    /// </summary>
    private IEnumerator _WaitForFile3DropCoroutine(System.Action onComplete)
    {
        var waitFrame = new WaitForEndOfFrame();
        _dialogueRouter.enableDialogueInput = false;
        while (_lumiFileManager.isWaitingForFile)
        {
            yield return waitFrame;
        }
        _dialogueRouter.enableDialogueInput = true;
        onComplete.Invoke();
    }

    /// <summary>
    /// Blocks the dialogue until the idle game reports it has opened, or until
    /// IdleGameClosedCallback clears the same flag at stage 5 or higher.
    /// </summary>
    private IEnumerator OpenIdleGame(System.Action onComplete)
    {
        _waitForIdleGameToOpen = true;
        _idleGameManager.OpenIdleGame(() =>
        {
            _waitForIdleGameToOpen = false;
        });
        while (_waitForIdleGameToOpen)
        {
            yield return null;
        }
        
        onComplete.Invoke();
    }
    
    private void WaitUntilGameOpens(System.Action onComplete)
    {
        _idleGameManager.WaitUntilGameOpens(onComplete);
    }
    
    private void AddTutorialMarker(string[] parameters, System.Action onComplete)
    {
        _idleGameManager.AddTutorialMarker(new Vector2Int(int.Parse(parameters[0]), int.Parse(parameters[1])), onComplete);
    }
    
    private void RemoveTutorialMarker(string[] parameters, System.Action onComplete)
    {
        _idleGameManager.RemoveTutorialMarker(new Vector2Int(int.Parse(parameters[0]), int.Parse(parameters[1])), onComplete);
    }

    private void JumpToStartPosition(System.Action onComplete)
    {
        StartCoroutine(_JumpToStartPosition(onComplete));
    }
    
    /// <summary>
    /// The dog's jump is started without waiting, so onComplete fires when the player lands, even
    /// if the dog is still moving.
    /// </summary>
    private IEnumerator _JumpToStartPosition(System.Action onComplete)
    {
        StartCoroutine(JumpDogToDesignatedSpot());
        yield return JumpPlayerToDesignatedSpot();
        onComplete.Invoke();
    }
    
    private void WaitForPlaySessionToFinish(System.Action onComplete)
    {
        _idleGameManager.WaitForPlaySessionToFinish(() =>
        {
            onComplete.Invoke();
        });
    }
    
    /// <summary>
    /// Lets Yarn read the last session's coins and first worker's item count. Numbers are cast to
    /// float for variable storage. The per-run values are set only when stats exist and at least
    /// one session ran, while the session count is always written, so 0 sessions leaves earlier
    /// per-run values in place.
    /// </summary>
    private void GetStatsAfterPlayIsDone(System.Action onComplete)
    {
        _idleGameManager.GetStatsAfterPlayIsDone((result) =>
        {
            if (result.lastPlayStats != null && result.numberOfSessionsRan > 0)
            {
                _dialogueRunner.variableStorage.SetValue("$coinsCollectedThisRun", (float)result.lastPlayStats.collectedCoins);
                _dialogueRunner.variableStorage.SetValue("$worker1ItemsCollectedThisRun", (float)result.lastPlayStats.workersStats[0].collectedItems);
            }

            _dialogueRunner.variableStorage.SetValue("$numberOfSessionsRan", (float)result.numberOfSessionsRan);
            
            onComplete.Invoke();
        });
    }

    /// <summary>
    /// If the idle game is already at or beyond the requested stage, the story for the requested
    /// stage plays at once. For example, waiting for 2 while the current index is 3 calls
    /// OnStagePurchased(2), which plays "Stage3". Later purchases arrive through the
    /// onStageUnlocked listener.
    /// </summary>
    public void NotifyWhenNextLevelIsPurchased(int stageIndex)
    {
        _waitingForStageIndex = stageIndex;
        _idleGameManager.GetCurrentStageIndex((newStageIndex) =>
        {
            if (_waitingForStageIndex <= newStageIndex)
            {
                OnStagePurchased(_waitingForStageIndex);
            }
        });
    }
    
    /// <summary>
    /// Only stage indices 0 to 4 advance the story. Index n sets $idleGameCurrentStage to n + 1 and
    /// plays node "Stage{n+1}", so 4 plays "Stage5" and 5 or more is ignored.
    /// </summary>
    private void OnStagePurchased(int newStageIndex)
    {
        if (newStageIndex > 4)
        {
            return;
        }
        
        _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, false);
        _dialogueRunner.variableStorage.SetValue("$idleGameCurrentStage", newStageIndex + 1);
        _yarnStaticCommands.PlayNode($"Stage{newStageIndex + 1}");
    }

    IEnumerator JumpPlayerToDesignatedSpot()
    {
        // The player lands at x = 0 on top of the bottom desktop edge; the dog uses x = -1, the
        // same spot SpawnDog uses.
        var targetDestination = new Vector2(0, _virtualDesktopManager.bottomCollider.bounds.max.y);
        yield return JumpToDesignatedSpot(_player.characterMovementController, _player.characterRenderer, "jump",
            targetDestination, true);
    }
    
    IEnumerator JumpDogToDesignatedSpot()
    {
        // Lets the shared jump sequences run before the dog exists by skipping the dog's part.
        if (dog == null)
        {
            yield break;
        }
        var targetDestination = new Vector2(-1, _virtualDesktopManager.bottomCollider.bounds.max.y);
        yield return JumpToDesignatedSpot(dog.GetComponent<CharacterMovementController>(),
            dog.GetComponentInChildren<CharacterRenderer>(), "spin",
            targetDestination, false);
    }
    
    void UseDecryptionKey(System.Action onComplete)
    {
        StartCoroutine(_UseDecryptionKey(onComplete));
    }

    /// <summary>
    /// Summoning sequence: both characters jump into place, a glowing particle rises 3.5 units over
    /// 4 s above the player and vibrates for 1.5 s, then ricochets through ten points before the
    /// dog appears. The coroutine ends before the ricochets finish; onComplete is invoked from the
    /// sequence's final callback.
    /// </summary>
    IEnumerator _UseDecryptionKey(System.Action onComplete)
    {
        yield return JumpPlayerToDesignatedSpot();
        yield return JumpDogToDesignatedSpot();
        _player.characterRenderer.animationSystem.ForceSetAnimation("useKey");

        // The channel is kept in a field so its pitch can be raised and it can be faded and
        // destroyed when the sequence ends.
        _summonDogLoopChannel = _audioManager.CreateNewChannel(_summonDogLoopSFX, true, true, false);
        _summonDogLoopChannel.audioSource.loop = true;
        var dogParticle = Instantiate(dogSpawnParticlePrefab, transform);
        dogParticle.transform.position = _player.transform.position + new Vector3(0,1.5f,0);
        // The idle game is closed as soon as the key is used, after the particle appears.
        _idleGameManager.CloseIdleGame();

        yield return new WaitForSeconds(1.5f);

        var moveUpTime = 4f;
        dogParticle
            .transform
            .DOLocalMoveY(3.5f, moveUpTime)
            .SetEase(Ease.InOutSine)
            .SetRelative(true);
        yield return new WaitForSeconds(moveUpTime);
        yield return new WaitForSeconds(.5f);

        var dogVibrator = dogParticle.GetComponent<Vibrator>();
        dogVibrator.enabled = true;

        var vibrationStength = Vector2.zero;
        // Ramps the vibration strength from 0 to 0.25 on both axes over 2 s; the vibrator is
        // switched off 1.5 s later.
        DOTween
            .To(() => { return 0; }, (newValue) =>
            {
                vibrationStength.x = newValue;
                vibrationStength.y = newValue;
                dogVibrator.vibrationStrengh = vibrationStength;
            }, .25f, 2f)
            .SetEase(Ease.InSine);

        _summonDogLoopChannel.audioSource.DOPitch(1.5f, 3.5f);
        
        yield return new WaitForSeconds(1.5f);

        dogVibrator.enabled = false;

        // Ricochet path across the desktop edges; the last point, 0.25 above the bottom edge at x
        // = -1, sits just above where SpawnDog places the dog.
        var targetPoints = new List<Vector2>();
        targetPoints.Add(new(-2, _virtualDesktopManager.bottomCollider.bounds.max.y));
        targetPoints.Add(new(_virtualDesktopManager.leftCollider.bounds.max.x, 3f));
        targetPoints.Add(new(_virtualDesktopManager.rightCollider.bounds.min.x, 1f));
        targetPoints.Add(new(-2, _virtualDesktopManager.bottomCollider.bounds.max.y));
        targetPoints.Add(new(-2.5f, _virtualDesktopManager.topCollider.bounds.min.y));
        targetPoints.Add(new(3, _virtualDesktopManager.bottomCollider.bounds.max.y));
        targetPoints.Add(new(_virtualDesktopManager.leftCollider.bounds.max.x, 2));
        targetPoints.Add(new(_virtualDesktopManager.rightCollider.bounds.min.x, 3f));
        targetPoints.Add(new(2.5f, _virtualDesktopManager.topCollider.bounds.min.y));
        targetPoints.Add(new(-1, _virtualDesktopManager.bottomCollider.bounds.max.y + .25f));
        
        _player.characterRenderer.animationSystem.SetAnimationByName("ohGod");



        var sequence = DOTween.Sequence();
        for (int i = 0; i < targetPoints.Count; i++)
        {
            // The loop variable is copied because every OnComplete closure would otherwise capture
            // the same i and read its final value.
            int iterator = i;
            sequence.Append(dogParticle
                .transform
                .DOMove(targetPoints[i], .2f)
                .SetEase(Ease.Linear)
                .SetSpeedBased(true)
                .OnComplete(() =>
                {
                    _audioManager.PlaySoundOneShot(_summonRichochetSFX);
                    Instantiate(dogSpawnExplosionPrefab, transform).transform.position =
                        targetPoints[iterator];
                }));
        }
        sequence.AppendCallback(() =>
        {
            // Final impact: the loop sound fades out over 0.5 s and is destroyed, a triple-size
            // explosion marks the end point, and the particle is replaced by the real dog with its
            // music.
            _summonDogLoopChannel.FadeVolume(0f, .5f, () => {_summonDogLoopChannel.Destroy(); });
            _audioManager.PlaySoundOneShot(_summonExplosion);
            var dogExplosion = Instantiate(dogSpawnExplosionPrefab, transform);
            dogExplosion.transform.position = targetPoints[targetPoints.Count - 1];
            dogExplosion.transform.localScale = new Vector3(3, 3, 3);
            
            Destroy(dogParticle);
            SpawnDog();
            PlayDogMusic();
            onComplete.Invoke();
        });
    }

    private void PlayDogMusic()
    {
        _audioManager.ChangeMusic(_dogMusic, .45f, 0, 0);
    }

    /// <summary>
    /// Creates the dog through the DI container so its injected fields are filled, places it on the
    /// bottom edge at x = -1 and records the spawn in Yarn.
    /// </summary>
    void SpawnDog()
    {
        if (dog == null)
        {
            dog = _diContainer.InstantiatePrefabForComponent<Entity>(dogPrefab, transform.parent);
            dog.transform.position = new Vector2(-1, _virtualDesktopManager.bottomCollider.bounds.max.y);
            _dialogueRunner.variableStorage.SetValue("$chapter2DogSpawned", true);
            // Do not allow the dog to be dragged in to the memory when it has been experienced already
            if (_dialogueRunner.variableStorage.GetValue("$experiencedDogMemory").AsBool)
            {
                dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow = false;
            }
        }
    }

    /// <summary>
    /// Places the poop at the dog's current position and keeps the reference so CleanPoop can
    /// remove it.
    /// </summary>
    void Poop()
    {
        dogPoop = Instantiate(dogPoopPrefab, transform.parent);
        dogPoop.transform.position = dog.transform.position;
        _player.characterRenderer.animationSystem.SetAnimationByName("ohGod");
        _audioManager.PlaySoundOneShot(_fartSFX);
    }

    void Whimper()
    {
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("whimper");
        _audioManager.PlaySoundOneShot(_dogWhimperSFX);
    }

    /// <summary>
    /// Turns the dog around by flipping its first sprite, shows the laser for 1.5 s, then destroys
    /// laser and poop behind a small explosion and restores the dog's facing before resuming
    /// dialogue.
    /// </summary>
    IEnumerator CleanPoop(System.Action onComplete)
    {
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
        yield return new WaitForSeconds(.5f);
        dog.properties.GetObjectOfType<AnimationSystem>().spriteRenderers[0].flipX = true;
        yield return new WaitForSeconds(.5f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("shootLaser");
        yield return new WaitForSeconds(.5f);

        var laser = Instantiate(laserPrefab, dog.transform);
        _audioManager.PlaySoundOneShot(_laserSFX);
        yield return new WaitForSeconds(1.5f);
        var dogPoopExplosion = Instantiate(laserExplosionPrefab, transform.parent);
        dogPoopExplosion.transform.position = dogPoop.transform.position + new Vector3(-.5684f, 0, 0);
        dogPoopExplosion.transform.localScale = new Vector3(.2f, .2f, .2f);
        Destroy(laser);
        Destroy(dogPoop);
        
        _audioManager.PlaySoundOneShot(_summonExplosion);
        
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
        dog.properties.GetObjectOfType<AnimationSystem>().spriteRenderers[0].flipX = false;
        onComplete.Invoke();
    }

    void DogBark(int barkIndex)
    {
        StartCoroutine(dogBark(barkIndex));
    }

    /// <summary>
    /// Each bark plays the sound and waits 0.3 s, so barkIndex 3 takes 0.9 s before the dog returns
    /// to standing.
    /// </summary>
    IEnumerator dogBark(int barkIndex)
    {
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("bark");
        var barkLength = .3f;
        var numberOfBarks = 1;
        switch (barkIndex)
        {
            case 2:
                numberOfBarks = 2;
                break;
            case 3:
                numberOfBarks = 3;
                break;
            default:
                break;
        }

        for (var bark = 0; bark < numberOfBarks; bark++)
        {
            _audioManager.PlaySoundOneShot(_dogBarkSFX);
            yield return new WaitForSeconds(barkLength);
        }

        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
    }

    void DogNods()
    {
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("nod");
    }

    /// <summary>
    /// Scripted petting scene: the player slides 0.316 left and is hidden while the dog's own
    /// animations show the petting, transformation and back. The same 0.316 is moved back at the
    /// end, so the player finishes where the jump left them.
    /// </summary>
    IEnumerator PetDog(System.Action onComplete)
    {
        yield return JumpPlayerToDesignatedSpot();
        yield return JumpDogToDesignatedSpot();
        _player.entity.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("run");

        _player.characterRenderer.Flip(true);
        _player
            .transform
            .DOMoveX(-.316f, .2f)
            .SetEase(Ease.InSine)
            .SetRelative(true);
        yield return new WaitForSeconds(.2f);
        // Both player sprites are hidden while the dog's pet animation plays.
        _player.characterRenderer.spriteRenderers[0].enabled = false;
        _player.characterRenderer.spriteRenderers[1].enabled = false;
        dog.transform.position =
            new Vector3(-.13f, dog.transform.position.y, dog.transform.position.z);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("pet");
        yield return new WaitForSeconds(1);
        _audioManager.StopMusic(.5f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("transform1");
        var eyeParticle = Instantiate(dogEyeRingParticlePrefab, transform.parent);
        _audioManager.PlaySoundOneShot(_dogEyeGlowSFX);
        yield return new WaitForSeconds(2);
        Destroy(eyeParticle);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("transform3");
        Instantiate(dogDustPrefab, transform.parent);
        _audioManager.PlaySoundOneShot(_dogBecomesMonsterSFX);
        yield return new WaitForSeconds(1);
        var dogShout = Instantiate(dogShoutParticle, dog.transform);
        _audioManager.PlaySoundOneShot(_dogMonsterShoutSFX);
        yield return new WaitForSeconds(1.5f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("reversePet");
        dogShout.GetComponentInChildren<ParticleSystem>().Stop();
        yield return new WaitForSeconds(1.35f);
        // Three pat sounds 0.4 s apart, the later two at pitch 1.1 and 1.2.
        _audioManager.CreateNewChannel(_dogPatLumiSFX, true, true, false);
        yield return new WaitForSeconds(.4f);
        _audioManager.CreateNewChannel(_dogPatLumiSFX, true, true, false).audioSource.pitch = 1.1f;
        yield return new WaitForSeconds(.4f);
        _audioManager.CreateNewChannel(_dogPatLumiSFX, true, true, false).audioSource.pitch = 1.2f;
        // The remaining wait is 2.35 - 0.8 - 0.2 = 1.35 s.
        yield return new WaitForSeconds(2.35f - .4f * 2 - .2f);
        Instantiate(dogDustPrefab, transform.parent);
        _audioManager.PlaySoundOneShot(_monsterBecomesDogSFX);
        yield return new WaitForSeconds(4.5f);
        Destroy(dogShout);
        // The dog is returned to its spawn spot on the bottom edge before it sits.
        dog.transform.position = new Vector2(-1, _virtualDesktopManager.bottomCollider.bounds.max.y);

        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("sit");

        _player.characterRenderer.Flip(false);
        _player.characterRenderer.spriteRenderers[0].enabled = true;
        _player.characterRenderer.spriteRenderers[1].enabled = true;
        _player
            .transform
            .DOMoveX(.316f, .2f)
            .SetEase(Ease.InSine)
            .SetRelative(true);
        yield return new WaitForSeconds(.2f);
        onComplete.Invoke();
    }

    /// <summary>
    /// Plays the dog's decrypt effect (three sounds 0.5 s apart, then a bark) before opening the
    /// memory loader, and closes the idle game right after. Both loader callbacks tell the player
    /// apart from the dog by whether the dropped object's parent is the player transform.
    /// </summary>
    IEnumerator OpenMemoryLoader()
    {
        _audioManager.StopMusic(3f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("shootLaser");
        var decryptParticle = Instantiate(decryptParticlePrefab, dog.transform);
        // The particle's local x is mirrored when the dog's sprite is flipped, so the effect stays
        // on the side the dog faces.
        if (dog.properties.GetObjectOfType<SpriteRenderer>().flipX)
        {
            decryptParticle.transform.localPosition = new Vector3(-decryptParticle.transform.localPosition.x,
                decryptParticle.transform.localPosition.y, 0);
        }

        var halfSecondWait = new WaitForSeconds(.5f);
        for (int i = 0; i < 3; i++)
        {
            _audioManager.PlaySoundOneShot(_decryptParticleSFX);
            yield return halfSecondWait;
        }

        // Stop halts emission; the particle object itself is destroyed 0.5 s after the loader
        // opens.
        decryptParticle.GetComponentInChildren<ParticleSystem>().Stop();

        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("bark");
        yield return new WaitForSeconds(.3f);
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
        // First callback: dropping anything other than the player lowers the player's sorting
        // order, stops the dog from being dropped again and records the memory as experienced.
        _memoryLoaderProcessManager.OpenMemoryLoader((droppedCharacter) =>
        {
            if (droppedCharacter.transform.parent != _player.transform)
            {
                _player.characterRenderer.mainSpriteRenderer.sortingOrder = 0;
                dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow = false;
                _dialogueRunner.variableStorage.SetValue("$experiencedDogMemory", true);
            }
        }, (droppedCharacter) =>
        {
            if (droppedCharacter.transform.parent == _player.transform)
            {
                _storyModeManager.currentStageData.stageIndex = 5;
                _storyModeManager.currentStageData.entryIndex = 0;
                _storyModeManager.LoadStage(_storyModeManager.currentStageData);
            }
            else
            {
                dogMemoryScene.gameObject.SetActive(true);
                dogMemoryScene.Run();
                _player.characterRenderer.mainSpriteRenderer.sortingOrder = 1;
            }
        }, "UnexpectedMemoryLoaderQuit2");

        _idleGameManager.CloseIdleGame();
        yield return new WaitForSeconds(.5f);
        Destroy(decryptParticle);
    }
}
