/*
 * Registers and runs the dialogue-command handlers for the star tutorial room. These cover screen
 * darkening and white flashes around the star power awakening, Laifu fading in and out, starting
 * the first hero battle, and opening the village exit once the hero faints. Each handler is
 * registered in Initialize under a command name. The handlers that take an onComplete callback run
 * their timeline in a coroutine on this MonoBehaviour and call onComplete only at its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Tilemaps;
using Yarn.Unity;
using Zenject;

public class LaifuStage_StarTutorialRoom : MonoBehaviour
{
    // ---------------------- Serialized Fields ---------------------- //
    [SerializeField] private SpriteRenderer _blackner;
    [SerializeField] private DialogueCharacter _laifu;
    [SerializeField] private DialogueCharacter _laifuNearSukasa;
    [SerializeField] private PlayerCommands _playerCommands;
    [SerializeField] private HeroBossBattle _heroBattle1;
    [SerializeField] private CinemachineVirtualCamera _heroFightVCam;
    [SerializeField] private Tilemap _tilemap;

    [Header("SFX")]
    [SerializeField] private AudioClip _awakenStarSFX;
    [SerializeField] private AudioClip _awakenStarFlashSFX;
    [SerializeField] private PlaySoundMonoCommand _stagadishSFX;

    [Inject] private PlayerInputController _player;
    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private AudioManager _audioManager;

    // ---------------------- Methods ---------------------- //
    public void Initialize()
    {
        // Looks up the Stage on this object or one of its parents, so this component must sit
        // under a Stage. Initialize has to run before any of these command names are used.
        var stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("LumiAwakensHeartPower", LumiAwakensHeartPower);
        stage.AddYarnCommand("StarTutorial", StarTutorial);
        stage.AddYarnCommand("StarTutorial_LaifuFadeIn", StarTutorial_LaifuFadeIn);
        stage.AddYarnCommand("StarTutorial_LaifuFadeOut", StarTutorial_LaifuFadeOut);
        stage.AddYarnCommand("StartHero1Battle", StartHero1Battle);
        stage.AddYarnCommand("HeroFaints", HeroFaints);
        stage.AddYarnCommand("SukasaLaifuFadeIn", SukasaLaifuFadeIn);
        stage.AddYarnCommand("PlayStagadish", () => { _stagadishSFX.PlaySound(); });
    }

    public void LumiAwakensHeartPower(string[] parameters, Action onComplete)
    {
        StartCoroutine(_LumiAwakensHeartPower(onComplete));
    }

    /// <summary>
    /// Timeline is about 7 seconds: a 3 s darken, a 1 s hold, a white flash that fades out over 3
    /// s, then onComplete.
    /// </summary>
    public IEnumerator _LumiAwakensHeartPower(Action onComplete)
    {
        _player.entity.properties.GetObjectOfType<ShadowStarAbility>();

        _audioManager.PlaySoundOneShot(_awakenStarSFX, 0.7f);
        _audioManager.StopMusic(2.5f);
        _blackner.gameObject.SetActive(true);
        // DOFade tweens alpha from its current value up to 0.95. SetLink ties the tween to the
        // blackner's GameObject, and WaitForCompletion holds the coroutine until the tween ends.
        yield return _blackner.DOFade(0.95f, 3).SetLink(_blackner.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(1f);
        // The star ability is enabled while the screen is still dark, so the player has it by the
        // time the flash fades out.
        _playerCommands.EnableStarAbility();
        _screenEffectsManager.SetFadeColor(Color.white);
        _blackner.gameObject.SetActive(false);
        _audioManager.PlaySoundOneShot(_awakenStarFlashSFX, 0.7f);
        _player.animationSystem.SetAnimationByName("standSerious");
        _screenEffectsManager.FadeOut(Color.white, 3f, 0f);
        // This wait matches the 3-second white fade-out, so onComplete fires only once the screen
        // is clear.
        yield return new WaitForSeconds(3f);
        onComplete();
    }

    public void StarTutorial(string[] parameters, Action onComplete)
    {
        StartCoroutine(_StarTutorial(onComplete));
    }

    public IEnumerator _StarTutorial(Action onComplete)
    {
        _blackner.gameObject.SetActive(true);
        // Alpha is reset to fully transparent so the 3-second DOFade always starts from 0,
        // whatever a previous sequence left behind.
        _blackner.color = new Color(0, 0, 0, 0);
        _audioManager.PlaySoundOneShot(_awakenStarSFX, 0.7f);
        _audioManager.StopMusic(2.5f);
        yield return _blackner.DOFade(0.95f, 3).SetLink(_blackner.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(1f);
        // Unlike _LumiAwakensHeartPower, this variant grants no ability and uses a shorter
        // 1-second flash.
        _screenEffectsManager.SetFadeColor(Color.white);
        _blackner.gameObject.SetActive(false);
        _player.animationSystem.SetAnimationByName("standSerious");
        _audioManager.PlaySoundOneShot(_awakenStarFlashSFX, 0.7f);
        _screenEffectsManager.FadeOut(Color.white, 1f, 0f);
        yield return new WaitForSeconds(1f);
        onComplete();
    }

    public IEnumerator StarTutorial_LaifuFadeIn(string[] parameters, Action onComplete)
    {
        // The object is activated before the fade, or the animation system would not play. The 0.3
        // s wait matches the fade length.
        _laifu.gameObject.SetActive(true);
        _laifu.SetCharacterAnimation("surprised", false);
        _laifu.characterAnimationSystem.Fadein(0.3f);
        yield return new WaitForSeconds(0.3f);
        onComplete();
    }

    public IEnumerator StarTutorial_LaifuFadeOut(string[] parameters, Action onComplete)
    {
        _laifu.characterAnimationSystem.Fadeout(0.3f);
        yield return new WaitForSeconds(0.3f);
        // Deactivation waits until the 0.3 s fade-out has played. Doing it earlier would cut Laifu
        // off instantly.
        _laifu.gameObject.SetActive(false);
        onComplete();
    }

    public void StartHero1Battle(string[] parameters)
    {
        _heroBattle1.StartBattle();
    }

    public void HeroFaints(string[] parameters)
    {
        // Turns off the battle camera so the view leaves the fight framing.
        _heroFightVCam.gameObject.SetActive(false);
        OpenVilalgeExit();
    }

    public void OpenVilalgeExit()
    {
        // Setting a tile to null removes it from the tilemap. Clearing these two adjacent cells in
        // the same row lets the player pass through that spot.
        _tilemap.SetTile(new Vector3Int(176, 69, 0), null);
        _tilemap.SetTile(new Vector3Int(177, 69, 0), null);
    }

    public void SukasaLaifuFadeIn()
    {
        _laifuNearSukasa.characterAnimationSystem.Fadein(0.5f);
    }
}
