/*
 * Runs the vortex and boss-room cutscene steps as Yarn dialogue commands, registered once on the
 * parent Stage by Initialize. StartPreLaifuBattleCutscene_2 registers them and starts a dialogue
 * node, and the dialogue then calls each command in turn. Most commands take a completion callback
 * and call it only when their timed sequence ends, so the dialogue waits for them. The steps share
 * the player's physics state: cutscene steps make the rigidbody kinematic with zero velocity, and
 * StartLaifuBattle makes it dynamic again. They also swap which of the two scene roots is active
 * and force the camera to the matching virtual camera.
 */
using System;
using System.Collections;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class LaifuStage_Vortex : MonoBehaviour
{
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private ChangeBackgroundMusic _vortexBackgroundMusicCommand;
    [SerializeField] private SetSpawnPointCommand _vortexSpawnPoint;
    [SerializeField] private DialogueCharacter _laifu;
    [SerializeField] private Transform _laifuEntrance;
    public GameObject _sceneTransitionBeam;
    [SerializeField] private GameObject _vortexScene;
    [SerializeField] private GameObject _bossScene;
    [SerializeField] private CinemachineVirtualCamera _vortexVcam;
    /// <summary>
    /// Characters launched off-screen one after another in EveryoneLeaves, then deactivated.
    /// </summary>
    [SerializeField] private DialogueCharacter[] mountainDialogueCharacters;
    /// <summary>
    /// Sprite faded to near-opaque during the heart-power sequence and hidden again before the
    /// white flash.
    /// </summary>
    [SerializeField] private SpriteRenderer _blackner;

    [Header("Boss scene")]
    [SerializeField] private SetSpawnPointCommand _bossSpawnPoint;
    [SerializeField] private CinemachineVirtualCamera _bossDialogueVcam;
    [SerializeField] private CinemachineVirtualCamera _bossVcam;
    [SerializeField] private DialogueCharacter _laifuBoss;
    [SerializeField] private Transform _laifuBossPos;
    [SerializeField] private LaifuBossBattle _laifuBossBattle;

    [Header("SFX")]
    [SerializeField] private AudioClip _jumpDownSFX;
    [SerializeField] private AudioClip _fallSFX;
    [SerializeField] private AudioClip _teleportBeamSFX;
    [SerializeField] private AudioClip _awakenStarSFX;
    [SerializeField] private AudioClip _awakenStarFlashSFX;

    [Inject] private PlayerInputController _player;
    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private PlayerCommands _playerCommands;
    [Inject] private StoryModeManager _storyModeManager;
    [Inject] private AudioManager _audioManager;

    private bool _isInitialized = false;

    /// <summary>
    /// Whatever the inspector state, the stage always starts with the vortex root shown and the
    /// boss root hidden.
    /// </summary>
    void Awake()
    {
        _vortexScene.SetActive(true);
        _bossScene.SetActive(false);
    }

    public void Initialize()
    {
        // The guard means the commands are registered only on the first call.
        if (_isInitialized)
            return;

        var stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("VortexEnter", VortexEnter);
        stage.AddYarnCommand("EnterLaifuToVortex", EnterLaifuToVortex);
        stage.AddYarnCommand("LaifuBossRoomTransform", LaifuBossRoomTransform);
        stage.AddYarnCommand("StartLaifuBattle", StartLaifuBattle);
        stage.AddYarnCommand("TeleportBackToVortex", TeleportBackToVortex);
        stage.AddYarnCommand("EveryoneLeaves", EveryoneLeaves);
        stage.AddYarnCommand("EnterTheWorldAbove", EnterTheWorldAbove);
        // The Yarn name ends in "2" but maps to LumiAwakensHeartPower.
        stage.AddYarnCommand("LumiAwakensHeartPower2", LumiAwakensHeartPower);
        _isInitialized = true;
    }

    public void StartPreLaifuBattleCutscene_2()
    {
        // Registers the commands before the node runs, so the dialogue can call them.
        Initialize();
        _startDialogue.RunDialogueFromNode("PreLaifuFight_2");
    }

    void VortexEnter(Action complete)
    {
        gameObject.SetActive(true);
        PlacePlayerAtVortex();
        _vortexBackgroundMusicCommand.ChangeMusic();
        _screenEffectsManager.SetFadeColor(Color.black);
        // The completion callback goes to the fade, so the dialogue resumes only after the fade-in
        // from black ends.
        _screenEffectsManager.FadeOut(Color.black, 1f, 1f, ()=> { complete(); });
    }

    void PlacePlayerAtVortex()
    {
        _vortexSpawnPoint.PlacePlayerAtSpawn();
        _vortexSpawnPoint.SetSpawnPoint();
        // A kinematic body with zero velocity stops physics from moving the player during the
        // cutscene.
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;
        _player.animationSystem.SetAnimationByName("standSerious");
        _player.characterMovementController.ForceInputDirectionNone();
    }

    void EnterLaifuToVortex(Action complete)
    {
        // Moves only the Y coordinate to the entrance height in 0.75 s at constant speed. SetLink
        // ties the tween's life to Laifu's object, and the screen shakes on arrival before the
        // dialogue continues.
        _laifu.transform.DOMoveY(_laifuEntrance.position.y, 0.75f).SetEase(Ease.Linear).SetLink(_laifu.gameObject).OnComplete(() =>
        {
            Camera.main.GetComponent<CameraController>().ShakeScreen();
            complete();
        });
    }

    public IEnumerator LaifuBossRoomTransform(Action complete)
    {
        _sceneTransitionBeam.gameObject.SetActive(true);
        _audioManager.StopMusic(1f);
        _audioManager.PlaySoundOneShot(_teleportBeamSFX);
        // After the beam appears and the music starts a 1 s fade-out, the scene swap waits half a
        // second.
        yield return new WaitForSeconds(0.5f);

        // Freezes the player before the vortex root is hidden, then moves it to the boss spawn,
        // which is recorded first as the respawn point.
        PlacePlayerAtVortex();
        _sceneTransitionBeam.transform.localPosition = Vector3.zero;
        _vortexScene.SetActive(false);
        _bossScene.SetActive(true);
        _bossSpawnPoint.SetSpawnPoint();
        _bossSpawnPoint.PlacePlayerAtSpawn();
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_bossDialogueVcam);
        // Holds 1 s on the boss dialogue camera before handing control back to the dialogue.
        yield return new WaitForSeconds(1f);
        complete();
    }

    void StartLaifuBattle()
    {
        // Undoes the kinematic freeze from the cutscene steps so the player can move under physics
        // in the fight.
        _player.rigidbody.isKinematic = false;
        _laifuBossBattle.StartBossBattle("LaifuBossRoot");
    }

    IEnumerator TeleportBackToVortex(Action complete)
    {
        // Toggling the beam off and on before playing its "Teleport beam" state puts the beam
        // through a fresh disable/enable cycle.
        _sceneTransitionBeam.gameObject.SetActive(false);
        _sceneTransitionBeam.gameObject.SetActive(true);
        _sceneTransitionBeam.GetComponent<Animator>().StopPlayback();
        _sceneTransitionBeam.GetComponent<Animator>().Play("Teleport beam");
        _audioManager.PlaySoundOneShot(_teleportBeamSFX, 0.7f);

        yield return new WaitForSeconds(0.5f);

        _bossScene.SetActive(false);
        _vortexScene.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_vortexVcam);
        _vortexBackgroundMusicCommand.ChangeMusicWithCrossfade(1f);
        // Snaps Laifu straight to the entrance point rather than replaying the descent tween.
        _laifu.transform.position = _laifuEntrance.position;
        _vortexSpawnPoint.PlacePlayerAtSpawn();
        _player.rigidbody.isKinematic = true;
        _player.rigidbody.velocity = Vector2.zero;
        _player.inputEnabled = false;
        // Waits one frame after the swap and freeze before forcing the stand animation.
        yield return null;
        _player.animationSystem.ForceSetAnimation("standSerious");
        yield return new WaitForSeconds(1f);
        // After a further 1 s, input switches to the UI map and the dialogue continues.
        _playerCommands.SetPlayerInputMap("UI");
        complete();
    }

    IEnumerator EveryoneLeaves(Action complete)
    {
        bool shouldPlaySFX = true;
        _audioManager.PlaySoundOneShot(_fallSFX);
        foreach (var character in mountainDialogueCharacters)
        {
            // Launches are staggered 0.075 s apart. With four characters, the last one leaves
            // about 0.3 s after the first.
            yield return new WaitForSeconds(0.075f);
            var rb = character.GetComponent<Rigidbody2D>();
            if (rb == null)
            {
                // A character without a Rigidbody2D gets one added so it can be launched.
                rb = character.gameObject.AddComponent<Rigidbody2D>();
            }
            rb.isKinematic = false;
            rb.freezeRotation = false;
            // Side is judged by local X. A character at x = 2 is pushed (550, 500), and one at x =
            // 0 or less is pushed (-550, 500).
            bool characterMovesRight = (character.transform.localPosition.x > 0);
            rb.AddForce(new Vector2((characterMovesRight ? 1 : -1) * 550, 500));
            if (shouldPlaySFX)
            {
                _audioManager.PlaySoundOneShot(_jumpDownSFX);
            }
            // Alternating the flag plays the jump sound for the 1st, 3rd, 5th and later
            // odd-numbered characters only.
            shouldPlaySFX = !shouldPlaySFX;
        }
        // The dialogue is released right after the last launch. The coroutine keeps running and
        // hides every character 4 s later.
        complete();
        
        yield return new WaitForSeconds(4f);
        foreach (var laifuDaughter in mountainDialogueCharacters)
        {
            laifuDaughter.gameObject.SetActive(false);
        }
    }

    void EnterTheWorldAbove()
    {
        var data = new StoryModeManager.StoryModeData()
        {
            entryIndex = 0,
            stageIndex = 9,
            stopMusicOnLoad = true,
            sessionEntryIndex = 0,
            numberOfPlayers = 1,
        };
        // Loads another story stage for one player, with the music stopped on load, then stops the
        // running dialogue.
        _storyModeManager.LoadStage(data);
        _startDialogue.dialogueRunner.Stop();
    }

    /// <summary>
    /// Yarn-facing wrapper: the parameters are ignored and the coroutine calls onComplete when it
    /// ends.
    /// </summary>
    public void LumiAwakensHeartPower(string[] parameters, Action onComplete)
    {
        StartCoroutine(_LumiAwakensHeartPower(onComplete));
    }

    public IEnumerator _LumiAwakensHeartPower(Action onComplete)
    {
        var shadowStarAbility = _player.entity.properties.GetObjectOfType<ShadowStarAbility>();
        _audioManager.PlaySoundOneShot(_awakenStarSFX, 0.7f);
        _blackner.gameObject.SetActive(true);
        // Darkens to 0.95 alpha over 3 s and holds 1 s more before the star ability is enabled.
        yield return _blackner.DOFade(0.95f, 3f).SetLink(_blackner.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(1f);
        _playerCommands.EnableStarAbility();
        _screenEffectsManager.SetFadeColor(Color.white);
        _blackner.gameObject.SetActive(false);
        _audioManager.PlaySoundOneShot(_awakenStarFlashSFX, 0.7f);
        _player.animationSystem.SetAnimationByName("standSerious");
        // Swaps the darkening for a 3 s white fade-out. The 3 s wait after it means onComplete
        // comes about 7 s after the start.
        _screenEffectsManager.FadeOut(Color.white, 3f);
        yield return new WaitForSeconds(3f);
        onComplete();
    }
}
