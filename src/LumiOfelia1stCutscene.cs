/*
 * Stages a scripted cutscene by temporarily giving the player character a younger look and
 * exposing dozens of Yarn commands that the dialogue calls in sequence. SetupCutscene waits for
 * the player to be initialised, saves the player's animators, dialogue sprites and animation
 * references, swaps in the young versions, then registers the commands and starts the dialogue.
 * Each command switches scene roots on or off, moves the player and the `_ofelia` transform, plays
 * tweens, sounds and music, and, when it takes a callback, invokes it once its visuals finish.
 * Some steps rely on state left by earlier ones, such as the black screen after the rock falls,
 * the food war flag and the looping eating channel. RestoreLumiSprites puts back the saved player
 * visuals, and onCutsceneComplete fires at the very end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using Engine;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Experimental.Rendering.Universal;
using Zenject;

/// <summary>
/// Component on a child of a Stage; every scene root, camera, sound and animation curve it uses
/// comes from the inspector, and the player, audio, screen effects and DI container come from
/// Zenject injection.
/// </summary>
public class LumiOfelia1stCutscene : MonoBehaviour
{
    #region PUBLIC FIELDS

    /// <summary>
    /// Dialogue whose Yarn script calls the commands registered in _SetupCutscene; Run starts it.
    /// </summary>
    [SerializeField] private StartDialogue _cutsceneDialogue;
    [SerializeField] private Transform _lumiRoomScene;
    [SerializeField] private Transform _coinCollectionScene;
    [SerializeField] private Transform _foodScene;
    [SerializeField] private Transform _onTheWayHomeScene;
    [SerializeField] private Transform _ofelia;
    /// <summary>
    /// Shared easing curve for the out-of-bed jumps of both characters and for the jump in
    /// OfeliaAppears.
    /// </summary>
    [SerializeField] private AnimationCurve _jumpCurve;
    [SerializeField] private SpriteRenderer _repeatingLoopsBackgroundDarkener;
    [SerializeField] private RuntimeAnimatorController _youngLumiAnimator;
    [SerializeField] private RuntimeAnimatorController _youngLumiClownNoseAnimator;
    /// <summary>
    /// Replaces the player's DialogueCharacter sprite data for the cutscene; the original is stored
    /// in _lumiOriginalDialogueSprites.
    /// </summary>
    [SerializeField] private DialogueCharacter.DialogueCharacterData[] _youngLumiDialogueSprites;

    [Header("Home scene")]
    [SerializeField] private Transform _aboveBedPoint;
    [SerializeField] private Transform _outOfBedJumpPoint;
    [SerializeField] private Animator _doorAnimator;
    [SerializeField] private GameObject _hugObject;
    [SerializeField] private CinemachineVirtualCamera homeFullVirtualCamera;
    [SerializeField] private CinemachineVirtualCamera homeZoomVirtualCamera;
    [SerializeField] private GameObject lumiRoomDarkener;

    [Header("Coins scene")]
    [SerializeField] private Transform[] _coinSceneLumiPoints;
    /// <summary>
    /// Paired by index with _rockSpawnerPoints; only entries 0 and 1 are used, by cases 0 and 1 of
    /// _CoinsSpawn.
    /// </summary>
    [SerializeField] private SpriteRenderer[] _rockSpawnerRenderers;
    [SerializeField] private Transform[] _rockSpawnerPoints;
    [SerializeField] private Transform _coinPrefab;
    [SerializeField] private AnimationCurve _coinAnimationCurve;
    [SerializeField] private CinemachineVirtualCamera _coinSceneVirtualCamera;
    [SerializeField] private Transform _snowmanRock;
    [SerializeField] private AnimationCurve _snowmanRockFallAnimationCurve;

    [Header("Food scene")]
    [SerializeField] private Transform _foodSceneLumiSpawnPoint;
    [SerializeField] private Transform _foodSceneOfeliaSpawnPoint;
    /// <summary>
    /// ThrowFood addresses these by fixed indices up to 11, so the array needs at least twelve
    /// entries for the food war; PeopleStartEating and the transitions play the same "sit"/"eatN"
    /// states on every entry.
    /// </summary>
    [SerializeField] private Animator[] _eatingPeopleAnimators;
    [SerializeField] private Transform _foodToThrowPrefab;
    [SerializeField] private AnimationCurve _foodThrowAnimationCurve;
    [SerializeField] private ParticleSystem _foodParticleSystemPrefab;
    [SerializeField] private SpriteRenderer _centerTable;

    [Header("Go home scene")]
    [SerializeField] private Transform[] _goHomeSpawnPoints;
    [SerializeField] private SpriteRenderer[] _goHomeUndergroundPeople;
    [SerializeField] private GameObject _shortHugObject;

    [Header("Dark scene")]
    [SerializeField] private CinemachineVirtualCamera _darkSceneVirtualCamera;
    [SerializeField] private GameObject _darkSceneText;
    
    [Header("SFX")]
    [SerializeField] private AudioClip _wakeUpSFX;
    [SerializeField] private AudioClip _jumpSFX;
    [SerializeField] private AudioClip _landSFX;
    [SerializeField] private AudioClip _coinSpawnStartSFX;
    [SerializeField] private AudioClip _coinSpawnFlySFX;
    [SerializeField] private AudioClip _eatSFX;
    [SerializeField] private AudioClip _doorOpensSFX;
    [SerializeField] private AudioClip _fezAngelicVoiceSFX;
    [SerializeField] private AudioClip _coinStatueFallSFX;
    [SerializeField] private AudioClip _coinStatueSlasmsGroundSFX;
    [SerializeField] private AudioClip _foodFaceplantSFX;
    [SerializeField] private AudioClip _foodTakeOutFaceSFX;
    [SerializeField] private AudioClip _throwFood;
    [SerializeField] private AudioClip _funnySound;

    [Header("Music")]
    [SerializeField] private AudioClip _undergroundMusic;
    [SerializeField] private AudioClip _ofeliaIntroMusic;
    [SerializeField] private AudioClip _ofeliaLoopMusic;

    /// <summary>
    /// Raised after the last Yarn callback in _FinishLumiOfeliaCutscene.
    /// </summary>
    public UnityEvent onCutsceneComplete;
    
    #endregion

    #region Private Fields

    /// <summary>
    /// Every food spawned by ThrowFood is added here so GoHomeTransition can destroy any still in
    /// flight when the scene changes.
    /// </summary>
    private HashSet<GameObject> _thrownFoods = new HashSet<GameObject>();
    /// <summary>
    /// Controls _FoodWarLoop; GoHomeTransition with index 1 sets it to false and nothing in this
    /// class sets it back to true, so the loop can only run until then.
    /// </summary>
    private bool _shouldFoodWarLoop = true;
    
    /// <summary>
    /// Used to instantiate coin prefabs so any injected fields on them are filled in, unlike the
    /// food prefabs, which use plain Instantiate.
    /// </summary>
    [Inject] private DiContainer _diContainer;
    [Inject] private PlayerInputController _player;
    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private AudioManager _audioManager;

    /// <summary>
    /// These four fields hold the player's visuals from before the swap; they stay null until
    /// _SetupCutscene reaches the swap, which is what RestoreLumiSprites checks.
    /// </summary>
    private RuntimeAnimatorController _lumiOriginalAnimator;
    private RuntimeAnimatorController _lumiOriginalClownNoseAnimator;
    private DialogueCharacter.DialogueCharacterData[] _lumiOriginalDialogueSprites;
    private AnimationSystem.AnimationReference[] _lumiOriginalAnimationReferences;

    /// <summary>
    /// Looping eating sound created by PeopleStartEating; GoHomeTransition fades it out, destroys
    /// it and nulls the field, so it is only faded once.
    /// </summary>
    private AudioManager.Channel _eatChannel;
    

    #endregion

    #region PUBLIC METHODS

    /// <summary>
    /// Runs as a coroutine because setup must wait for the player's animator controller to be
    /// assigned before it can save and replace it.
    /// </summary>
    public void SetupCutscene()
    {
        StartCoroutine(_SetupCutscene());
    }

    /// <summary>
    /// Waits frame by frame until the player's animator has a controller, so the saved "original"
    /// is never null. It then parks the player at a fixed spot, saves and swaps visuals, detaches
    /// the camera from the player, registers commands and starts dialogue.
    /// </summary>
    private IEnumerator _SetupCutscene()
    {
        //Wait for player initialization
        while (_player.animationSystem.animator.runtimeAnimatorController == null)
        {
            yield return null;
        }
        
        // Kinematic with zero velocity so physics cannot move the player away from the positions
        // the commands set.
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;
        _player.transform.position = new Vector3(0f, 100f, 0f);
        _player.transform.eulerAngles = Vector3.zero;

        //Change Lumi Sprites
        _lumiOriginalAnimator = _player.animationSystem.animator.runtimeAnimatorController;
        // Originals are read before anything is replaced; reading them afterwards would store the
        // young versions and leave RestoreLumiSprites with nothing to put back.
        _lumiOriginalClownNoseAnimator = _player.animationSystem.spriteRenderers[1].GetComponent<Animator>().runtimeAnimatorController;
        _lumiOriginalDialogueSprites = _player.entity.properties.GetObjectOfType<DialogueCharacter>().spritesData;
        _lumiOriginalAnimationReferences = _player.animationSystem.GetCurrentAnimationReferences();
        // The current references are cleared before the young controller goes in; the saved array
        // is handed back in RestoreLumiSprites.
        _player.animationSystem.ReplaceAnimationReferences(null);
        _player.animationSystem.animator.runtimeAnimatorController = _youngLumiAnimator;
        _player.animationSystem.animator.transform.GetChild(0).GetComponent<Animator>().runtimeAnimatorController = _youngLumiClownNoseAnimator;
        _player.entity.properties.GetObjectOfType<DialogueCharacter>().ReplaceSpriteData(_youngLumiDialogueSprites);
        
        //Remove player from the camera
        Camera.main.GetComponent<CameraController>().RemoveCameraTarget(_player.transform);

        //Register Yarn commands
        Stage stage = GetComponentInParent<Stage>();
        // Commands whose handler takes an Action receive a completion callback, which they invoke
        // when their animation or fade ends; the handlers that take only parameters finish
        // immediately.
        stage.AddYarnCommand("TransitionToLumiRoom1", TransitionToLumiRoom1);
        stage.AddYarnCommand("TransitionToLumiRoom2", TransitionToLumiRoom2);
        stage.AddYarnCommand("TransitionToLumiRoom3", TransitionToLumiRoom3);
        stage.AddYarnCommand("CollectCoinsTransition", CollectCoinsTransition);
        stage.AddYarnCommand("LumiWakeUp", LumiWakeUp);
        stage.AddYarnCommand("JumpOutOfBed", JumpOutOfBed);
        stage.AddYarnCommand("CoinsSpawn", CoinsSpawn);
        stage.AddYarnCommand("EatFoodTransition", EatFoodTransition);
        stage.AddYarnCommand("PeopleStartEating",PeopleStartEating);
        stage.AddYarnCommand("LookIntoFood",LookIntoFood);
        stage.AddYarnCommand("GoHomeTransition", GoHomeTransition);
        stage.AddYarnCommand("ShowPerson", ShowPerson);
        stage.AddYarnCommand("LumiFlip", LumiFlip);
        stage.AddYarnCommand("GoHomeSceneLumiHug", GoHomeSceneLumiHug);
        stage.AddYarnCommand("ReadBookTransition", ReadBookTransition);
        stage.AddYarnCommand("SecondLoopDoorOpen", SecondLoopDoorOpen);
        stage.AddYarnCommand("OfeliaAppears", OfeliaAppears);
        stage.AddYarnCommand("HugOfelia", HugOfelia);
        stage.AddYarnCommand("CoinScenePanCameraToOfelia", CoinScenePanCameraToOfelia);
        stage.AddYarnCommand("SnowmanRockFallDown", SnowmanRockFallDown);
        stage.AddYarnCommand("EatFoodTransition2", EatFoodTransition2);
        stage.AddYarnCommand("ThrowFood", ThrowFood);
        stage.AddYarnCommand("FoodWarLoop",FoodWarLoop);
        stage.AddYarnCommand("LumiRoomCameraZoom", LumiRoomCameraZoom);
        stage.AddYarnCommand("OfeliaJumpOutOfBed", OfeliaJumpOutOfBed);
        stage.AddYarnCommand("FunnySound",FunnySound);
        // Toggles rather than sets Ofelia's facing, so calling it twice returns her to where she
        // started.
        stage.AddYarnCommand("FlipOfelia", () =>
        {
            SpriteRenderer spriteRenderer = _ofelia.GetComponentInChildren<SpriteRenderer>();
            spriteRenderer.flipX = !spriteRenderer.flipX;
        });
        stage.AddYarnCommand("RepeatingLoops", RepeatingLoops);
        stage.AddYarnCommand("DarkScenePan", DarkScenePan);
        stage.AddYarnCommand("OfeliaWalksTowardsLumi", OfeliaWalksTowardsLumi);
        stage.AddYarnCommand("FinishLumiOfeliaCutscene", FinishLumiOfeliaCutscene);

        // Dialogue starts only after every command is registered, so the first command line in the
        // script can already be resolved.
        Run();
    }

    /// <summary>
    /// Does nothing if the swap never happened, since the originals are still null then; otherwise
    /// reverses every part of the swap done in _SetupCutscene.
    /// </summary>
    public void RestoreLumiSprites()
    {
        if (_lumiOriginalAnimator != null)
        {
            _player.animationSystem.animator.runtimeAnimatorController = _lumiOriginalAnimator;
            _player.animationSystem.spriteRenderers[1].GetComponent<Animator>().runtimeAnimatorController = _lumiOriginalClownNoseAnimator;
            _player.entity.properties.GetObjectOfType<DialogueCharacter>().ReplaceSpriteData(_lumiOriginalDialogueSprites);
            _player.animationSystem.ReplaceAnimationReferences(_lumiOriginalAnimationReferences);
        }
    }

    public void Run()
    {
        _cutsceneDialogue.RunDialogue();
    }
    
    #endregion

    #region Yarn Commands

    /// <summary>
    /// Opening shot: the player is put to sleep above the bed with animation control taken away,
    /// and the screen is forced to opaque black and then faded out over 3 seconds before the
    /// callback runs.
    /// </summary>
    private void TransitionToLumiRoom1(string[] parameters, Action onComplete)
    {
        _player.transform.position = _aboveBedPoint.position;
        _player.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("sleep");
        // Toggles the current facing instead of setting it, and mirrors the main sprite onto child
        // 0 so the two layers always face the same way.
        _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        _player.rigidbody.velocity = Vector2.zero;
        _player.transform.eulerAngles = Vector3.zero;

        _lumiRoomScene.gameObject.SetActive(true);
        lumiRoomDarkener.gameObject.SetActive(false);
        _screenEffectsManager.SetFadeColor(new Color(0f, 0f, 0f, 1f));
        _screenEffectsManager.FadeOut(Color.black, 3f, 0f, () =>
        {
            onComplete.Invoke();
        });
    }

    /// <summary>
    /// Parameter 0 must parse as an integer or int.Parse throws. Index 0 starts the underground
    /// music, index 1 brings Ofelia in at coin point 3, and any other index only swaps scenes. The
    /// swap happens while the screen is black.
    /// </summary>
    private void CollectCoinsTransition(string[] parameters, Action onComplete)
    {
        int index = int.Parse(parameters[0]);
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f, () =>
        {
            _lumiRoomScene.gameObject.SetActive(false);
            _coinCollectionScene.gameObject.SetActive(true);
            _player.transform.position = _coinSceneLumiPoints[0].position;
            switch (index)
            {
                case 0:
                    _audioManager.ChangeMusic(_undergroundMusic, 0.3f, 4f, 0f);
                    break;
                case 1:
                    _ofelia.gameObject.SetActive(true);
                    _ofelia.transform.position = _coinSceneLumiPoints[3].position;
                    break;
            }
            _screenEffectsManager.FadeOut(Color.black, 2f, 0f, () => onComplete.Invoke());
        });
    }

    /// <summary>
    /// Plays the wake-up sound and animation, then completes after a fixed 2 seconds.
    /// </summary>
    private void LumiWakeUp(string[] parameters, Action onComplete)
    {
        StartCoroutine(_LumiWakeUp(onComplete));
    }

    private IEnumerator _LumiWakeUp(Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_wakeUpSFX, 0.7f);
        _player.animationSystem.SetAnimationByName("wake up");
        yield return new WaitForSeconds(2f);
        onComplete.Invoke();
    }

    /// <summary>
    /// Jumps the player to _outOfBedJumpPoint; on landing it squashes the sprite, switches to
    /// "stand", turns both sprite layers to unflipped and only then reports completion.
    /// </summary>
    private void JumpOutOfBed(string[] parameters, Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_jumpSFX, 0.7f);
        _player.animationSystem.SetAnimationByName("jump");
        ShinobiUtility.JumpObjectInArc(_player.transform, _outOfBedJumpPoint.position, 3.25f, 1f, _jumpCurve, () =>
        {
            _audioManager.PlaySoundOneShot(_landSFX, 0.7f);
            _player.entity.properties.GetObjectOfType<StretchAndSquasher>().SquashAnimation(new Vector2(0f, -5f), 0.5f);
            _player.animationSystem.SetAnimationByName("stand");
            _player.spriteRenderer.flipX = false;
            _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
            onComplete.Invoke();
        });
    }

    /// <summary>
    /// Parameter 0 selects the coin beat; a value outside 0 to 2 skips all cases and completes at
    /// once.
    /// </summary>
    private void CoinsSpawn(string[] parameters, Action onComplete)
    {
        StartCoroutine(_CoinsSpawn(int.Parse(parameters[0]), onComplete));
    }

    /// <summary>
    /// Cases 0 and 1 fade a rock spawner in, fly coins from its point to wherever the player is at
    /// that moment, fade the spawner out, then run the player to the next coin point. Case 0 takes
    /// 0.5 + 3 × 0.75 + 0.5 + 0.5 + 1 = 4.75 s. Case 2 drops four coins from 10 units above the
    /// player with a physics body, taking 4 × 0.4 + 1.25 = 2.85 s. The callback fires only after
    /// the chosen case fully ends.
    /// </summary>
    private IEnumerator _CoinsSpawn(int index, Action onComplete)
    {
        switch (index)
        {
            case 0:
                _audioManager.PlaySoundOneShot(_coinSpawnStartSFX, 0.7f);
                // SetId(this) tags the tween with this component so it can be found or killed by
                // id; WaitForCompletion lets the coroutine yield until the fade ends.
                yield return _rockSpawnerRenderers[0].DOFade(1.0f, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                for (int i = 0; i < 3; i++)
                {
                    _audioManager.PlaySoundOneShot(_coinSpawnFlySFX, 0.6f);
                    Transform coin = _diContainer.InstantiatePrefab(_coinPrefab).transform;
                    coin.transform.position = _rockSpawnerPoints[0].position;
                    coin.transform.localScale = Vector3.one;
                    ShinobiUtility.JumpObjectInArc(coin, _player.transform.position, 6f, 1.5f, _coinAnimationCurve);
                    yield return new WaitForSeconds(0.75f);
                }
                yield return new WaitForSeconds(0.5f);
                yield return _rockSpawnerRenderers[0].DOFade(0.0f, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                yield return RunCharacterTo(_player.transform, _player.spriteRenderer, _coinSceneLumiPoints[1].position.x, false, 1f, "Run", "stand",Ease.InOutSine);
                break;
            case 1:
                _audioManager.PlaySoundOneShot(_coinSpawnStartSFX, 0.7f);
                yield return _rockSpawnerRenderers[1].DOFade(1.0f, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                for (int i = 0; i < 1; i++)
                {
                    _audioManager.PlaySoundOneShot(_coinSpawnFlySFX, 0.6f);
                    Transform coin = _diContainer.InstantiatePrefab(_coinPrefab).transform;
                    coin.transform.position = _rockSpawnerPoints[1].position;
                    coin.transform.localScale = Vector3.one;
                    ShinobiUtility.JumpObjectInArc(coin, _player.transform.position, 6f, 1.5f, _coinAnimationCurve);
                    yield return new WaitForSeconds(0.75f);
                }
                yield return new WaitForSeconds(0.5f);
                yield return _rockSpawnerRenderers[1].DOFade(0.0f, 0.5f).SetEase(Ease.InOutSine).SetId(this).WaitForCompletion();
                yield return RunCharacterTo(_player.transform, _player.spriteRenderer, _coinSceneLumiPoints[2].position.x, false, 1f, "Run", "stand", Ease.InOutSine);
                break;
            case 2:
                for (int i = 0; i < 4; i++)
                {
                    _audioManager.PlaySoundOneShot(_coinSpawnFlySFX, 0.6f);
                    Transform coin = _diContainer.InstantiatePrefab(_coinPrefab).transform;
                    coin.transform.position = _player.transform.position + new Vector3(0f, 10f, 0f);
                    coin.transform.localScale = Vector3.one;
                    // Added at runtime so gravity, starting from a downward velocity of 1, pulls
                    // the coin instead of an arc tween.
                    coin.gameObject.AddComponent<Rigidbody2D>().velocity = Vector2.down;
                    yield return new WaitForSeconds(0.4f);
                }
                yield return new WaitForSeconds(1.25f);
                break;
        }
        onComplete.Invoke();
    }

    /// <summary>
    /// Fade to black, switch from coin scene to food scene, seat the player and every diner, then
    /// fade back in before completing.
    /// </summary>
    private void EatFoodTransition(string[] parameters, Action onComplete)
    {
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f, () =>
        {
            _coinCollectionScene.gameObject.SetActive(false);
            _foodScene.gameObject.SetActive(true);
            _player.transform.position = _foodSceneLumiSpawnPoint.position;
            _player.animationSystem.SetAnimationByName("sit");
            foreach (var animator in _eatingPeopleAnimators)
            {
                animator.Play("sit");
            }
            _screenEffectsManager.FadeOut(Color.black, 2f, 0f, () => onComplete.Invoke());
        });
    }

    /// <summary>
    /// Any non-null parameters array, even an empty one, also creates a looping eating sound that
    /// fades to 0.25 volume over 6 s. _RepeatingLoops passes null so it can restart the eating
    /// animations each pass without stacking new channels. States cycle eat1 to eat4: ten animators
    /// get 1,2,3,4,1,2,3,4,1,2.
    /// </summary>
    private void PeopleStartEating(string[] parameters)
    {
        if (parameters != null)
        {
            _eatChannel = _audioManager.CreateNewChannel(_eatSFX, true, true, false);
            _eatChannel.audioSource.loop = true;
            _eatChannel.FadeVolume(0.25f, 6f);
        }

        int animationIndex = 1;
        foreach (var animator in _eatingPeopleAnimators)
        {
            animator.Play($"eat{animationIndex}");
            animationIndex++;
            if (animationIndex == 5)
            {
                animationIndex = 1;
            }
        }
    }

    /// <summary>
    /// 0 switches to "sit3", 1 plays the faceplant sound and "sit4"; other values change nothing,
    /// but the callback is always invoked.
    /// </summary>
    private void LookIntoFood(string[] parameters, Action onComplete)
    {
        switch (int.Parse(parameters[0]))
        {
            case 0:
                _player.animationSystem.SetAnimationByName("sit3");
                break;
            case 1:
                _audioManager.PlaySoundOneShot(_foodFaceplantSFX, 0.7f);
                _player.animationSystem.SetAnimationByName("sit4");
                break;
        }
        onComplete.Invoke();
    }

    /// <summary>
    /// Index 1 is the second trip home: it also stops the food war, clears thrown food and runs
    /// Ofelia alongside. Both runs start inside the fade-in callback, so they begin together while
    /// the screen is still black.
    /// </summary>
    private void GoHomeTransition(string[] parameters, Action onComplete)
    {
        int index = int.Parse(parameters[0]);
        float walkTime = 2.75f;
        float fadeOutTime = 2.0f;

        // Fades the eating sound out over the same 2 s as the screen fade.
        if (_eatChannel != null)
        {
            _eatChannel.FadeVolume(0f, 2f, () => { _eatChannel.Destroy(); _eatChannel = null; });
        }
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f, () =>
        {
            _foodScene.gameObject.SetActive(false);
            _onTheWayHomeScene.gameObject.SetActive(true);
            _player.transform.position = _goHomeSpawnPoints[0].position;

            // Only index 1 turns the player around on arrival; for other indices the callback does
            // nothing.
            Action lumiFlipHorizontalDir = () =>
            {
                if (index == 1)
                {
                    _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
                    _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
                }
            };

            if (index == 1)
            {
                _shouldFoodWarLoop = false;
                // Destroys food still in flight so no thrown food is left over once the scene is
                // switched.
                foreach (var thrownFood in _thrownFoods)
                {
                    Destroy(thrownFood);
                }
                _thrownFoods.Clear();

                SpriteRenderer ofeliaSpriteRenderer;
                
                _ofelia.gameObject.SetActive(true);
                _ofelia.transform.position = _goHomeSpawnPoints[0].position + new Vector3(-1f, 0f, 0f);
                ofeliaSpriteRenderer = _ofelia.GetComponentInChildren<SpriteRenderer>();
                // Ofelia starts 1 unit behind the player's spawn and stops 1 unit past the
                // player's target. She runs for 2.75 × 0.75 = 2.0625 s with reverseDir true, so
                // her facing is the opposite of her direction of travel, and she flips on arrival.
                RunCharacterTo(_ofelia.transform, ofeliaSpriteRenderer, _goHomeSpawnPoints[1].transform.position.x + 1f, true, walkTime * 0.75f, "run", "stand",Ease.Linear, () => ofeliaSpriteRenderer.flipX = !ofeliaSpriteRenderer.flipX);
            }
            
            RunCharacterTo(_player.transform, _player.spriteRenderer, _goHomeSpawnPoints[1].transform.position.x, false, walkTime, "Run", "stand", Ease.Linear, lumiFlipHorizontalDir);

            // The fade-out takes 2 s, then a 0.75 s interval (walkTime − fadeOutTime) runs, so
            // completion lands as the player's 2.75 s walk ends.
            _screenEffectsManager.FadeOut(Color.black, fadeOutTime, 0f, () => DOTween.Sequence().AppendInterval(walkTime - fadeOutTime).OnComplete(() => onComplete.Invoke()));
        });
    }

    /// <summary>
    /// Parameter 0 indexes _goHomeUndergroundPeople; that person turns to the front, and person 1
    /// is also mirrored.
    /// </summary>
    private void ShowPerson(string[] parameters)
    {
        int peopleIndex = int.Parse(parameters[0]);
        _goHomeUndergroundPeople[peopleIndex].GetComponent<Animator>().Play("front");
        if (peopleIndex == 1)
        {
            _goHomeUndergroundPeople[1].flipX = !_goHomeUndergroundPeople[1].flipX;
        }
    }

    /// <summary>
    /// Turns the player around in both places that store facing: the sprites and the
    /// DirectionComponent, whose x sign is negated while y is kept.
    /// </summary>
    private void LumiFlip(string[] parameters)
    {
        _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        var dirComponent = _player.entity.properties.GetObjectOfType<DirectionComponent>();
        dirComponent.direction = new Vector2(dirComponent.direction.x * -1f, dirComponent.direction.y);
    }

    /// <summary>
    /// Return to the darkened room with the player reading. Index 1 adds Ofelia beside the bed,
    /// switches to the zoomed camera and snaps to it at once so no camera blend shows after the
    /// fade. Music stops over 5 s.
    /// </summary>
    private void ReadBookTransition(string[] parameters, Action onComplete)
    {
        int index = int.Parse(parameters[0]);
        float fadeOutTime = 2.0f;
        float fadeDelay = 0f;
        
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f, () =>
        {
            _onTheWayHomeScene.gameObject.SetActive(false);
            _lumiRoomScene.gameObject.SetActive(true);
            lumiRoomDarkener.gameObject.SetActive(true);
            _player.animationSystem.SetAnimationByName("readBook");
            _player.characterRenderer.Flip(false);
            switch (index)
            {
                case 0:
                    _player.transform.position = _aboveBedPoint.position;
                    break;
                case 1:
                    _player.transform.position = _aboveBedPoint.position - new Vector3(0.1f, 0f, 0f);
                    _ofelia.gameObject.SetActive(true);
                    _ofelia.position = _aboveBedPoint.position + new Vector3(0.8f, 0f, 0f);
                    // LumiRoomCameraZoom only snaps when zooming out, so the snap to the zoom
                    // camera is done right after it.
                    LumiRoomCameraZoom(new string[] {"true"});
                    Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(homeZoomVirtualCamera);
                    break;
            }

            _audioManager.StopMusic(5f);
            _screenEffectsManager.FadeOut(Color.black, fadeOutTime, fadeDelay, onComplete);
        });
    }

    private void SecondLoopDoorOpen(string[] parameters)
    {
        _audioManager.PlaySoundOneShot(_doorOpensSFX, 0.7f);
        _doorAnimator.Play("doorOpen");
    }

    /// <summary>
    /// Ofelia jumps 3 units left of where she was placed; her intro-then-loop music starts on
    /// landing, together with the squash and "stand" animation.
    /// </summary>
    private void OfeliaAppears(string[] parameters, Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_jumpSFX, 0.7f);
        _ofelia.gameObject.SetActive(true);
        var ofeliaSpriteRenderer = _ofelia.GetComponentInChildren<SpriteRenderer>();
        ofeliaSpriteRenderer.GetComponent<Animator>().Play("jump");
        ShinobiUtility.JumpObjectInArc(_ofelia, _ofelia.transform.position - new Vector3(3f, 0f, 0f), 2.5f, 0.75f, _jumpCurve, () =>
        {
            _audioManager.PlaySoundOneShot(_landSFX, 0.7f);
            _audioManager.ChangeMusicWithIntro(_ofeliaIntroMusic,_ofeliaLoopMusic, 0.4f, 0f);
            _ofelia.GetComponentInChildren<StretchAndSquasher>().SquashAnimation(new Vector2(0f, -5f), 0.5f);
            ofeliaSpriteRenderer.GetComponent<Animator>().Play("stand");
            onComplete.Invoke();
        });
    }

    /// <summary>
    /// Runs the hug as a coroutine because it chains two runs and a timed pause before reporting
    /// completion.
    /// </summary>
    private void HugOfelia(string[] parameters, Action onComplete)
    {
        StartCoroutine(_HugOfelia(onComplete));
    }

    /// <summary>
    /// Runs the player to 0.1 left of Ofelia, hides both character sprites and shows the combined
    /// hug sprite for 2 s, then restores them and backs the player off to 1.25 left of Ofelia.
    /// </summary>
    private IEnumerator _HugOfelia(Action onComplete)
    {
        yield return RunCharacterTo(_player.transform, _player.spriteRenderer, _ofelia.transform.position.x - 0.1f, false,1f,"runHappy", "stand", Ease.InOutSine);
        _player.spriteRenderer.gameObject.SetActive(false);
        _ofelia.GetComponentInChildren<SpriteRenderer>().gameObject.SetActive(false);
        _hugObject.SetActive(true);
        yield return new WaitForSeconds(2f);
        _player.spriteRenderer.gameObject.SetActive(true);
        // includeInactive is needed here because the sprite object was deactivated above, and
        // GetComponentInChildren skips inactive children without it.
        _ofelia.GetComponentInChildren<SpriteRenderer>(true).gameObject.SetActive(true);
        _hugObject.SetActive(false);
        _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        yield return RunCharacterTo(_player.transform, _player.spriteRenderer, _ofelia.transform.position.x - 1.25f, false,0.5f,"runHappy", "stand", Ease.InSine);
        // RunCharacterTo set the facing for backing off; this toggle reverses it so the player
        // ends facing Ofelia again.
        _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        onComplete.Invoke();
    }

    /// <summary>
    /// Player run and camera move share the 2 s duration and InOutSine ease, so they travel
    /// together. The camera moves 3.7 units relative to where it is, and completion is tied to the
    /// camera tween.
    /// </summary>
    private void CoinScenePanCameraToOfelia(string[] parameters, Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_fezAngelicVoiceSFX, 0.7f);
        float time = 2f;
        RunCharacterTo(_player.transform, _player.spriteRenderer, _coinSceneLumiPoints[4].transform.position.x, false, time, "Run", "stand", Ease.InOutSine);
        _coinSceneVirtualCamera.transform
            .DOMoveX(3.7f, time, false)
            .SetEase(Ease.InOutSine)
            .SetId(this)
            .SetRelative(true)
            .OnComplete(() => onComplete.Invoke());
    }

    /// <summary>
    /// Tips the rock 62 degrees relative to its current rotation over 2.5 s. On impact it sets the
    /// fade overlay to opaque black, the same call TransitionToLumiRoom1 uses to begin from black,
    /// so the next transition can fade out without fading in.
    /// </summary>
    private void SnowmanRockFallDown(string[] parameters, Action onComplete)
    {
        _audioManager.PlaySoundOneShot(_coinStatueFallSFX, 0.7f);
        _snowmanRock.transform
            .DORotate(new Vector3(0f, 0f, 62f), 2.5f)
            .SetEase(_snowmanRockFallAnimationCurve)
            .SetId(this)
            .SetRelative(true)
            .OnComplete(() =>
            {
                _audioManager.PlaySoundOneShot(_coinStatueSlasmsGroundSFX, 0.7f);
                _screenEffectsManager.SetFadeColor(Color.black);
                onComplete.Invoke();
            });
    }

    /// <summary>
    /// Like TransitionToLumiRoom1, but it fades in first, comes from the way-home scene and sets
    /// flipX to true instead of toggling it.
    /// </summary>
    private void TransitionToLumiRoom2(string[] parameters, Action onComplete)
    {
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f, () =>
        {
            _onTheWayHomeScene.gameObject.SetActive(false);
            _lumiRoomScene.gameObject.SetActive(true);
            lumiRoomDarkener.SetActive(false);
            _player.transform.position = _aboveBedPoint.position;
            _player.animationSystem.SetAnimationByName("sleep");
            _player.spriteRenderer.flipX = true;
            _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;

            float fadeOutTime = 2.0f;
            _screenEffectsManager.FadeOut(Color.black, fadeOutTime, 0f, onComplete);
        });
    }

    /// <summary>
    /// Has no fade-in of its own: it waits 1 s and swaps scenes under the black screen left by
    /// SnowmanRockFallDown, so it must run after that command.
    /// </summary>
    private void EatFoodTransition2(string[] parameters, Action onComplete)
    {
        DOTween.Sequence().AppendInterval(1f).AppendCallback(() =>
        {
            _coinCollectionScene.gameObject.SetActive(false);
            _foodScene.gameObject.SetActive(true);
            _player.transform.position = _foodSceneLumiSpawnPoint.position;
            _player.animationSystem.SetAnimationByName("sit");
            _ofelia.transform.position = _foodSceneOfeliaSpawnPoint.position;
            _ofelia.gameObject.SetActive(true);
            _ofelia.GetComponentInChildren<AnimationSystem>().SetAnimationByName("sit");
            foreach (var animator in _eatingPeopleAnimators)
            {
                animator.Play("sit");
            }
            // Snaps to the food scene's virtual camera so no camera blend from the coin scene is
            // visible after the fade.
            Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_foodScene.GetComponentInChildren<CinemachineVirtualCamera>());
            _screenEffectsManager.FadeOut(Color.black, 2f, 0f, () => onComplete.Invoke());
        });
    }

    /// <summary>
    /// Parameter 0 picks a thrower and target pair: 0 or any unlisted value throws from the player
    /// to diner 7. Cases 1 to 8 throw between fixed diners (for example 1 is diner 7 to 3, 5 is
    /// diner 9 to 11). Both points are raised 1 unit to head height.
    /// </summary>
    private void ThrowFood(string[] parameters, Action onComplete)
    {
        int personIndex = int.Parse(parameters[0]);

        Transform food = Instantiate(_foodToThrowPrefab);
        Vector3 personAtPos;
        Vector3 personThrownAtPos;
        int personThrownAtIndex;
        float throwY = 0.5f;

        switch (personIndex)
        {
            case 1:
                personAtPos = _eatingPeopleAnimators[7].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 3;
                personThrownAtPos = _eatingPeopleAnimators[3].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.65f;
                break;
            case 2:
                personAtPos = _eatingPeopleAnimators[3].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 8;
                personThrownAtPos = _eatingPeopleAnimators[8].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.75f;
                break;
            case 3:
                personAtPos = _eatingPeopleAnimators[6].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 1;
                personThrownAtPos = _eatingPeopleAnimators[1].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.75f;
                break;
            case 4:
                personAtPos = _eatingPeopleAnimators[0].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 4;
                personThrownAtPos = _eatingPeopleAnimators[4].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.75f;
                break;
            case 5:
                personAtPos = _eatingPeopleAnimators[9].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 11;
                personThrownAtPos = _eatingPeopleAnimators[11].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.5f;
                break;
            case 6:
                personAtPos = _eatingPeopleAnimators[4].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 10;
                personThrownAtPos = _eatingPeopleAnimators[10].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.75f;
                break;
            case 7:
                personAtPos = _eatingPeopleAnimators[10].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 5;
                personThrownAtPos = _eatingPeopleAnimators[5].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.75f;
                break;
            case 8:
                personAtPos = _eatingPeopleAnimators[2].transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 9;
                personThrownAtPos = _eatingPeopleAnimators[9].transform.position + new Vector3(0f, 1f, 0f);
                throwY = 0.75f;
                break;
            case 0:
            default:
                personAtPos = _player.transform.position + new Vector3(0f, 1f, 0f);
                personThrownAtIndex = 7;
                personThrownAtPos = _eatingPeopleAnimators[7].transform.position + new Vector3(0f, 1f, 0f);
                break;
        }

        food.position = personAtPos;
        // Rotates the food ±90° by throw direction: thrower at x 2 and target at x −1 gives 2 >
        // −1, so +90.
        food.eulerAngles = new Vector3(0f, 0f, (personAtPos.x > personThrownAtPos.x ? 1 : -1) * 90);
        _thrownFoods.Add(food.gameObject);

        _audioManager.PlaySoundOneShot(_throwFood, 0.5f);
        
        ShinobiUtility.JumpObjectInArc(food, personThrownAtPos, 0.5f, throwY, _foodThrowAnimationCurve, () =>
        {
            _audioManager.PlaySoundOneShot(_foodTakeOutFaceSFX, 0.5f);
            // On impact the target diner returns to "sit", the food is removed, and particles are
            // placed at the diner's x while keeping the prefab's own y and z.
            _eatingPeopleAnimators[personThrownAtIndex].Play("sit");
            Destroy(food.gameObject);
            var foodParticleSystem = Instantiate(_foodParticleSystemPrefab);
            foodParticleSystem.transform.position = new Vector3(_eatingPeopleAnimators[personThrownAtIndex].transform.position.x, foodParticleSystem.transform.position.y, foodParticleSystem.transform.position.z);
            // Null-conditional because _FoodWarLoop throws with no callback.
            onComplete?.Invoke();
        });
    }
    
    private void FoodWarLoop(string[] parameters)
    {
        StartCoroutine(_FoodWarLoop());
    }

    /// <summary>
    /// Fires throws 1 to 8 in turn with a random 0.25 to 0.5 s gap, so one round takes 2 to 4 s,
    /// and repeats until stopped. The flag is checked before each throw so a stop takes effect
    /// mid-round; food already thrown still lands.
    /// </summary>
    private IEnumerator _FoodWarLoop()
    {
        while (_shouldFoodWarLoop)
        {
            for (int i = 1; i < 9; i++)
            {
                if (!_shouldFoodWarLoop)
                {
                    break;
                }
                ThrowFood(new string[] { i.ToString() }, null);
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.25f, 0.5f));
            }
        }
    }

    private void GoHomeSceneLumiHug(string[] parameters, Action onComplete)
    {
        StartCoroutine(_GoHomeSceneLumiHug(onComplete));
    }

    /// <summary>
    /// Short version of _HugOfelia used on the way home: 0.25 s run, 1 s hug with _shortHugObject,
    /// same restore and back-off.
    /// </summary>
    private IEnumerator _GoHomeSceneLumiHug(Action onComplete)
    {
        yield return RunCharacterTo(_player.transform, _player.spriteRenderer, _ofelia.transform.position.x - 0.1f, false,0.25f, "Run", "stand", Ease.InOutSine);
        _player.spriteRenderer.gameObject.SetActive(false);
        _ofelia.GetComponentInChildren<SpriteRenderer>().gameObject.SetActive(false);
        _shortHugObject.SetActive(true);
        yield return new WaitForSeconds(1f);
        _player.spriteRenderer.gameObject.SetActive(true);
        _ofelia.GetComponentInChildren<SpriteRenderer>(true).gameObject.SetActive(true);
        _shortHugObject.SetActive(false);
        _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        yield return RunCharacterTo(_player.transform, _player.spriteRenderer, _ofelia.transform.position.x - 1.25f, false,0.5f, "Run", "stand", Ease.InSine);
        _player.spriteRenderer.flipX = !_player.spriteRenderer.flipX;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        onComplete.Invoke();
    }

    /// <summary>
    /// Parameter 0 goes through bool.Parse, so only "true" or "false" in any letter case are
    /// accepted. Zooming raises the pixel-perfect reference PPU from 64 to 256 (4×) and swaps which
    /// home virtual camera is active. Only zooming out snaps the camera; zoom-in callers snap
    /// themselves.
    /// </summary>
    private void LumiRoomCameraZoom(string[] parameters)
    {
        bool zoom = bool.Parse(parameters[0]);
        Camera.main.GetComponent<PixelPerfectCamera>().assetsPPU = zoom ? 256 : 64;
        homeFullVirtualCamera.gameObject.SetActive(!zoom);
        homeZoomVirtualCamera.gameObject.SetActive(zoom);

        if (!zoom)
        {
            Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(homeFullVirtualCamera);
        }
    }

    /// <summary>
    /// The animation system is looked up in Ofelia's children and used null-conditionally, so the
    /// jump still runs without one. She lands 2 units right of the player's out-of-bed point,
    /// facing flipped.
    /// </summary>
    private void OfeliaJumpOutOfBed(string[] parameters, Action onComplete)
    {
        AnimationSystem animSystem = _ofelia.GetComponentInChildren<AnimationSystem>();
        animSystem?.SetAnimationByName("jump");
        _audioManager.PlaySoundOneShot(_jumpSFX, 1f);
        ShinobiUtility.JumpObjectInArc(_ofelia, _outOfBedJumpPoint.position + new Vector3(2f, 0f, 0f), 3f, 1f, _jumpCurve,() =>
        {
            animSystem?.SetAnimationByName("stand");
            _audioManager.PlaySoundOneShot(_landSFX, 1f);
            _ofelia.GetComponentInChildren<SpriteRenderer>().flipX = true;
            onComplete.Invoke();
        });
    }

    private void FunnySound(string[] parameters)
    {
        _audioManager.PlaySoundOneShot(_funnySound, 1f);
    }

    /// <summary>
    /// Clears the coin-scene leftovers, namely Ofelia, the coin camera and the rock, while the
    /// screen is black and returns the player to sleep in the bed. Fade-out waits 1.5 s before
    /// starting, and the wake-up animation plays as the callback runs.
    /// </summary>
    private void TransitionToLumiRoom3(string[] parameters, Action onComplete)
    {
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f, () =>
        {
            _lumiRoomScene.gameObject.SetActive(true);
            _player.transform.position = _aboveBedPoint.position;
            _ofelia.gameObject.SetActive(false);
            _coinSceneVirtualCamera.gameObject.SetActive(false);
            _snowmanRock.gameObject.SetActive(false);
            lumiRoomDarkener.gameObject.SetActive(false);
            _player.animationSystem.SetAnimationByName("sleep");
            _player.spriteRenderer.flipX = true;
            _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
            float fadeOutTime = 2.0f;
            _screenEffectsManager.FadeOut(Color.black, fadeOutTime, 1.5f, () =>
            {
                _player.animationSystem.SetAnimationByName("wake up");
                onComplete.Invoke();
            });
        });
    }

    private void RepeatingLoops(string[] parameters, Action onComplete)
    {
        StartCoroutine(_RepeatingLoops(onComplete));
    }

    /// <summary>
    /// Shows the routine repeating faster and darker. Each of the 11 passes (i = 0 to 10) steps
    /// through the coin, food, way-home, dark room and lit room views, waiting waitTime after each.
    /// Total time is 2 s + 30.5 s for passes 0 to 4 + 6 s for passes 5 to 10 + 2 s at the end,
    /// which is 40.5 s.
    /// </summary>
    private IEnumerator _RepeatingLoops(Action onComplete)
    {
        int iteratons = 10;
        
        // FadeIn is started without a callback, so the following 2 s wait is what keeps the scene
        // swap hidden behind black.
        _screenEffectsManager.FadeIn(Color.black, 2f, 0f);
        yield return new WaitForSeconds(2f);
        // Reorders the table and room darkener so the darkener draws above the table while the
        // views are cycled.
        _centerTable.sortingOrder = 0;
        lumiRoomDarkener.GetComponent<SpriteRenderer>().sortingOrder = 1;
        // Places the player at coin point 0 and 6 units closer on z, then disables input and
        // animation control for the whole sequence.
        _player.transform.position = _coinSceneLumiPoints[0].position + new Vector3(0f, 0f, -6f);
        _player.canSetAnimations = false;
        _player.enabled = false;
        _player.animationSystem.SetAnimationByName("standEyeShadow");
        DirectionComponent playerDir = _player.GetComponentInChildren<DirectionComponent>();
        _screenEffectsManager.FadeOut(Color.black, 2f, 0f);
        
        _audioManager.ChangeMusic(_undergroundMusic, 0.4f, 5f, 0f);
        
        int fadeIterations = iteratons * 5;
        for (int i = 0; i <= iteratons; i++)
        {
            // Wait per view shrinks linearly to 0.2 s by pass 5: i = 0 gives 0.2 + 1.7 × 1 = 1.9
            // s, i = 2 gives 0.2 + 1.7 × 0.6 = 1.22 s, and i ≥ 5 gives 0.2 s.
            float waitTime = 0.2f + 1.7f * (1f - Mathf.Min(i / 5f, 1f));
            // Each pass covers five global steps, 5i to 5i + 4, so the darkener alpha climbs by
            // 1/51 per view. Pass 2, view 0 has step 10 and alpha 10/51 ≈ 0.196, reaching 54/51 on
            // the very last view.
            float fadeI = i * 5f;
            
            // Local functions capture playerDir and are redefined each pass; facing is set per
            // view because the way-home view walks the other way.
            void CloseEyeState()
            {
                _lumiRoomScene.gameObject.SetActive(false);
                _coinCollectionScene.gameObject.SetActive(true);
                playerDir.direction = new Vector2(1f, 0f);
            }

            void EatState()
            {
                _coinCollectionScene.gameObject.SetActive(false);
                _foodScene.gameObject.SetActive(true);
                playerDir.direction = new Vector2(1f, 0f);
                // Null skips creating another eating sound channel, restarting only the diners'
                // eating animations.
                PeopleStartEating(null);
            }

            void WalkState()
            {
                _foodScene.gameObject.SetActive(false);
                _onTheWayHomeScene.gameObject.SetActive(true);
                playerDir.direction = new Vector2(-1f, 0f);
            }

            CloseEyeState();
            _repeatingLoopsBackgroundDarkener.color = new Color(0f,0f,0f,fadeI / (fadeIterations+1));
            yield return new WaitForSeconds(waitTime);
            // Pitch is set after the wait from the same step value, so it trails the darkener by
            // one view. At step 10 it becomes 1 − 0.5 × 10/51 ≈ 0.902.
            _audioManager.musicPlayer.pitch = 1f - 0.5f * (fadeI / (fadeIterations+1));
            EatState();
            _repeatingLoopsBackgroundDarkener.color = new Color(0f,0f,0f,(fadeI+1f) / (fadeIterations+1));
            yield return new WaitForSeconds(waitTime);
            _audioManager.musicPlayer.pitch = 1f - 0.5f * ((fadeI+1f) / (fadeIterations+1));
            WalkState();
            _repeatingLoopsBackgroundDarkener.color = new Color(0f,0f,0f,(fadeI+2f) / (fadeIterations+1));
            yield return new WaitForSeconds(waitTime);
            _audioManager.musicPlayer.pitch = 1f - 0.5f * ((fadeI+2f) / (fadeIterations+1));
            _onTheWayHomeScene.gameObject.SetActive(false);
            _lumiRoomScene.gameObject.SetActive(true);
            lumiRoomDarkener.gameObject.SetActive(true);
            _repeatingLoopsBackgroundDarkener.color = new Color(0f,0f,0f,(fadeI+3f) / (fadeIterations+1));
            yield return new WaitForSeconds(waitTime);
            _audioManager.musicPlayer.pitch = 1f - 0.5f * ((fadeI+3f) / (fadeIterations+1));
            // On the last two passes (i = 9 and 10) the facing from the way-home view is kept
            // instead of turning right.
            if (i < iteratons - 1)
            {
                playerDir.direction = new Vector2(1f, 0f);
            }
            lumiRoomDarkener.gameObject.SetActive(false);
            _repeatingLoopsBackgroundDarkener.color = new Color(0f,0f,0f,(fadeI+4f) / (fadeIterations+1));
            yield return new WaitForSeconds(waitTime);
            _audioManager.musicPlayer.pitch = 1f - 0.5f * ((fadeI+4f) / (fadeIterations+1));
        }
        
        // Leaves the player facing left, fades the darkener to fully opaque in 0.5 s and gives 2 s
        // before completing.
        playerDir.direction = new Vector2(-1f, 0f);
        _repeatingLoopsBackgroundDarkener.DOFade(1f, 0.5f).SetId(this).SetEase(Ease.Linear);
        yield return new WaitForSeconds(2f);
        onComplete.Invoke();
    }

    private void DarkScenePan(string[] parameters, Action onComplete)
    {
        StartCoroutine(_DarkScenePan(onComplete));
    }

    /// <summary>
    /// Places Ofelia 6 units right of the player, fully transparent, then pans the dark-scene
    /// camera to world x 3 (absolute, not relative) over 2 s and fades her in over 1 s. SetLink
    /// ties each tween to a GameObject so destroying that object kills it.
    /// </summary>
    private IEnumerator _DarkScenePan(Action onComplete)
    {
        _ofelia.gameObject.SetActive(true);
        _ofelia.position = _player.transform.position + new Vector3(6f, 0f, 0f);
        _ofelia.GetComponentInChildren<SpriteRenderer>().flipX = false;
        _ofelia.GetComponentInChildren<SpriteRenderer>().color = new Color(1f,1f,1f,0f);
        _darkSceneVirtualCamera.gameObject.SetActive(true);
        yield return _darkSceneVirtualCamera.transform
            .DOMoveX(3f, 2f, false)
            .SetEase(Ease.InOutSine)
            .SetId(this)
            .SetLink(_darkSceneVirtualCamera.gameObject)
            .WaitForCompletion();
        yield return _ofelia.GetComponentInChildren<SpriteRenderer>()
            .DOFade(1f, 1f)
            .SetEase(Ease.InOutSine)
            .SetId(this)
            .SetLink(_ofelia.gameObject)
            .WaitForCompletion();
        onComplete.Invoke();
    }

    private void OfeliaWalksTowardsLumi(string[] parameters, Action onComplete)
    {
        StartCoroutine(_OfeliaWalksTowardsLumi(onComplete));
    }

    /// <summary>
    /// Moves Ofelia closer without a walk: she fades out over 1 s, waits 1 s, reappears 2 units
    /// right of the player at her own y and z, and fades back in over 1 s.
    /// </summary>
    private IEnumerator _OfeliaWalksTowardsLumi(Action onComplete)
    {
        yield return _ofelia.GetComponentInChildren<SpriteRenderer>()
            .DOFade(0f, 1f)
            .SetEase(Ease.InOutSine)
            .SetId(this)
            .SetLink(_ofelia.gameObject)
            .WaitForCompletion();
        yield return new WaitForSeconds(1f);
        _ofelia.transform.position = new Vector3(_player.transform.position.x + 2f, _ofelia.transform.position.y, _ofelia.transform.position.z);
        yield return _ofelia.GetComponentInChildren<SpriteRenderer>()
            .DOFade(1f, 1f)
            .SetEase(Ease.InOutSine)
            .SetId(this)
            .SetLink(_ofelia.gameObject)
            .WaitForCompletion();
        onComplete.Invoke();
    }

    private void FinishLumiOfeliaCutscene(string[] parameters, Action onComplete)
    {
        StartCoroutine(_FinishLumiOfeliaCutscene(onComplete));
    }

    /// <summary>
    /// Fades both player layers and Ofelia together over 1 s, awaiting only Ofelia's
    /// identical-length fade. It shows the closing text, then fades the screen to black.
    /// </summary>
    private IEnumerator _FinishLumiOfeliaCutscene(Action onComplete)
    {
        _player.spriteRenderer.DOFade(0f, 1f);
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().DOFade(0f, 1f);
        yield return _ofelia.GetComponentInChildren<SpriteRenderer>()
            .DOFade(0f, 1f)
            .WaitForCompletion();
        _audioManager.StopMusic(5f);
        _darkSceneText.SetActive(true);
        _repeatingLoopsBackgroundDarkener.gameObject.SetActive(false);
        yield return new WaitForSeconds(3f);
        _screenEffectsManager.FadeIn(Color.black,2f,0f);
        yield return new WaitForSeconds(2f);
        // Resets colour, and with it the alpha faded to 0 above, while the screen is black, and
        // restores the music pitch lowered by _RepeatingLoops. The player's original sprites are
        // not restored here; RestoreLumiSprites does that.
        _player.spriteRenderer.color = Color.white;
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().color = Color.white;
        _audioManager.musicPlayer.pitch = 1f;
        // Yarn callback first, then the public event.
        onComplete.Invoke();
        onCutsceneComplete.Invoke();
    }

    /// <summary>
    /// Tweens a character's x to position and returns a YieldInstruction for coroutines; callers
    /// outside coroutines ignore it. Facing comes from the start and end x: start 5 and target 2
    /// gives flipX true, and reverseDir inverts that. The run animation plays during the tween and
    /// animationOnComplete plays after it.
    /// </summary>
    private YieldInstruction RunCharacterTo(Transform character, SpriteRenderer mainSpriteRenderer, float position, bool reverseDir, float time, string animationName, string animationOnComplete, Ease runEase = Ease.InOutSine, Action onComplete = null)
    {
        var animSystem = character.GetComponent<AnimationSystem>();
        bool cPositionBeforeNewPosition = character.transform.position.x > position;
        if (reverseDir)
        {
            cPositionBeforeNewPosition = !cPositionBeforeNewPosition;
        }
        mainSpriteRenderer.flipX = cPositionBeforeNewPosition;
        // Child 0 of the player's sprite is always synced to the player's own renderer, whichever
        // character is passed in.
        _player.spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _player.spriteRenderer.flipX;
        
        var runTween = character.DOMoveX(position, time).SetEase(runEase).OnComplete(() =>
        {
            animSystem?.SetAnimationByName(animationOnComplete);
            onComplete?.Invoke();
        });
        animSystem?.SetAnimationByName(animationName);

        // For the player, input and animation control are turned off during the run and their
        // previous values restored afterwards. DOTween keeps one OnComplete callback, so this
        // second OnComplete replaces the first and has to repeat its animation and callback.
        PlayerInputController player = character.GetComponent<PlayerInputController>();
        if (player)
        {
            bool pCanSetAnimations = player.canSetAnimations;
            bool pEnabled = player.enabled;
            player.canSetAnimations = false;
            player.enabled = false;
            runTween.OnComplete(() =>
            {
                animSystem.SetAnimationByName(animationOnComplete);
                player.enabled = pEnabled;
                player.canSetAnimations = pCanSetAnimations;
                onComplete?.Invoke();
            });
            // Points the DirectionComponent the same way as the sprite: -1 when flipX was set,
            // otherwise 1.
            player.entity.properties.GetObjectOfType<DirectionComponent>().direction = new Vector2(cPositionBeforeNewPosition ? -1 : 1, 0);
        }

        return runTween.WaitForCompletion();
    }

    #endregion
}
