/*
 * Runs the ending as a stage: on load it registers dialogue commands and one dialogue function,
 * reads the stored $endingPhase and starts one of four branches: the final cutscene, the
 * post-credits desktop, the wait before Lumi says goodbye, or the desktop after Lumi has left. The
 * cutscene runs a dialogue node, which calls PlayFinalCutscene2 and PlayFinalCutscene3.
 * OnCityDestroyed then plays the credits and ends in PostCredits. Progress is saved through
 * SetEndingPhase. A successful MoveLumiToTheInternet sets phase 4 and turns on file drop, and
 * dropping the desktop photo back on the window wipes the save and reloads stage 0. The spawned
 * dog, the idle-game wait flags and the photo path are state shared across these paths.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Cinemachine;
using DG.Tweening;
using Kirurobo;
using Kirurobo.UniWinApi;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.Playables;
using Zenject;
using Yarn.Unity;
using System.Runtime.InteropServices;

/// <summary>
/// A StageFunctions subclass; members such as _dialogueRunner, _screenEffectsManager, _player and
/// _saveManager come from the base class and are used throughout.
/// </summary>
public class EndingScene : StageFunctions
{
    /// <summary>
    /// Root of the cutscene objects; it is shown when the cutscene starts and hidden again when
    /// EnterDesktop switches to the desktop view.
    /// </summary>
    public GameObject endingSequenceRoot;
    public GameObject lumiTalksToResidentsShot;
    public GameObject vortexScene;
    public GameObject schoolScene;
    public GameObject cityScene;
    public Color backgroundColor;
    /// <summary>
    /// Loads the ending's Yarn program and starts the named nodes the cutscene chain hands control
    /// to.
    /// </summary>
    public StartDialogue _dialogueStarter;
    public SpriteRenderer _textBackground;
    public PlayableDirector _lumiTalksToPeopleTimeline;
    public CinemachineVirtualCamera _schoolVirtualCamera;
    public CinemachineVirtualCamera _cityZoominCamera;
    public CinemachineVirtualCamera _cityFullCamera;
    public Camera _lumiTalksToPeopleCamera;
    public Camera _desktopCamera;

    public SpriteRenderer _person1;
    public SpriteRenderer _person2;
    /// <summary>
    /// These replace the player's animation references when the desktop phases begin (see
    /// SetLumiAnimationsToBlack).
    /// </summary>
    public AnimationSystem.AnimationReference[] blackLumiAnimationReferences;
    public AnimationSystem _ctAnimationSystem;

    [Header("Credits")]
    public Camera creditsCamera;
    public GameObject creditsUI;
    public GameObject creditsScene;
    public GameObject schoolBeingDestroyed;
    public GameObject vortexBeingDestroyed;
    public GameObject staticToBlack;
    public SpriteRenderer whiteFlash;
    public GameObject reverseLandscape;
    public GameObject disigmaMountains;
    public GameObject rainbowVolcanos;
    public GameObject finalShot;
    public ParticleSystem finalShotSupernova;
    public CinemachineVirtualCamera vortexVcam;
    /// <summary>
    /// Scrolled upward by a tween in _OnCityDestroyed; its height sets how far it travels.
    /// </summary>
    public RectTransform _creditsScrollable;
    public UnityEngine.UI.Image _creditsHider;
    /// <summary>
    /// Set fully opaque at once after the white flash, then faded out and back in between the
    /// credit landscapes.
    /// </summary>
    public UnityEngine.UI.Image _creditsWhiteHider;
    public SuperTextMesh _thankYouText;
    public SpriteRenderer shine;
    /// <summary>
    /// Stays null until SpawnDog creates it; most desktop-phase methods dereference it without
    /// checking, so EnterDesktop must run first.
    /// </summary>
    public Entity dog { get; set; }

    /// <summary>
    /// Fixed name of the screenshot; phase 4 copies it to the desktop, and in the drop handler it
    /// is the name-only match used when no stored copy exists.
    /// </summary>
    public string photoFileName { get { return "The world above.jpg"; } }
    /// <summary>
    /// Where CreateDesktopScreetshot writes the picture; drop handling and the reset sequence read
    /// and delete this file.
    /// </summary>
    public string photoPersistentPath { get { return Path.Combine(Application.persistentDataPath, photoFileName); } }

    /// <summary>
    /// Prefab for the desktop dog, created through the DI container in SpawnDog so that its
    /// injected fields get filled.
    /// </summary>
    [Header("Post credits")]
    [SerializeField] private Entity dogPrefab;

    public ParticleSystem _lumiDisappearsParticleSystem;

    public GameObject _resetEffectParent;
    public GameObject _resetMaskPrefab;
    public GameObject _resetStatic;

    [Header("SFX")]
    public AudioClip noInternetConnectionSFX;
    public PlaySoundMonoCommand dogBarkSFX;
    public PlaySoundMonoCommand textJitterSFX;
    public PlaySoundMonoCommand godLumiTalkSFX;
    public PlaySoundMonoCommand staticSFX;
    public PlaySoundMonoCommand bigStarShineSFX;
    public PlaySoundMonoCommand smallStarShineSFX;
    public PlaySoundMonoCommand transformationSFX;
    public PlaySoundMonoCommand transformationCompleteSFX;
    public PlaySoundMonoCommand resetWaveSFX;
    public PlaySoundMonoCommand cameraSFX;

    [Header("Music")]
    public ChangeBackgroundMusic _windLoop;
    public ChangeBackgroundMusic _lumiTalksToEveryoneMusic;
    public ChangeBackgroundMusic _peacefulMusic;

    /// <summary>
    /// Injected dependencies; the window controller provides file drop, screenshots and process
    /// lookup, and the store service provides achievements.
    /// </summary>
    [Inject] private DiContainer _diContainer;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private VariableStorageBehaviour _variableStorage;
    [Inject] private IdleGameManager _idleGameManager;
    [Inject] private IGameStoreService _gameStore;

    /// <summary>
    /// True while OpenIdleGame is polling; cleared by the idle game manager's open callback or by
    /// IdleGameClosedCallback, whichever fires first.
    /// </summary>
    private bool _waitForIdleGameToOpen;
    /// <summary>
    /// Keeps ListenToIdleGameClose from adding the same listener twice.
    /// </summary>
    private bool _isListeningToIdleGameLaunch;

    /// <summary>
    /// Native Windows call; MoveLumiToTheInternet reads only its out flags value and picks a branch
    /// from it.
    /// </summary>
    [DllImport("wininet.dll")]
    private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

    /// <summary>
    /// Removes the drop handler only when file drop is still on, so a reset sequence that already
    /// unsubscribed is not undone twice.
    /// </summary>
    void OnDestroy()
    {
        if (_windowController.enableFileDrop)
        {
            _windowController.enableFileDrop = false;
            _windowController.OnFilesDropped -= _windowController_OnFilesDropped;
        }
    }

    /// <summary>
    /// Entry point 0 keeps whatever phase is stored; any other value overrides $endingPhase, e.g.
    /// entry 3 forces the waiting-for-goodbye branch.
    /// </summary>
    public void InitalizeByEntryPoint(int entryPoint)
    {
        if (entryPoint != 0)
        {
            _dialogueRunner.variableStorage.SetValue("$endingPhase", entryPoint);
        }
    }
    
    /// <summary>
    /// Registers the commands, loads the dialogue program, applies the entry point and then
    /// dispatches on the phase; phase values outside 0 to 4 start nothing.
    /// </summary>
    public override IEnumerator InitializeStage(int entryIndex)
    {
        var stage = GetComponentInParent<Stage>();
        // Commands are registered here, before the program is loaded and before any node of this
        // stage runs.
        stage.AddYarnCommand("PlayFinalCutscene2", PlayFinalCutscene2);
        stage.AddYarnCommand("PlayFinalCutscene3", PlayFinalCutscene3);
        stage.AddYarnCommand("SetEndingPhase", SetEndingPhase);
        stage.AddYarnCommand("CreateDesktopScreetshot", CreateDesktopScreetshot);
        stage.AddYarnCommand("MoveLumiToTheInternet", MoveLumiToTheInternet);
        stage.AddYarnCommand("OpenIdleGame", (parameters, onComplete) =>
        {
            StartCoroutine(OpenIdleGame(onComplete));
        });
        stage.AddYarnCommand("ListenToIdleGameClose", (parameters) =>
        {
            ListenToIdleGameClose(bool.Parse(parameters[0]));
        });
        stage.AddYarnCommand("LaunchSteamPage", () =>
        {
            Application.OpenURL("https://store.steampowered.com/dlc/1275670?utm_source=endOfGame");
        });

        stage.AddYarnCommand("DogBark", (parameters) =>
        {
            DogBark(int.Parse(parameters[0]));
        });

        stage.AddYarnFunction("IsRecordingProgramOpen", 0, (parameters) =>
        {
            return IsRecordingProgramOpen();
        });

        // Loading must come before InitalizeByEntryPoint and the switch, which both read or write
        // variables through _dialogueRunner.
        _dialogueStarter.LoadYarnProgram();
        InitalizeByEntryPoint(entryIndex);

        // Phases 0 and 1 both replay the full cutscene; 2 resumes after the credits, 3 waits for
        // the goodbye and 4 is the desktop after Lumi left.
        switch (_dialogueRunner.variableStorage.GetValue("$endingPhase").AsNumber)
        {
            case 0:
            case 1:
                PlayFinalCutscene();
                break;

            case 2:
                PostCredits();
                break;

            case 3:
                WaitingForPermissionToLeave();
                break;

            // Phase 4 restores the desktop with Lumi hidden, then after 2 seconds puts the stored
            // photo back on the user's desktop.
            case 4:
                AfterLumiLeftEntryPoint();

                yield return new WaitForSeconds(2f);
                try
                {
                    // The copy happens only when the photo is missing from the desktop and a
                    // stored copy exists, so a file already there is never overwritten; any IO
                    // error is logged and the stage continues.
                    string desktopPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop), photoFileName);
                    if (!File.Exists(desktopPath) && File.Exists(photoPersistentPath))
                    {
                        File.Copy(photoPersistentPath, desktopPath);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogError(e.Message);
                }
                break;
        }
    }

    /// <summary>
    /// Always sets the fade colour, but dissolves the screen only past phase 1, where the desktop
    /// should be visible instead of the cutscene backdrop.
    /// </summary>
    public void SetBackgroundColor()
    {
        _screenEffectsManager.SetFadeColor(backgroundColor);
        if (_dialogueRunner.variableStorage.GetValue("$endingPhase").AsNumber > 1)
        {
            DissolveScreen();
        }
    }
    
    /// <summary>
    /// Holds the calling dialogue command open until the idle game reports it has opened, then
    /// calls onComplete so the dialogue continues.
    /// </summary>
    private IEnumerator OpenIdleGame(System.Action onComplete)
    {
        _waitForIdleGameToOpen = true;
        _idleGameManager.OpenIdleGame(() =>
        {
            _waitForIdleGameToOpen = false;
        });

        // Polls once per frame; IdleGameClosedCallback also clears this flag, so closing the game
        // ends the wait too.
        while (_waitForIdleGameToOpen)
        {
            yield return null;
        }
        
        onComplete.Invoke();
    }

    public void PlayFinalCutscene()
    {
        StartCoroutine(_PlayFinalCutscene());
    }

    /// <summary>
    /// Fades in the player's name, then three localized lines, then reveals the vortex scene with
    /// the character, and hands off to the "CreditsLaifu" node.
    /// </summary>
    public IEnumerator _PlayFinalCutscene()
    {
        endingSequenceRoot.SetActive(true);
        _virtualDesktopManager.ExitDesktopMode();
        _desktopCamera.gameObject.SetActive(false);
        dialogueUI.useSmallDialogueUI = false;

        // The dissolve value is set to 0 here; EnterDesktop later calls DissolveScreen when
        // leaving the cutscene.
        _screenEffectsManager.SetScreenDissolveValue(0f);
        yield return new WaitForSeconds(1f);

        _screenEffectsManager.SetFullscreenTextColor(new Color(1, 0.78854f, 13f / 255f, 1));
        textJitterSFX.CreateChannelLooped();
        _screenEffectsManager.SetFullscreenTextFadeNoTranslations("<j>" + _variableStorage.GetValue("$playerName").AsString, 3f, Vector2.zero);
        yield return new WaitForSeconds(3f);
        textJitterSFX.DestroyChannelFade(2f);

        yield return new WaitForSeconds(3f);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_2", 2f, Vector2.zero);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_3", 3.25f, Vector2.zero);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_4", 3.25f, Vector2.zero);

        lumiTalksToResidentsShot.SetActive(true);
        vortexScene.SetActive(true);
        schoolScene.SetActive(false);
        cityScene.SetActive(false);

        // The character sits in the scene rather than being created by the container, so it is
        // injected by hand before its methods are used.
        var laifu = vortexScene.GetComponentInChildren<DialogueCharacter>();
        _diContainer.Inject(laifu);
        laifu.SetCharacterAnimation("grin");
        // Starts fully transparent so the DOFade below can fade it in from alpha 0 to 1 over 0.5
        // seconds.
        laifu.characterAnimationSystem.spriteRenderers[0].color = new Color(1, 1, 1, 0);
        laifu.AddDialogueCharacter();

        _windLoop.ChangeMusicWithFadein(3f);
        yield return _screenEffectsManager.FadeOut(backgroundColor, 3f).WaitForCompletion();
        yield return new WaitForSeconds(1f);

        yield return laifu.characterAnimationSystem.spriteRenderers[0].DOFade(1f, 0.5f).SetEase(Ease.InOutSine).SetLink(laifu.gameObject).WaitForCompletion();

        yield return new WaitForSeconds(1f);

        _dialogueStarter.RunDialogueFromNode("CreditsLaifu");
    }

    /// <summary>
    /// Swaps the player's animation set for the black variants; EnterDesktop calls this on every
    /// desktop branch.
    /// </summary>
    public void SetLumiAnimationsToBlack()
    {
        _player.entity.properties.GetObjectOfType<AnimationSystem>().ReplaceAnimationReferences(blackLumiAnimationReferences);
    }
    
    /// <summary>
    /// Dialogue command: shows one line over a half-dark backing (alpha 0.75), hides the backing
    /// and moves on to the "CreditsLaifu2" node.
    /// </summary>
    public IEnumerator PlayFinalCutscene2()
    {
        _textBackground.DOFade(0.75f, 0.3f).SetEase(Ease.InOutSine).SetLink(_textBackground.gameObject);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_5", 2.75f, new Vector3(0, -5.25f));
        _textBackground.DOFade(0, 0.3f).SetEase(Ease.InOutSine).SetLink(_textBackground.gameObject);
        _dialogueStarter.RunDialogueFromNode("CreditsLaifu2");
    }

    /// <summary>
    /// Dialogue command: crossfades the music and steps through the vortex, school and city shots
    /// with a fade to the background colour between each, then turns on the timeline with its
    /// Animator and a looping static sound.
    /// </summary>
    public IEnumerator PlayFinalCutscene3()
    {
        _lumiTalksToEveryoneMusic.ChangeMusicWithCrossfade(2f);
        yield return new WaitForSeconds(1f);

        _textBackground.DOFade(0.75f, 0.3f).SetEase(Ease.InOutSine).SetLink(_textBackground.gameObject);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_6", 2.5f, new Vector3(0, -5.25f));

        // The fade to the background colour covers the swap from the vortex scene to the school
        // scene.
        yield return _screenEffectsManager.FadeIn(backgroundColor, 1f, 0f).WaitForCompletion();

        vortexScene.SetActive(false);
        schoolScene.SetActive(true);

        _screenEffectsManager.FadeOut(backgroundColor, 1f, 0f).WaitForCompletion();

        _textBackground.DOFade(0.75f, 0.3f).SetEase(Ease.InOutSine).SetLink(_textBackground.gameObject);
        _schoolVirtualCamera.transform.DOMoveX(157, 11).SetEase(Ease.Linear).SetLink(_schoolVirtualCamera.gameObject);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_7", 3f, new Vector3(0, -5.25f));
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_8", 3f, new Vector3(0, -5.25f));

        yield return _screenEffectsManager.FadeIn(backgroundColor, 1f, 0f).WaitForCompletion();

        schoolScene.SetActive(false);
        cityScene.SetActive(true);
        _ctAnimationSystem.SetAnimationByName("idle");

        _screenEffectsManager.FadeOut(backgroundColor, 1f, 0f).WaitForCompletion();
        _cityZoominCamera.gameObject.SetActive(true);
        _cityFullCamera.gameObject.SetActive(false);
        _lumiTalksToPeopleCamera.GetComponent<PixelPerfectCamera>().enabled = false;

        // Flips the two people on a 3-second schedule (1.5 + 0.5 + 0.5 + 0.25 + 0.25); person1
        // flips twice and ends as it started, person2 flips three times and ends reversed.
        DOTween.Sequence()
            .AppendInterval(1.5f)
            .AppendCallback(() => { _person2.flipX = !_person2.flipX;})
            .AppendInterval(0.5f)
            .AppendCallback(() => { _person1.flipX = !_person1.flipX; })
            .AppendInterval(0.5f)
            .AppendCallback(() => { _person1.flipX = !_person1.flipX; })
            .AppendInterval(0.25f)
            .AppendCallback(() => { _person2.flipX = !_person2.flipX; })
            .AppendInterval(0.25f)
            .AppendCallback(() => { _person2.flipX = !_person2.flipX; })
            .SetLink(_person2.gameObject);

        _textBackground.DOFade(0.75f, 0.3f).SetEase(Ease.InOutSine).SetLink(_textBackground.gameObject);
        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_9", 3f, new Vector3(0, -5.25f));
        _cityZoominCamera.gameObject.SetActive(false);
        _cityFullCamera.gameObject.SetActive(true);
        _ctAnimationSystem.SetAnimationByName("laugh");
        _lumiTalksToPeopleCamera.GetComponent<PixelPerfectCamera>().enabled = true;

        // The same schedule again, so person2 flips three more times and ends facing its original
        // way.
        DOTween.Sequence()
            .AppendInterval(1.5f)
            .AppendCallback(() => { _person2.flipX = !_person2.flipX; })
            .AppendInterval(0.5f)
            .AppendCallback(() => { _person1.flipX = !_person1.flipX; })
            .AppendInterval(0.5f)
            .AppendCallback(() => { _person1.flipX = !_person1.flipX; })
            .AppendInterval(0.25f)
            .AppendCallback(() => { _person2.flipX = !_person2.flipX; })
            .AppendInterval(0.25f)
            .AppendCallback(() => { _person2.flipX = !_person2.flipX; })
            .SetLink(_person2.gameObject);

        godLumiTalkSFX.PlaySound();
        yield return _screenEffectsManager.SetFullscreenTextFade("EndingCutscene_10", 3f, new Vector3(0, -5.25f));

        // The Animator and the director are enabled together; _OnCityDestroyed disables both and
        // stops the static loop started on the next line.
        _lumiTalksToPeopleTimeline.GetComponent<Animator>().enabled = true;
        _lumiTalksToPeopleTimeline.enabled = true;
        staticSFX.CreateChannelLooped();
    }

    public void OnCityDestroyed()
    {
        StartCoroutine(_OnCityDestroyed());
    }

    /// <summary>
    /// Plays the credits: the text scrolls while the backdrop changes from school to vortex to
    /// static to a white flash and three landscapes, then the final star shot and thank-you text,
    /// and finally PostCredits.
    /// </summary>
    IEnumerator _OnCityDestroyed()
    {
        // Returns at once outside play mode, so no coroutine or screen change runs then.
        if (!Application.isPlaying)
            yield break;

        staticSFX.DestroyChannelFade(1f);
        _lumiTalksToPeopleTimeline.GetComponent<Animator>().enabled = false;
        _lumiTalksToPeopleTimeline.enabled = false;

        yield return _screenEffectsManager.FadeIn(backgroundColor, 0.3f).WaitForCompletion();
        cityScene.SetActive(false);
        creditsUI.SetActive(true);
        _lumiTalksToPeopleCamera.gameObject.SetActive(false);
        creditsCamera.gameObject.SetActive(true);
        
        yield return new WaitForSeconds(2f);

        // The scroll covers the content height plus 730 units in 70 seconds; a 2000-unit credits
        // list travels 2730 units, about 39 units per second.
        var initialCreditsY = _creditsScrollable.anchoredPosition.y;
        DOTween.To(() => { return initialCreditsY; }, (float value) =>
        {
            _creditsScrollable.anchoredPosition = new Vector2(_creditsScrollable.anchoredPosition.x, value);
        }, initialCreditsY + _creditsScrollable.sizeDelta.y + 730f, 70f).SetEase(Ease.Linear).SetLink(_creditsScrollable.gameObject);
        creditsScene.SetActive(true);
        schoolBeingDestroyed.SetActive(true);
        _screenEffectsManager.FadeOut(backgroundColor, 0.5f);

        // Each backdrop shows for a fixed time while _creditsHider fades to opaque and back for
        // 0.75 seconds each way to hide the swap.
        yield return new WaitForSeconds(10f);

        yield return _creditsHider.DOFade(1f, 0.75f).SetEase(Ease.InOutSine).SetLink(_creditsHider.gameObject).WaitForCompletion();
        schoolBeingDestroyed.SetActive(false);
        vortexBeingDestroyed.SetActive(true);

        _creditsHider.DOFade(0f, 0.75f).SetEase(Ease.InOutSine).SetLink(_creditsHider.gameObject);

        vortexVcam.transform.DOLocalMoveX(5f, 10f).SetEase(Ease.Linear).SetLink(vortexVcam.gameObject);

        yield return new WaitForSeconds(10f);

        yield return _creditsHider.DOFade(1f, 0.75f).SetEase(Ease.InOutSine).SetLink(_creditsHider.gameObject).WaitForCompletion();

        vortexBeingDestroyed.SetActive(false);
        staticToBlack.SetActive(true);

        _creditsHider.DOFade(0f, 0.75f).SetEase(Ease.InOutSine).SetLink(_creditsHider.gameObject);

        yield return new WaitForSeconds(13f);

        // The search includes inactive children, so particle systems that are disabled are played
        // too.
        var particles = staticToBlack.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var p in particles)
        {
            p.Play();
        }

        yield return new WaitForSeconds(2f);

        // The white flash is scaled up to cover the screen before the static is swapped for the
        // first landscape.
        yield return whiteFlash.transform.DOScale(15f, 0.3f).SetEase(Ease.Linear).SetLink(whiteFlash.gameObject).WaitForCompletion();

        staticToBlack.SetActive(false);
        reverseLandscape.SetActive(true);

        // Set opaque at the same moment the flash finishes, so the white stays on screen while the
        // landscape appears beneath it.
        _creditsWhiteHider.color = new Color(1, 1, 1, 1);

        yield return new WaitForSeconds(2f);
        _creditsWhiteHider.DOFade(0, 2).SetEase(Ease.InOutSine).SetLink(_creditsWhiteHider.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(10f);

        yield return _creditsWhiteHider.DOFade(1f, 2f).SetEase(Ease.InOutSine).SetLink(_creditsWhiteHider.gameObject).WaitForCompletion();

        reverseLandscape.SetActive(false);
        disigmaMountains.SetActive(true);
        _creditsWhiteHider.DOFade(0, 2).SetEase(Ease.InOutSine).SetLink(_creditsWhiteHider.gameObject).WaitForCompletion();

        yield return new WaitForSeconds(10);

        yield return _creditsWhiteHider.DOFade(1f, 2f).SetEase(Ease.InOutSine).SetLink(_creditsWhiteHider.gameObject).WaitForCompletion();

        disigmaMountains.SetActive(false);
        rainbowVolcanos.SetActive(true);
        _creditsWhiteHider.DOFade(0, 2).SetEase(Ease.InOutSine).SetLink(_creditsWhiteHider.gameObject).WaitForCompletion();

        yield return new WaitForSeconds(10);

        yield return _screenEffectsManager.FadeIn(backgroundColor, 1f, 0f).WaitForCompletion();

        creditsUI.SetActive(false);
        creditsScene.SetActive(false);
        creditsCamera.gameObject.SetActive(false);
        _textBackground.gameObject.SetActive(false);
        finalShot.gameObject.SetActive(true);

        _lumiTalksToPeopleCamera.gameObject.SetActive(true);
        // Starts the final shot at 128 pixels per unit; the tween below lowers it to 64 over 1.5
        // seconds, and the int cast truncates each step.
        _lumiTalksToPeopleCamera.GetComponent<PixelPerfectCamera>().assetsPPU = 128;

        yield return _screenEffectsManager.FadeOut(backgroundColor, 2f, 0f).WaitForCompletion();

        yield return new WaitForSeconds(2.5f);
        yield return DOTween.To(() => 128, (float value) =>
        {
            _lumiTalksToPeopleCamera.GetComponent<PixelPerfectCamera>().assetsPPU = (int)value;
        }, 64, 1.5f).SetEase(Ease.InOutSine).SetLink(_lumiTalksToPeopleCamera.gameObject).WaitForCompletion();

        bigStarShineSFX.PlaySound();
        finalShotSupernova.Play();

        yield return new WaitForSeconds(3f);
        // stars[0] shines alone, followed by a 2-second pause; the rest follow 0.15 seconds apart,
        // so 11 stars take 1.5 seconds after the first.
        var stars = finalShot.GetComponentsInChildren<MonoEvent>();
        smallStarShineSFX.PlaySound();
        stars[0].InvokeEvent();
        yield return new WaitForSeconds(2f);

        // Starts at 1 because the first star has already been triggered.
        for (int i = 1; i < stars.Length; i++)
        {
            stars[i].InvokeEvent();
            smallStarShineSFX.PlaySound();
            yield return new WaitForSeconds(0.15f);
        }
        yield return new WaitForSeconds(1f);

        // Tweens the text's fade value from 0 to 1 over 1.5 seconds.
        DOTween.To(() => 0, (float value) =>
        {
            _thankYouText.fade = value;
        }, 1, 1.5f).SetEase(Ease.InOutSine).SetLink(_thankYouText.gameObject);

        yield return new WaitForSeconds(5f);

        _lumiTalksToEveryoneMusic.StopMusic(3f);
        yield return _screenEffectsManager.FadeIn(backgroundColor, 3f, 0f).WaitForCompletion();

        yield return new WaitForSeconds(1f);

        // Once the screen is faded to the background colour, the credits hand over to the
        // post-credits desktop.
        PostCredits();
    }

    /// <summary>
    /// Enters the desktop, points the story dialogue at "PostCredits" and the free state at
    /// "Ending_free1", and marks $reachedPostCredits.
    /// </summary>
    public void PostCredits()
    {
        EnterDesktop();
        _player.animationSystem.ForceSetAnimation("standSerious");

        // Both node names are written to the current save before SetState reads the story state
        // below.
        _saveManager.currentGameSave.states.storyState.currentDialogueNodeName = "PostCredits";
        _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Ending_free1";
        _dialogueRunner.variableStorage.SetValue("$reachedPostCredits", true);

        _virtualDesktopManager.SetState(_saveManager.currentGameSave.states.storyState, true);

        _peacefulMusic.ChangeMusic();
    }

    /// <summary>
    /// Phase 3: the same desktop setup as PostCredits, but it enters the free state and sets the
    /// menu node for the goodbye.
    /// </summary>
    private void WaitingForPermissionToLeave()
    {
        EnterDesktop();

        _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Ending_free1";
        _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "StoryMode_WaitingToSayGoodbye";

        _player.animationSystem.ForceSetAnimation("standSerious");
        _virtualDesktopManager.EnterFreeState(true);

        _peacefulMusic.ChangeMusic();
    }

    /// <summary>
    /// Phase 4 entry: builds the desktop, parks the player at (0, 100, 0) with physics and movement
    /// off, then applies the shared after-left setup.
    /// </summary>
    private void AfterLumiLeftEntryPoint()
    {
        EnterDesktop();
        // The trail is cleared after the jump so no streak is drawn from the old position.
        _player.transform.position = new Vector3(0f, 100f, 0f);
        _player.characterRenderer.trailRendererController.trailRenderer.Clear();
        _player.rigidbody.isKinematic = true;
        _player.characterMovementController.enabled = false;
        AfterLumiLeft();
    }

    /// <summary>
    /// Shared by phase 4 entry and a successful MoveLumiToTheInternet: it turns on file drop and
    /// makes the dog the draggable character that opens the menu and carries the speech bubble.
    /// </summary>
    private void AfterLumiLeft()
    {
        // Handler is added here and removed by OnDestroy or StartGameResetSequence, in both cases
        // only while enableFileDrop is on.
        _windowController.enableFileDrop = true;
        _windowController.OnFilesDropped += _windowController_OnFilesDropped;

        _saveManager.currentGameSave.states.freeState.currentDialogueNodeName = "Ending_free2";
        _saveManager.currentGameSave.states.freeState.menuDialogueNodeName = "AfterLumiLeftMenu";
        _virtualDesktopManager.EnterFreeState(false);

        dog.properties.GetObjectOfType<DesktopCharacter>().canDrag = true;
        dog.properties.GetObjectOfType<DesktopCharacter>().canOpenMenu = true;
        _dialogueRouter.bubbleTransformToFollow = dog.transform;
    }
    
    /// <summary>
    /// With a stored photo, dropped files are matched by content hash, and the first match starts
    /// the reset that also deletes that dropped file. Without one, only the file name is compared
    /// and nothing dropped is deleted.
    /// </summary>
    private void _windowController_OnFilesDropped(string[] files)
    {
        byte[] hash = null;
        if (File.Exists(photoPersistentPath))
        {
            hash = GetHashForFile(photoPersistentPath);
        }

        // Every dropped file is opened to hash it, so a file that cannot be read makes
        // GetHashForFile throw.
        if (hash != null)
        {
            foreach (string file in files)
            {
                if (hash.SequenceEqual(GetHashForFile(file)))
                {
                    StartCoroutine(StartGameResetSequence(true, file));
                    break;
                }
            }
        }
        else
        {
            foreach (string file in files)
            {
                if (Path.GetFileName(file) == photoFileName)
                {
                    StartCoroutine(StartGameResetSequence(false, null));
                    break;
                }
            }
        }
    }
    
    /// <summary>
    /// Shared setup for every desktop branch; the dog is spawned only after the desktop mode and
    /// dialogue UI are in place.
    /// </summary>
    private void EnterDesktop()
    {
        SetLumiAnimationsToBlack();

        _screenEffectsManager.DissolveScreen();
        endingSequenceRoot.SetActive(false);
        _desktopCamera.gameObject.SetActive(true);
        _virtualDesktopManager.EnterDesktopMode();
        
        // Clears the main camera to fully transparent black.
        Camera.main.backgroundColor = new Color(0, 0, 0, 0);
        dialogueUI.useSmallDialogueUI = true;
        dialogueUI.bubbleTransformToFollow = _player.transform;
        dialogueBubble.ForceRefresh();
        
        SpawnDog();
        PlaceLumi();
    }

    /// <summary>
    /// Creates the dog only once; later calls keep the existing entity and its position.
    /// </summary>
    private void SpawnDog()
    {
        if (dog == null)
        {
            dog = _diContainer.InstantiatePrefabForComponent<Entity>(dogPrefab, transform.parent);
            MoveDogToDefaultPosition();
            // A player who has already experienced the dog memory can no longer drop the dog into
            // the memory window.
            if (_dialogueRunner.variableStorage.GetValue("$experiencedDogMemory").AsBool)
            {
                dog.properties.GetObjectOfType<DesktopCharacter>().canBeDroppedIntoMemoryWindow = false;
            }
        }
    }

    private void MoveDogToDefaultPosition()
    {
        // Places the dog at x = -1 with its pivot on the top edge of the desktop's bottom
        // collider.
        dog.transform.position = new Vector2(-1, _virtualDesktopManager.bottomCollider.bounds.max.y);
    }

    /// <summary>
    /// Yarn overload: parameters[0] must parse as an int, otherwise int.Parse throws.
    /// </summary>
    private void SetEndingPhase(string[] parameters)
    {
        SetEndingPhase(int.Parse(parameters[0]));
    }

    /// <summary>
    /// Each phase change is saved at once, so a restart resumes at that phase through
    /// InitializeStage.
    /// </summary>
    private void SetEndingPhase(int number)
    {
        _dialogueRunner.variableStorage.SetValue("$endingPhase", number);
        _saveManager.SaveGame();
    }

    /// <summary>
    /// Moves the player and dog away, requests a desktop screenshot into photoPersistentPath, waits
    /// for the callback or a timeout, then restores both through their rigidbodies with zero
    /// velocity.
    /// </summary>
    private IEnumerator CreateDesktopScreetshot(System.Action onComplete)
    {
        var initialPlayerPos = _player.transform.position;
        var initialDogPos = dog.transform.position;
        
        // The dog is moved with the player, so dog must already be spawned.
        _player.transform.position = new Vector3(0f, 100, 0f);
        _player.characterRenderer.trailRendererController.trailRenderer.Clear();
        dog.transform.position = new Vector3(0f, 100, 0f);
        cameraSFX.PlaySound();

        bool wait = true;
        // Starts at 0.5 to count the fixed wait that follows.
        float timePassed = 0.5f;
        _windowController.CreateDesktopScreenshot(photoPersistentPath, (bool succeeded) =>
        {
            wait = false;
        });

        // After the fixed 0.5 seconds the loop polls each frame until the callback fires or 3
        // seconds in total have passed; success or failure is not checked.
        yield return new WaitForSeconds(0.5f);

        //wait for a little bit to see if desktop screenshot took
        while (wait && timePassed < 3f)
        {
            yield return null;
            timePassed += Time.unscaledDeltaTime;
        }

        // Restored through the rigidbody, with trails cleared, so physics does not carry the
        // parked position or speed back into play.
        _player.rigidbody.position = initialPlayerPos;
        _player.rigidbody.velocity = Vector2.zero;
        _player.characterRenderer.trailRendererController.ClearTrail();
        _player.characterRenderer.trailRendererController.trailRenderer.Clear();
        dog.properties.GetObjectOfType<Rigidbody2D>().position = initialDogPos;
        dog.properties.GetObjectOfType<Rigidbody2D>().velocity = Vector2.zero;

        onComplete?.Invoke();
    }

    /// <summary>
    /// Dialogue command: a 5-second shine transformation over the player, then a branch on the
    /// connection flags. Either Lumi vanishes, phase 4 is saved and the dog takes over, or the look
    /// is restored and a lost-connection node runs.
    /// </summary>
    private IEnumerator MoveLumiToTheInternet(System.Action complete)
    {
        transformationSFX.CreateChannelLooped();
        _peacefulMusic.StopMusic(13f);

        shine.gameObject.SetActive(true);
        // The shine is parented to the player's sprite and placed 1 unit toward the camera, so it
        // follows and overlays the character.
        shine.transform.parent = _player.spriteRenderer.transform;
        shine.transform.localPosition = new Vector3(0f, 0f, -1f);
        shine.sprite = _player.spriteRenderer.sprite;
        shine.flipX = _player.spriteRenderer.flipX;
        shine.color = new Color(1, 1, 1, 0);

        // The shared material and colour are kept so the failure branch can restore them; the
        // success branch leaves the copied material in place.
        var originalMat = _player.characterRenderer.spriteRenderers[0].sharedMaterial;
        var originalColor = _player.characterRenderer.spriteRenderers[0].color;
        _player.characterRenderer.spriteRenderers[0].material = new Material(shine.sharedMaterial);
        _player.characterRenderer.spriteRenderers[0].color = Color.black;

        DOTween.To(() => { return _player.characterRenderer.spriteRenderers[0].color; }, (value) =>
         {
             _player.characterRenderer.spriteRenderers[0].color = value;
         }, Color.white, 1f).SetEase(Ease.InOutSine).SetLink(shine.gameObject);

        DOTween.ToAlpha(() => { return shine.color; }, (value) =>
        {
            shine.color = value;
        }, 1f, 1f).SetEase(Ease.InOutSine).SetLink(shine.gameObject);

        // For 5 seconds the shine copies the sprite from the second renderer at the end of every
        // frame, so it tracks the animation.
        float timePassed = 0f;
        var wait = new WaitForEndOfFrame();
        while (timePassed < 5f)
        {
            shine.sprite = _player.characterRenderer.spriteRenderers[1].sprite;
            yield return wait;
            timePassed += Time.deltaTime;
        }

        shine.gameObject.SetActive(false);

        // Only the out parameter is used to choose the branch below.
        int internetStatus;
        InternetGetConnectedState(out internetStatus, 0);

        // The goodbye count rises on every attempt, whether the connection check passes or not.
        var numberOfTimeLumiSaidGoodbye = _dialogueRunner.variableStorage.GetValue("$numberOfTimesLumiSaidGoodbyeToThePlayer").AsNumber;
        _dialogueRunner.variableStorage.SetValue("$numberOfTimesLumiSaidGoodbyeToThePlayer", ++numberOfTimeLumiSaidGoodbye);

        transformationSFX.DestroyChannel();
        // Only these four flag values take the departure branch; any other value counts as no
        // connection.
        switch (internetStatus)
        {
            case 18:
            case 81:
            case 82:
            case 86:
                _lumiDisappearsParticleSystem.transform.position = _player.spriteRenderer.transform.parent.position;
                _lumiDisappearsParticleSystem.Play();
                transformationCompleteSFX.PlaySound();

                _player.rigidbody.isKinematic = true;
                _player.transform.position = new Vector3(0f, 100f, 0f);
                _player.characterRenderer.trailRendererController.trailRenderer.Clear();

                _variableStorage.SetValue("$numberOfTimesStoryWasRestarted", _variableStorage.GetValue("$numberOfTimesStoryWasRestarted").AsNumber + 1);
                SetEndingPhase(4);
                AfterLumiLeft();
                _gameStore.UnlockAchievement("InternetExplorer");

                // Completes the dialogue command before the 3-second pause, so dialogue may start
                // again meanwhile.
                complete();

                yield return new WaitForSeconds(3f);

                // If dialogue is running after the pause, the dog neither barks nor opens its
                // menu.
                if(_dialogueRunner.IsDialogueRunning) { yield break; }

                DogBark(1);
                yield return new WaitForSeconds(1f);
                var desktopCharacter = dog.properties.GetObjectOfType<DesktopCharacter>();
                desktopCharacter.onCharacterMenuClick.Invoke(desktopCharacter);
                break;
            // Restores the material and colour saved before the transformation so the player looks
            // as before.
            default:
                Debug.Log("Internet status: " + internetStatus);
                _audioManager.PlaySoundOneShot(noInternetConnectionSFX, 0.7f);
                _player.characterRenderer.spriteRenderers[0].material = originalMat;
                _player.characterRenderer.spriteRenderers[0].color = originalColor;
                _dialogueStarter.RunDialogueFromNode("InternetConnectionLostOnGoodbye");
                break;
        }
    }

    /// <summary>
    /// Editor context-menu entry that runs the reset without deleting any dropped file.
    /// </summary>
    [ContextMenu("Force Start Game Reset Sequence")]
    public void ForceStartGameResetSequence()
    {
        StartCoroutine(StartGameResetSequence(false, null));
    }

    /// <summary>
    /// Wipes the ending: closes the idle game, deletes the files, drops the handler, runs the dog
    /// barks and reset waves, replaces the save while keeping the reset count, and loads stage 0 at
    /// entry 0.
    /// </summary>
    private IEnumerator StartGameResetSequence(bool deleteFile, string filePath)
    {
        // The one-frame delay keeps the rest of the sequence out of the drop callback that started
        // it.
        yield return null;

        _idleGameManager.CloseIdleGame();
        if (deleteFile && File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        if (File.Exists(photoPersistentPath))
        {
            File.Delete(photoPersistentPath);
        }

        // Unsubscribing first keeps another drop from starting a second reset while this one runs.
        if (_windowController.enableFileDrop)
        {
            _windowController.enableFileDrop = false;
            _windowController.OnFilesDropped -= _windowController_OnFilesDropped;
        }
        // Three barks of 0.3 seconds each, 0.9 seconds in all.
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("bark");
        float barkLength = 0.3f;
        for (int i = 0; i < 3; i++)
        {
            dogBarkSFX.PlaySound();
            yield return new WaitForSeconds(barkLength);
        }

        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");

        // Runs alongside the waves below; its final burst starts 3.95 seconds in and is left on
        // through the stage load.
        StartCoroutine(ResetStatic());
        _resetEffectParent.SetActive(true);
        for (int i = 0; i < 10; i++)
        {
            Instantiate(_resetMaskPrefab).transform.position = dog.transform.position;
            resetWaveSFX.PlaySound();
            // Waits shrink linearly: 0.75 seconds for i = 0 down to 0.075 for i = 9, 4.125 seconds
            // in all.
            float waitTime = 0.75f * (1f - (((float)i) / 10));
            yield return new WaitForSeconds(waitTime);
        }

        // Read before the save is deleted and set again after new save data is created, then
        // saved, so the count survives the reset.
        var numberOfTimesSaveWasReset = _dialogueRunner.variableStorage.GetValue("$numberOfTimesSaveWasReset").AsNumber;
        numberOfTimesSaveWasReset++;
        _saveManager.DeleteGameSaveFile();
        _saveManager.currentGameSave = _saveManager.CreateNewGameSaveData();
        _dialogueRunner.variableStorage.SetValue("$numberOfTimesSaveWasReset", numberOfTimesSaveWasReset);
        _saveManager.SaveGame();

        // Stage 0 at entry 0 with one player.
        var data = new StoryModeManager.StoryModeData()
        {
            stageIndex = 0,
            entryIndex = 0,
            numberOfPlayers = 1
        };

        _storyModeManager.LoadStage(data, false);
    }

    /// <summary>
    /// Flickers the static overlay with its sound: on 0.2 seconds, off 1, on 0.2, off 1, on 0.5,
    /// off 0.25, then left on with the sound looping.
    /// </summary>
    private IEnumerator ResetStatic()
    {
        yield return new WaitForSeconds(0.8f);

        _resetStatic.gameObject.SetActive(true);
        staticSFX.CreateChannelLooped();
        yield return new WaitForSeconds(0.2f);
        _resetStatic.gameObject.SetActive(false);
        staticSFX.DestroyChannel();
        yield return new WaitForSeconds(1f);

        staticSFX.CreateChannelLooped();
        _resetStatic.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.2f);
        _resetStatic.gameObject.SetActive(false);
        staticSFX.DestroyChannel();
        yield return new WaitForSeconds(1f);

        staticSFX.CreateChannelLooped();
        _resetStatic.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.5f);
        _resetStatic.gameObject.SetActive(false);
        staticSFX.DestroyChannel();
        yield return new WaitForSeconds(0.25f);

        staticSFX.CreateChannelLooped();
        _resetStatic.gameObject.SetActive(true);
    }

    /// <summary>
    /// True when the window controller finds a process under either of the two given names; the
    /// shown code uses it as a dialogue function with no arguments.
    /// </summary>
    private bool IsRecordingProgramOpen()
    {
        return _windowController.GetProcessByNames("obs", "obs64") != null;
    }

    /// <summary>
    /// Hashes the file's contents, then hashes that digest again; both sides of the drop comparison
    /// go through this method, so matching files give equal results.
    /// </summary>
    private byte[] GetHashForFile(string path)
    {
        using (MD5 md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(path))
            {
                return GetHashForByteArray(md5.ComputeHash(stream));
            }
        }
    }

    /// <summary>
    /// Returns the 16-byte MD5 of the given bytes.
    /// </summary>
    private byte[] GetHashForByteArray(byte[] data)
    {
        using (MD5 md5 = MD5.Create())
        {
            return md5.ComputeHash(data);
        }
    }

    /// <summary>
    /// Passing true adds the close listener once; passing false always sets the flag to false and
    /// removes the listener.
    /// </summary>
    private void ListenToIdleGameClose(bool shouldListen)
    {
        if (shouldListen)
        {
            // The flag stops repeated true calls from stacking listeners.
            if (_isListeningToIdleGameLaunch)
            {
                return;
            }
            _isListeningToIdleGameLaunch = true;
            _idleGameManager.onIdleGameClosed.AddListener(IdleGameClosedCallback);
        }
        else
        {
            _isListeningToIdleGameLaunch = false;
            _idleGameManager.onIdleGameClosed.RemoveListener(IdleGameClosedCallback);
        }
    }

    /// <summary>
    /// Clears the same flag OpenIdleGame polls, so closing the idle game also ends that wait.
    /// </summary>
    private void IdleGameClosedCallback()
    {
        _waitForIdleGameToOpen = false;
    }

    /// <summary>
    /// Dialogue and internal entry point; the index is used as a count of barks.
    /// </summary>
    private void DogBark(int barkIndex)
    {
        StartCoroutine(dogBark(barkIndex));
    }

    /// <summary>
    /// Plays the bark animation and a sound every 0.3 seconds per bark, then returns to "stand"; 2
    /// barks take 0.6 seconds, and 0 switches the animation without a sound.
    /// </summary>
    private IEnumerator dogBark(int numberOfBarks)
    {
        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("bark");
        float barkLength = 0.3f;
        for (int i = 0; i < numberOfBarks; i++)
        {
            dogBarkSFX.PlaySound();
            yield return new WaitForSeconds(barkLength);
        }

        dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("stand");
    }
}
