/*
 * Runs a scripted cutscene and boss-fight handoff in a room. Initialize registers this class's
 * methods and coroutines as named dialogue commands on the parent Stage, and the dialogue then
 * calls them in story order. Most commands receive a completion callback that they invoke once
 * their tweens, waits or walks finish, and that is what lets the dialogue continue. The commands
 * share the cached `_characters` list (which `_mistermind` gets appended to), the screen, the
 * silhouettes and the question marks. The sequence ends by handing control to `_vortexManager`,
 * through either MastermindRoomExit or CheatedScenario_EnterBossRoom.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using DG.Tweening;
using UnityEngine.Rendering.Universal;
using Zenject;
using System.Linq;
using UnityEngine.Playables;
using Cinemachine;
using UnityEngine.UI;



public class LaifuStage_MastermindRoom : MonoBehaviour
{
    [SerializeField] private StartDialogue _startDialogue;


    [SerializeField] private GameObject _charactersParent;
    /// <summary>
    /// Filled once in Initialize from `_charactersParent`'s children in hierarchy order.
    /// TeleportCharacter addresses entries by fixed index, so reordering those children changes who
    /// teleports. EveryoneLeaveRoom and EveryoneEntersBack append `_mistermind` to the end.
    /// </summary>
    private List<DialogueCharacter> _characters = new List<DialogueCharacter>();

    [SerializeField] private GameObject _screen;
    [SerializeField] private Transform _screenImage;
    [SerializeField] private DialogueCharacter _mastermind;
    [SerializeField] private DialogueCharacter _mistermind;
    [SerializeField] private DialogueCharacter _hero;
    [SerializeField] private DialogueCharacter _aiChan;
    [SerializeField] private DialogueCharacter _tesse;

    [SerializeField] private SpriteRenderer _mastermindSillhouetteSpriteRenderer;
    [SerializeField] private SpriteRenderer[] _silhouettes;
    [SerializeField] private GameObject _static;
    [SerializeField] private GameObject _questionMarks;

    [SerializeField] private Transform _mistermindEntrancePos;
    [SerializeField] private Transform _heroEntrancePoint;

    [SerializeField] private GameObject _heroDoor;
    [SerializeField] private HeroBossBattle _heroBossBattle;
    [SerializeField] private GameObject _powerAura;
    [SerializeField] private BossHealthUI _heroHealthBar;

    [SerializeField] private GameObject _teleportBeamPrefab;
    [SerializeField] private CinemachineVirtualCamera _yeledKafotVcam;
    [SerializeField] private LaifuStage_Vortex _vortexManager;




    [Header("SFX")]
    [SerializeField] private AudioClip _tvOpenCloseSFX;
    [SerializeField] private AudioClip _staticSFX;
    [SerializeField] private AudioClip _correctAnswer;
    [SerializeField] private AudioClip _wrongAnswer;
    [SerializeField] private AudioClip _silhouetteRevealSFX;
    [SerializeField] private AudioClip _doorOpensSFX;
    [SerializeField] private AudioClip _powerupSFX;
    [SerializeField] private AudioClip _teleportBeamSFX;
    [SerializeField] private ChangeBackgroundMusic _mastermindRevealMusic;

    [Header("Music")]
    [SerializeField] private AudioClip _mastermindMusic;

    [Inject] private PlayerInputController _player;
    [Inject] private AudioManager _audioManager;
    [Inject] private ScreenEffectsManager _screenEffectsManager;

    /// <summary>
    /// Keeps Initialize from registering the commands twice and from adding the same characters to
    /// `_characters` again. Both the cutscene start and PlaceCharactersPrebattle call it.
    /// </summary>
    private bool _isInitialized = false;



    public void Initialize()
    {
        if (_isInitialized) return;
        // Requires a Stage on this object or one of its parents; without one, the next line
        // throws.
        Stage currentStage = GetComponentInParent<Stage>();

        currentStage.AddYarnCommand("EveryoneGathersAtMastermindRoom", EveryoneGathersAtMastermindRoom);

        currentStage.AddYarnCommand("ScreenTurnOn", ScreenTurnOn);
        currentStage.AddYarnCommand("ScreenTurnOff", ScreenTurnOff);

        currentStage.AddYarnCommand("ShowSillouete", ShowSillouete);
        currentStage.AddYarnCommand("ShowSilloueteResult", ShowSilloueteResult);
        currentStage.AddYarnCommand("ShowMastermindNearSilhouette", ShowMastermindNearSilhouette);
        currentStage.AddYarnCommand("GainPoint", GainPoint);
        currentStage.AddYarnCommand("IncorrectAnswer", IncorrectAnswer);

        currentStage.AddYarnCommand("MastermindQuestion", MastermindQuestion);
        currentStage.AddYarnCommand("MastermindReveal", MastermindReveal);
        currentStage.AddYarnCommand("FakeMastermindShowsup", FakeMastermindShowsup);
        currentStage.AddYarnCommand("Hero3Enter", Hero3Enter);
        currentStage.AddYarnCommand("EveryoneLeaveRoom", EveryoneLeaveRoom);
        currentStage.AddYarnCommand("StartHeroFight3", StartHeroFight3);

        currentStage.AddYarnCommand("EveryoneEntersBack", EveryoneEntersBack);
        currentStage.AddYarnCommand("AiChanEnters", AiChanEnters);

        currentStage.AddYarnCommand("HeroPowerup", HeroPowerup);

        currentStage.AddYarnCommand("TeleportCharacter", TeleportCharacter);
        currentStage.AddYarnCommand("LaifuLeaves", LaifuLeaves);
        currentStage.AddYarnCommand("YeledKafotShot", YeledKafotShot);
        currentStage.AddYarnCommand("MastermindRoomExit", MastermindRoomExit);

        currentStage.AddYarnCommand("CheatedScenario_EnterBossRoom", CheatedScenario_EnterBossRoom);

        // Wraps ChangeMusic in a parameterless lambda so it can be registered like the other
        // commands.
        currentStage.AddYarnCommand("PlayMastermindRevealMusic", () =>
        {
            _mastermindRevealMusic.ChangeMusic();
        });

        // GetComponentsInChildren without includeInactive skips inactive children, so a character
        // disabled at this moment is never cached or moved by the group commands.
        _characters.AddRange(_charactersParent.GetComponentsInChildren<DialogueCharacter>());

        _isInitialized = true;
    }
    public void StartCutscene()
    {
        // Runs as a coroutine because `_StartCutscene` needs to wait a frame.
        StartCoroutine(_StartCutscene());
    }
    public IEnumerator _StartCutscene()
    {
        // Registers the commands before the first dialogue node runs, since that node may call
        // them immediately.
        Initialize();
        _startDialogue.RunDialogueFromNode("MastermindRoom_1");
        _player.characterMovementController.ForceInputDirectionNone();
        _player.characterRenderer.Flip(true);
        yield return null;
        // Flip is applied again after a one-frame yield, so this facing is the one left in place
        // after the first frame of dialogue and movement updates.
        _player.characterRenderer.Flip(true);
    }
    /// <summary>
    /// Every cached character walks 15.5 units left of its current x, started 0.1 s apart. The five
    /// named characters pass true to MoveCharacter's second argument. Each walk's OnComplete bumps
    /// a shared counter, and `complete` fires when the counter reaches the list count, so it waits
    /// for the last arrival rather than the last start. With 12 characters, the loop itself runs
    /// for 1.2 s. On an empty list the callback is never called.
    /// </summary>
    IEnumerator EveryoneGathersAtMastermindRoom(Action complete)
    {
        int counter = 0;
        for (int i = 0; i < _characters.Count; i++)
        {
            bool characterWalksFaster = _characters[i].setName == "DoctorPelroria" || _characters[i].setName == "Manray" || _characters[i].setName == "Clod" || _characters[i].setName == "YeledKafot" || _characters[i].setName == "BullyB";
            _characters[i].MoveCharacter(_characters[i].transform.position.x - 15.5f, characterWalksFaster).Item1.OnComplete(() => {
                counter++;
                if (counter == _characters.Count) {
                    // The null check matters because EveryoneEntersBack starts this with a null
                    // callback.
                    complete?.Invoke();
                }
            });
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// The music changes and `onComplete` fires only after the 0.5 s scale-up finishes.
    /// `onComplete` is invoked without a null check, so it must be supplied.
    /// </summary>
    public void ScreenTurnOn(Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_tvOpenCloseSFX, 0.7f);
        _screenImage.gameObject.SetActive(true);
        // SetLink ties the tween to the GameObject, so DOTween kills it if that object is
        // destroyed.
        _screenImage.DOScaleY(1, 0.5f).SetLink(_screenImage.gameObject).OnComplete(() => {
            _audioManager.ChangeMusic(_mastermindMusic, 0.3f);
            onComplete.Invoke();
        });
    }
    /// <summary>
    /// Collapses the image to zero height but leaves it active, and it does not wait. The dialogue
    /// continues at once, and EveryoneLeaveRoom calls this directly.
    /// </summary>
    void ScreenTurnOff()
    {
        _audioManager.PlaySoundOneShot(_tvOpenCloseSFX, 0.7f);
        _screenImage.DOScaleY(0, 0.5f).SetLink(_screenImage.gameObject);
    }




    /// <summary>
    /// `parameters[0]` is parsed as an index into `_silhouettes`. Non-numeric text makes int.Parse
    /// throw, and an index outside the array throws as well. A looping static channel plays while
    /// `_static` is shown for 0.5 s, and then both are removed.
    /// </summary>
    IEnumerator ShowSillouete(string[] parameters, Action complete)
    {
        AudioManager.Channel staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        staticChannel.UpdateCurrentVolume(0.7f);
        _static.gameObject.SetActive(true);
        // Places `_mastermind` at local x −7.5, the start point for ShowMastermindNearSilhouette's
        // slide to −2.4.
        _mastermind.transform.localPosition = new Vector3(-7.5f, 0);

        int mastermindId = int.Parse(parameters[0]);
        SpriteRenderer mastermind = _silhouettes[mastermindId];
        // Only the chosen silhouette stays active, tinted black; every other silhouette is hidden.
        for (int i = 0; i < _silhouettes.Length; i++) {
            if (i == mastermindId) {
                mastermind.color = Color.black;
                mastermind.gameObject.SetActive(true);
            }
            else {
                _silhouettes[i].gameObject.SetActive(false);
            }
        }
        _questionMarks.gameObject.SetActive(true);
        // Passing true includes inactive children. Resetting every question mark to opaque white
        // undoes the fade left by an earlier reveal.
        SpriteRenderer[] questionMarks = _questionMarks.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (SpriteRenderer questionMark in questionMarks) {
            questionMark.color = new Color(1, 1, 1, 1);
        }

        yield return new WaitForSeconds(.5f);
        staticChannel.Destroy();
        _static.gameObject.SetActive(false);
        complete();
    }
    /// <summary>
    /// Uses the same index rules as ShowSillouete. The question marks and the silhouette fade in
    /// parallel over 0.5 s, and `complete` waits only for the silhouette tween.
    /// </summary>
    IEnumerator ShowSilloueteResult(string[] parameters, Action complete)
    {
        int mastermindId = int.Parse(parameters[0]);
        SpriteRenderer mastermind = _silhouettes[mastermindId];
        SpriteRenderer[] questionMarks = _questionMarks.GetComponentsInChildren<SpriteRenderer>(true);
        foreach (SpriteRenderer questionMark in questionMarks) {
            questionMark.DOFade(0, 0.5f).SetLink(questionMark.gameObject);
        }
        _audioManager.PlaySoundOneShot(_silhouetteRevealSFX, 0.7f);

        // For index 2, the silhouette itself fades to transparent and its first child's sprite
        // fades to white, so the revealed image comes from the child. For any other index, the
        // silhouette's own color goes from black to white.
        if (mastermindId == 2) {
            mastermind.DOColor(new Color(0, 0, 0, 0), 0.5f).SetLink(mastermind.gameObject);
            yield return mastermind.transform.GetChild(0).GetComponent<SpriteRenderer>().DOColor(new Color(1, 1, 1, 1), 0.5f).SetLink(mastermind.gameObject).WaitForCompletion();
        
        }
        else {
            yield return mastermind.DOColor(new Color(1, 1, 1, 1), 0.5f).SetLink(mastermind.gameObject).WaitForCompletion();
        }
        complete();
    }


    /// <summary>
    /// Slides the chosen silhouette right while `_mastermind`, shrunk to 0.6, eases from local x
    /// −7.5 to −2.4 over one second. `complete` waits on the `_mastermind` tween.
    /// </summary>
    IEnumerator ShowMastermindNearSilhouette(string[] parameters, Action complete)
    {
        int mastermindId = int.Parse(parameters[0]);
        SpriteRenderer mastermind = _silhouettes[mastermindId];

        float relativeSpeed;
        switch (mastermindId)
        {
            // Indexes 0, 1 and 2 all shift by 1.55; any other index shifts by 3.
            case 0:
                relativeSpeed = 1.55f;
                break;
            case 1:
                relativeSpeed = 1.55f;
                break;
            case 2:
                relativeSpeed = 1.55f;
                break;
            default:
                relativeSpeed = 3f;
                break;
        }

        // SetRelative adds the value to the current world x. For example, a silhouette at x = 4
        // with index 0 ends at 5.55.
        mastermind.transform.DOMoveX(relativeSpeed, 1).SetRelative(true).SetEase(Ease.OutCubic).SetLink(mastermind.gameObject);

        _mastermind.transform.localScale = new Vector3(0.6f, 0.6f, 1);

        yield return _mastermind.transform.DOLocalMoveX(-2.4f, 1).SetEase(Ease.OutCubic).SetLink(mastermind.gameObject).WaitForCompletion();
        complete();
    }

    void GainPoint()
    {
        _audioManager.PlaySoundOneShot(_correctAnswer, 0.7f);
    }

    void IncorrectAnswer()
    {
        _audioManager.PlaySoundOneShot(_wrongAnswer, 0.7f);
    }

    /// <summary>
    /// Fades the music out over 3 s and repeats the 0.5 s static burst. It places `_mastermind` at
    /// local (0, 0.6) with scale 0.6, hides silhouette 2 and shows opaque question marks again for
    /// the next reveal.
    /// </summary>
    IEnumerator MastermindQuestion(Action complete)
    {
        _audioManager.StopMusic(3f);
        AudioManager.Channel staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true, false);
        staticChannel.UpdateCurrentVolume(0.7f);
        _static.gameObject.SetActive(true);
        _mastermind.transform.localPosition = new Vector3(0, 0.6f);
        _mastermind.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
        _silhouettes[2].gameObject.SetActive(false);
        _questionMarks.gameObject.SetActive(true);
        foreach (var questionMark in _questionMarks.GetComponentsInChildren<SpriteRenderer>(true)) questionMark.color = new Color(1, 1, 1, 1);
        yield return new WaitForSeconds(.5f);
        staticChannel.Destroy();
        _static.gameObject.SetActive(false);
        complete();

    }
    /// <summary>
    /// Plays the reveal sound in both branches. Index 0 fades the question marks and tints the
    /// mastermind silhouette white, then waits 0.5 s. Any other index switches music and jumps
    /// straight to the Laifu pose with no wait, leaving the question marks untouched.
    /// </summary>
    IEnumerator MastermindReveal(string[] parameters, Action complete)
    {
        int mastermindId = int.Parse(parameters[0]);
        SpriteRenderer[] questionMarks = _questionMarks.GetComponentsInChildren<SpriteRenderer>(true);

        _audioManager.PlaySoundOneShot(_silhouetteRevealSFX, 0.7f);

        if (mastermindId == 0) {
            foreach (SpriteRenderer questionMark in questionMarks) {
                questionMark.DOFade(0, 0.5f).SetLink(questionMark.gameObject);
            }
            yield return _mastermindSillhouetteSpriteRenderer.DOColor(new Color(1, 1, 1, 1), 0.5f).SetLink(_mastermindSillhouetteSpriteRenderer.gameObject).WaitForCompletion();
        }
        else {
            _mastermindRevealMusic.ChangeMusic();
            ReplaceMastermindSilhouetteWithLaifu();
        }
        complete();
    }

    /// <summary>
    /// Puts `_mastermind` at full scale at local (0, 0.78) with its first sprite renderer white.
    /// Repeating this is harmless, and the reveal, fight start, prebattle setup and re-entry all
    /// call it so every story path ends in the same pose.
    /// </summary>
    void ReplaceMastermindSilhouetteWithLaifu() 
    { 
        _mastermind.transform.localPosition = new Vector3(0, 0.78f);
        _mastermind.transform.localScale = new Vector3(1f, 1f, 1);
        _mastermind.characterAnimationSystem.spriteRenderers[0].color = Color.white;
    }

    IEnumerator FakeMastermindShowsup(Action complete)
    {
        // Walks `_mistermind` to the entrance marker over one second; the false argument disables
        // snapping.
        yield return _mistermind.transform.DOMove(_mistermindEntrancePos.position, 1, false).SetLink(_mistermind.gameObject).WaitForCompletion();
        complete?.Invoke();
    }

    /// <summary>
    /// Hides the door and stops the music at once. The hero's arrival alone triggers `complete`.
    /// AiChan and Tesse follow 0.1 s apart, 1.25 and 2.5 units behind: with the entrance at x = 10,
    /// they stop at 8.75 and 7.5. The coroutine ends after starting those walks, not after they
    /// arrive.
    /// </summary>
    IEnumerator Hero3Enter(Action complete)
    {
        _heroDoor.SetActive(false);
        _audioManager.PlaySoundOneShot(_doorOpensSFX, 0.7f);
        _audioManager.StopMusic(0);

        yield return new WaitForSeconds(0.25f);
        _hero.MoveCharacter(_heroEntrancePoint.position.x).Item1.OnComplete(() => complete());
        yield return new WaitForSeconds(0.1f);
        _aiChan.MoveCharacter(_heroEntrancePoint.position.x - 1.25f);
        yield return new WaitForSeconds(0.1f);
        _tesse.MoveCharacter(_heroEntrancePoint.position.x - 2.5f);
    }

    /// <summary>
    /// Collapses the screen and appends `_mistermind` so it walks out with everyone else. Each
    /// character moves 15.5 units right, with 8 as the third MoveCharacter argument, and starts
    /// 0.05 s after the previous one. The last arrival completes the dialogue step and starts the
    /// hero fight.
    /// </summary>
    IEnumerator EveryoneLeaveRoom(Action complete)
    {
        ScreenTurnOff();
        // This adds the entry on every call; EveryoneEntersBack checks for it before adding.
        _characters.Add(_mistermind);
        int counter = 0;
        for (int i = 0; i < _characters.Count; i++)
        {
            bool characterWalksFaster = _characters[i].setName == "DoctorPelroria" || _characters[i].setName == "Manray" || _characters[i].setName == "Clod" || _characters[i].setName == "YeledKafot" || _characters[i].setName == "BullyB";
            _characters[i].MoveCharacter(_characters[i].transform.position.x + 15.5f, characterWalksFaster, 8f).Item1.OnComplete(() => 
            { 
                counter++; 
                if (counter == _characters.Count)
                {
                    complete.Invoke();
                    StartHeroFight3();
                } 
            });
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// Builds the same pre-fight state without dialogue. It disables input, stops input from
    /// flipping the sprite, faces the player left with a −1 x scale, puts the hero at the entrance
    /// and raises the screen to local y 5.25. The onBattleStart listener added in StartHeroFight3
    /// undoes the player changes.
    /// </summary>
    public void NonDialoguePrepareHero3BattleAndStart() {
        _player.inputEnabled = false;
        _player.characterRenderer.flipXFromInputDirection = false;
        _player.entity.properties.GetObjectOfType<DirectionComponent>().direction = Vector2.left;
        _player.spriteRenderer.transform.localScale = new Vector3(-1, 1, 1);
        _hero.transform.position = _heroEntrancePoint.position;
        _screen.transform.localPosition = new Vector3(_screen.transform.localPosition.x, 5.25f, _screen.transform.localPosition.z);
        StartHeroFight3();
    }
    /// <summary>
    /// Applies the Laifu pose first so the room looks right, whether or not the reveal command ran.
    /// Each call adds another onBattleStart listener before starting the battle.
    /// </summary>
    public void StartHeroFight3()
    {
        ReplaceMastermindSilhouetteWithLaifu();
        _heroBossBattle.onBattleStart.AddListener(() =>
        {
            // Restores the player's normal scale, input-driven flipping, input and facing once the
            // battle actually begins.
            _player.spriteRenderer.transform.localScale = Vector3.one;
            _player.characterRenderer.flipXFromInputDirection = true;
            _player.inputEnabled = true;
            _player.characterRenderer.Flip(true);
        });
        _heroBossBattle.StartBattle();
    }
    public void StartPreLaifuBattleCutscene()
    {
        // Places the hero at local (−10, 1, −1) before the dialogue node that follows the final
        // hero fight.
        _hero.transform.localPosition = new Vector3(-10, 1, -1);
        PlaceCharactersPrebattle();
        _startDialogue.RunDialogueFromNode("PostFinalHeroFight"); 
    }
    /// <summary>
    /// Calls Initialize so the commands exist for the dialogue started afterwards. AiChan and Tesse
    /// use the same x offsets from the entrance as Hero3Enter, plus 2 on z.
    /// </summary>
    public void PlaceCharactersPrebattle()
    {
        Initialize();
        _heroDoor.SetActive(false);
        _aiChan.transform.position = _heroEntrancePoint.position + new Vector3(-1.25f, 0, 2);
        _tesse.transform.position = _heroEntrancePoint.position + new Vector3(-2.5f, 0, 2);
        ReplaceMastermindSilhouetteWithLaifu();
    }

    /// <summary>
    /// Adds `_mistermind` only if no earlier EveryoneLeaveRoom added it. In that case it is first
    /// pushed 12.75 right, so the 15.5 leftward walk leaves it 2.75 left of where it started. The
    /// walk runs without a callback, and `complete` follows the 2 s screen move instead, so
    /// characters may still be walking.
    /// </summary>
    IEnumerator EveryoneEntersBack(Action complete)
    {
        bool mastermindExistsInList = false;
        for (int i = 0; i < _characters.Count; i++)
        {
            if (_characters[i] == _mistermind)
            {
                mastermindExistsInList = true;
                break;
            }
        }
        if (!mastermindExistsInList)
        {
            _mistermind.transform.position = new Vector3(_mistermind.transform.position.x + 12.75f, _mistermind.transform.position.y, _mistermind.transform.position.z);
            _characters.Add(_mistermind);
        }
        
        StartCoroutine(EveryoneGathersAtMastermindRoom(null));
        yield return _screen.transform.DOLocalMoveY(5.25f, 2f).SetLink(_screen.gameObject).WaitForCompletion();
        // The image scale-up is not awaited, so `complete` fires as it starts.
        _screenImage.DOScaleY(1, 0.5f).SetLink(_screenImage.gameObject);
        ReplaceMastermindSilhouetteWithLaifu();

        complete();
    }


    /// <summary>
    /// The target is 1.25 units left of the hero, clamped into the camera view by CameraController.
    /// Only the clamped x is used. Yielding the utility's coroutine makes `complete` wait until
    /// AiChan arrives.
    /// </summary>
    IEnumerator AiChanEnters(Action complete)
    {
        float destinationX = _hero.transform.position.x - 1.25f;
        var destination = Camera.main.GetComponent<CameraController>().ClampWorldPosToCameraFrustom(new Vector2(destinationX, _aiChan.transform.position.y), new Vector2(1, 0));
        yield return ShinobiUtility.RunCharacterToSpeedBased(_aiChan.transform, _aiChan.characterAnimationSystem.spriteRenderers[0], destination.x, false);
        complete();
    }

    /// <summary>
    /// Stored in a field so the FillHealth callback can fade out and destroy the loop started in
    /// HeroPowerup.
    /// </summary>
    AudioManager.Channel _heroPowerupChannel;
    /// <summary>
    /// Returns at once, because it is not a coroutine. The completion is deferred to FillHealth's
    /// callback, which also fades the looping power-up sound to 0 over 4 and destroys its channel.
    /// </summary>
    void HeroPowerup(Action complete)
    {
        _heroPowerupChannel = _audioManager.CreateNewChannel(_powerupSFX, true, true, false);
        _heroPowerupChannel.audioSource.loop = true;

        _powerAura.SetActive(true);
        _hero.characterAnimationSystem.animator.Play("revealLegendarySword");
        _heroHealthBar.gameObject.SetActive(true);
        _heroHealthBar.timePerUnit = 0.1f;
        _heroHealthBar.GetComponent<UIFadeable>().Show(0.3f);
        _heroHealthBar.FillHealth(62, () =>
        {
            _heroPowerupChannel.FadeVolumeAndDestroy(0, 4);
            complete.Invoke();
        });
    }


    /// <summary>
    /// The parameter picks a scripted group. In each case, the earlier teleports run alongside,
    /// 0.25 s apart, and the last is yielded, so `complete` comes 1.5 s after the last one starts.
    /// An index with no case never calls `complete`, and a list shorter than the largest index used
    /// throws.
    /// </summary>
    IEnumerator TeleportCharacter(string[] parameters, Action complete)
    {
        int behaviourIndex = int.Parse(parameters[0]);
        switch (behaviourIndex)
        {
            //hero
            case 0:
                _heroHealthBar.GetComponent<UIFadeable>().Hide(0.3f);
                // Uses a wider beam of size 3 and ejects AiChan together with the hero.
                yield return Teleport(_hero.transform, new Vector3(-0.5f, 0), 3, _aiChan.transform);
                complete.Invoke();
                break;
            case 1:
                StartCoroutine(Teleport(_characters[10].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                yield return Teleport(_player.transform, Vector2.zero);
                complete.Invoke();
                break;
            case 2:
                StartCoroutine(Teleport(_characters[5].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                yield return Teleport(_characters[4].transform, Vector2.zero);
                complete.Invoke();
                break;
            case 3:
                StartCoroutine(Teleport(_characters[2].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                yield return Teleport(_tesse.transform, Vector2.zero);
                complete.Invoke();
                break;
            case 4:
                // The y offsets here shift the beam's position away from that character's pivot.
                StartCoroutine(Teleport(_characters[0].transform, new Vector3(0, -0.72f)));
                yield return new WaitForSeconds(0.25f);
                StartCoroutine(Teleport(_characters[11].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                StartCoroutine(Teleport(_characters[6].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                StartCoroutine(Teleport(_characters[8].transform, new Vector3(0, -0.633f)));
                yield return new WaitForSeconds(0.25f);
                StartCoroutine(Teleport(_characters[3].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                StartCoroutine(Teleport(_characters[9].transform, new Vector3(0, -0.984f)));
                yield return new WaitForSeconds(0.25f);
                StartCoroutine(Teleport(_characters[1].transform, Vector2.zero));
                yield return new WaitForSeconds(0.25f);
                yield return Teleport(_characters[2].transform, Vector2.zero);
                complete.Invoke();
                break;
        }
    }
    /// <summary>
    /// Unlike ScreenTurnOff, this plays no sound and waits for the collapse before completing.
    /// </summary>
    void LaifuLeaves(Action complete)
    {
        _screenImage.DOScaleY(0, 0.5f).SetLink(_screenImage.gameObject).OnComplete(() => complete());
    }
    /// <summary>
    /// Spawns a beam at the character's position plus the offset and sets its first child's x scale
    /// to `size`, keeping its y scale. After 0.5 s, the character, and any additional one, is moved
    /// to (0, 100) with z kept. That takes it out of view without disabling it. The extra 1 s wait
    /// gives a yielding caller 1.5 s in total.
    /// </summary>
    IEnumerator Teleport(Transform character, Vector3 offset, float size = 1.5f, Transform additionalCharacter = null)
    {
        var spawnedTeleportBeam = Instantiate(_teleportBeamPrefab);
        spawnedTeleportBeam.transform.position = character.transform.position + offset;
        _audioManager.PlaySoundOneShot(_teleportBeamSFX, 0.7f);
        Transform teleportBeam = spawnedTeleportBeam.transform.GetChild(0);
        teleportBeam.transform.localScale = new Vector3(size, teleportBeam.transform.localScale.y, 1);
        yield return new WaitForSeconds(0.5f);
        character.transform.position = new Vector3(0, 100, character.transform.position.z); // eject him
        if (additionalCharacter != null)
        {
            additionalCharacter.transform.position = new Vector3(0, 100, additionalCharacter.transform.position.z); // eject him
        }
        yield return new WaitForSeconds(1f);
    }
    /// <summary>
    /// Activates the virtual camera before forcing the cut to it, with pixel-perfect rendering
    /// turned off during the shot.
    /// </summary>
    void YeledKafotShot()
    {
        _yeledKafotVcam.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().TogglePixelPerfect(false);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_yeledKafotVcam);
    }


    /// <summary>
    /// The cleanup runs in the fade callback, while the screen is already black. Deactivating this
    /// GameObject stops coroutines running on this component, so the vortex is enabled and
    /// `complete` is called here.
    /// </summary>
    void MastermindRoomExit(Action complete)
    {
        _screenEffectsManager.FadeIn(Color.black, 1, 0, () =>
        {

            _yeledKafotVcam.gameObject.SetActive(false);
            Camera.main.GetComponent<CameraController>().TogglePixelPerfect(true);
            gameObject.SetActive(false);
            _vortexManager.gameObject.SetActive(true);
            complete.Invoke();
        });
    }

    /// <summary>
    /// Runs the vortex transition on the Stage rather than on this component. This GameObject is
    /// deactivated 0.6 s later, which would stop any coroutine owned here, including the one that
    /// calls `complete`.
    /// </summary>
    IEnumerator CheatedScenario_EnterBossRoom(Action complete)
    {
        Stage cheatedStage = GetComponentInParent<Stage>();
        _vortexManager.gameObject.SetActive(true);
        _vortexManager.Initialize();
        // Centers the transition beam on the camera before the transition starts.
        _vortexManager._sceneTransitionBeam.transform.position = Camera.main.transform.position;
        cheatedStage.StartCoroutine(_vortexManager.LaifuBossRoomTransform(() =>
        {
            complete.Invoke();
        }));
        yield return new WaitForSeconds(0.6f);
        gameObject.SetActive(false);
    }

    [SerializeField] private LineRenderer _laser;
    public void LaserAppear()
    {
        // Zeroes the width first so the laser grows from nothing. The x scale and width then tween
        // together to 1 and 3 over 0.25 s. The x scale grows from whatever LaserDisappear left,
        // which is 0.
        _laser.widthMultiplier = 0;
        _laser.gameObject.SetActive(true);
        _laser.transform.DOScaleX(1, 0.25f).SetEase(Ease.OutCubic).SetLink(_laser.gameObject);
        DOTween.To(() => _laser.widthMultiplier, (value) => _laser.widthMultiplier = value, 3f, 0.25f).SetEase(Ease.OutCubic).SetLink(_laser.gameObject);
    }
    public void LaserDisappear()
    {
        // The laser is deactivated only when the scale tween ends; the width tween runs alongside
        // over the same 0.25 s.
        _laser.transform.DOScaleX(0, 0.25f).SetEase(Ease.OutCubic).SetLink(_laser.gameObject).OnComplete(() => 
        { 
            _laser.gameObject.SetActive(false); 
        });
        DOTween.To(() => _laser.widthMultiplier, (value) => _laser.widthMultiplier = value, 0f, 0.25f).SetEase(Ease.OutCubic).SetLink(_laser.gameObject);
    }
}
