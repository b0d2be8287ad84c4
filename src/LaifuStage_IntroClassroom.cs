/*
 * Scripts the intro classroom scene through Yarn commands that Initialize registers on the parent
 * Stage. Each command either acts at once or takes an onComplete callback. The callback is invoked
 * only when its tween, hop or wait has finished, so the dialogue pauses until the action ends. The
 * commands drive the player's wake-up animation, the mastermind leaving and appearing on the
 * monitor, Laifu's reactions, a credits gag and music changes through the injected AudioManager.
 * ShinobiZoom and ClassroomCamera work as a pair, sharing the saved blend time and the camera
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class LaifuStage_IntroClassroom : MonoBehaviour
{
    [SerializeField] private GameObject _door;
    [SerializeField] private GameObject _mistermind;
    [SerializeField] private Transform _screenImage;
    [SerializeField] private SpriteRenderer _laifuExlamationMark;
    [SerializeField] private Transform _laifu;
    [SerializeField] private SpriteRenderer _laifuSpriteRenderer;
    [SerializeField] private CinemachineVirtualCamera _shinobiCamera;
    [SerializeField] private CinemachineVirtualCamera _classCamera;
    

    [SerializeField] private GameObject _creditsScreen;
    [SerializeField] private GameObject _creditsScreenMoveableObject;
    [Header("SFX")]
    [SerializeField] private AudioClip surpriseCreditsMusic;
    [SerializeField] private AudioClip explamationMarkSFX;
    [SerializeField] private AudioClip jumpSFX;
    [SerializeField] private AudioClip landSFX;
    [SerializeField] private AudioClip screenOpenCloseSFX;
    [SerializeField] private AudioClip laifuJumpSFX;
    [SerializeField] private AudioClip _classMusic;
    [SerializeField] private AudioClip _mastermindAppearsMusic;
    
    [SerializeField] private PlaySoundMonoCommand _orchestraHitSFX;

    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private PlayerInputController _player;
    [Inject] private AudioManager _audioManager;
    [Inject] private DialogueRunner _dialogueRunner;
    /// <summary>
    /// The cast assumes the runner's dialogue UI is a YarnDialogueUIRouter; otherwise Hide and Show
    /// calls in ThankYouForPlaying throw.
    /// </summary>
    public YarnDialogueUIRouter dialogueUI => (YarnDialogueUIRouter)_dialogueRunner.dialogueUI;

    /// <summary>
    /// Holds the brain's default blend time saved by ShinobiZoom so ClassroomCamera can restore it;
    /// it stays 0 until ShinobiZoom has run.
    /// </summary>
    private float _originalBlend;

    public void Initialize()
    {
        Stage mystage = GetComponentInParent<Stage>();
        mystage.AddYarnCommand("IntroRoomStart", IntroRoomStart);
        mystage.AddYarnCommand("MistermindLeavesClassRoom", MistermindLeavesClassRoom);
        mystage.AddYarnCommand("MasterMindAppearsOnScreen", MasterMindAppearsOnScreen);
        mystage.AddYarnCommand("MonitorTurnsOff", MonitorTurnsOff);
        mystage.AddYarnCommand("LaifuExlamationMark", LaifuExlamationMark);
        mystage.AddYarnCommand("LaifuJumpsInPlace", LaifuJumpsInPlace);
        mystage.AddYarnCommand("LaifuFadeOut", LaifuFadeOut);
        mystage.AddYarnCommand("ShinobiZoom", ShinobiZoom);
        mystage.AddYarnCommand("ClassroomCamera", ClassroomCamera);
        mystage.AddYarnCommand("ThankYouForPlaying", ThankYouForPlaying);
        
        mystage.AddYarnCommand("PlayClassroomMusic", ()=>
        {
            _audioManager.ChangeMusic(_classMusic,.7f);
        });
    }
    
    public IEnumerator IntroRoomStart(string[] parameters, Action onComplete)
    {
        // Player physics and animation control are switched off for the scripted wake-up and
        // switched back on just before onComplete.
        _player.TogglePlayerPhysicsAndAnimation(false);
        _screenEffectsManager.SetFadeColor(Color.black);
        yield return _screenEffectsManager.FadeOut(Color.black, 2, 2).WaitForCompletion();

        _player.animationSystem.SetAnimationByName("getUpFromFaceplant");
        yield return new WaitForSeconds(3f);
        _player.animationSystem.SetAnimationByName("spin");
        _audioManager.PlaySoundOneShot(jumpSFX, 0.7f);
        
        // Jumping to the player's own position with height 2 and one jump over 1 s makes a hop in
        // place. The coroutine waits for it to land before the landing pose and sound.
        yield return _player.transform.DOJump(_player.transform.position, 2f, 1, 1f).SetEase(Ease.Linear)
            .SetLink(_player.gameObject).WaitForCompletion();
        _player.animationSystem.SetAnimationByName("standSerious");
        _audioManager.PlaySoundOneShot(landSFX, 0.7f);

        yield return null;
        
        // Making standSerious the idle animation keeps that pose once normal animation control
        // resumes, in place of the previous idle.
        _player.characterRenderer.idleAnimationName = "standSerious";

        _player.TogglePlayerPhysicsAndAnimation(true);

        onComplete();
    }
    
    IEnumerator ThankYouForPlaying( Action onComplete)
    {
        _creditsScreen.gameObject.SetActive(true);
        // The credits only scroll for 2 s before the screen is hidden again, and during that time
        // the dialogue UI is hidden too.
        _creditsScreenMoveableObject.GetComponent<CreditsScreen>().SurpriseCredditsScrollUp();
        
        dialogueUI.Hide();
        
        _audioManager.ChangeMusic(surpriseCreditsMusic, .7f);
        yield return new WaitForSeconds(2f);
        _audioManager.StopMusic();
        // The credits music is stopped and replaced by the mastermind theme, so the scene
        // continues as if the credits were a fake ending.
        PlayMastermindMusic();
        dialogueUI.Show();
        
        _creditsScreen.gameObject.SetActive(false);
        onComplete();
    }

    void PlayMastermindMusic()
    {
        _audioManager.ChangeMusic(_mastermindAppearsMusic, .3f);
    }

    

    public void MistermindLeavesClassRoom(string[] parameters, Action onComplete)
    {
        _audioManager.StopMusic(.5f);

        // Mistermind hops toward the door's x position. Once there, its collider and sprite are
        // disabled, which hides it and stops interaction while its object stays active.
        ShinobiUtility.HopWalkSpeedBased(_mistermind.transform, _mistermind.GetComponentInChildren<SpriteRenderer>(),
            _door.transform.position.x, false, 5, .25f, Ease.Linear, () =>
            {
                _mistermind.GetComponentInChildren<Collider2D>().enabled = false;
                _mistermind.GetComponentInChildren<SpriteRenderer>().enabled = false;
                onComplete();
            });
    }
    

    public void MasterMindAppearsOnScreen(string[] parameters, Action onComplete)
    {
        _audioManager.StopMusic(.5f);
        _audioManager.PlaySoundOneShot(screenOpenCloseSFX, 0.7f);
        _screenImage.gameObject.SetActive(true);

        // The monitor opens by scaling its image from flat to full height over 0.5 s;
        // MonitorTurnsOff scales it back to 0, so the two commands pair up.
        _screenImage.DOScaleY(1, 0.5f).SetLink(_screenImage.gameObject).OnComplete(() =>
        {
            // The mastermind music starts only once the screen is fully open, after the earlier
            // music has faded out over 0.5 s.
            PlayMastermindMusic();
            onComplete();
        });
    }

    public void MonitorTurnsOff(string[] parameters, Action onComplete) 
    {
        _audioManager.StopMusic(.5f);
        _audioManager.PlaySoundOneShot(screenOpenCloseSFX, 0.7f);

        _screenImage.DOScaleY(0, 0.5f).SetLink(_screenImage.gameObject).OnComplete(() =>
        {
            onComplete();
        });
    }

    public void LaifuExlamationMark(string[] parameters, Action onComplete)
    {
        StartCoroutine(_LaifuExlamationMark(onComplete));
    }

    /// <summary>
    /// The mark blinks on and off twice, 0.2 s per step, so the dialogue resumes after 0.6 s.
    /// </summary>
    public IEnumerator _LaifuExlamationMark(Action onComplete)
    {
        _audioManager.PlaySoundOneShot(explamationMarkSFX, 0.7f);
        _laifuExlamationMark.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.2f);
        _laifuExlamationMark.gameObject.SetActive(false);
        yield return new WaitForSeconds(0.2f);
        _laifuExlamationMark.gameObject.SetActive(true);
        yield return new WaitForSeconds(0.2f);
        _laifuExlamationMark.gameObject.SetActive(false);

        onComplete();
    }

    public void LaifuJumpsInPlace(string[] parameters, Action onComplete)
    {
        Sequence jumpSequence = DOTween.Sequence();
        jumpSequence.SetLink(_laifu.gameObject);
        // Both jumps target the position read while the sequence is built, so Laifu lands where
        // she started. The first jump is 1.5 high over 0.4 s and the second 1 high over 0.25 s,
        // each with its own jump sound. That gives 0.65 s before the callback.
        jumpSequence.Append(_laifu.transform
            .DOJump(_laifu.transform.position, 1.5f, 1, .4f)
            .SetEase(Ease.Linear).OnStart(() => { _audioManager.PlaySoundOneShot(laifuJumpSFX, 0.7f); })).SetLink(_laifu.gameObject);
        jumpSequence.Append(_laifu.transform
            .DOJump(_laifu.transform.position, 1, 1, .25f)
            .SetEase(Ease.Linear).OnStart(() => { _audioManager.PlaySoundOneShot(laifuJumpSFX, 0.7f); })).SetLink(_laifu.gameObject);
        jumpSequence.AppendCallback(() => onComplete());
    }

    public IEnumerator LaifuFadeOut(string[] parameters, Action onComplete)
    {
        // The wait matches the 0.5 s fade so the dialogue continues only once Laifu has faded.
        _laifu.GetComponent<DialogueCharacter>().characterAnimationSystem.Fadeout(.5f);
        yield return new WaitForSeconds(.5f);
        onComplete();
    }


    /// <summary>
    /// Pitch rises by 0.1 on every ShinobiZoom, so the first orchestra hit plays at 1.0 and the
    /// second at 1.1; it is never reset.
    /// </summary>
    float shinobiZoomPitch = .9f;
    void ShinobiZoom()
    {
        shinobiZoomPitch += .1f;
        _orchestraHitSFX.CreateChannel();
        _orchestraHitSFX.SetChannelPitch(shinobiZoomPitch);
        
        _shinobiCamera.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().TogglePixelPerfect(false);
        // The default blend time is zeroed so the cut to the shinobi camera is instant. Setting
        // the orthographic size directly makes the main camera match that lens at once while
        // pixel-perfect is off.
        _originalBlend = Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time;
        Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = 0;
        Camera.main.orthographicSize = _shinobiCamera.m_Lens.OrthographicSize;
        _audioManager.PauseMusic();

    }
    
    IEnumerator ClassroomCamera()
    {
        _audioManager.ResumeMusic();
        _shinobiCamera.gameObject.SetActive(false);
        Camera.main.GetComponent<CameraController>().TogglePixelPerfect(true);
        Camera.main.orthographicSize = _classCamera.m_Lens.OrthographicSize;
        // Waiting one frame lets the switch back to the classroom camera happen while the blend
        // time is still 0; only then is the saved blend time restored.
        yield return null;

        Camera.main.GetComponent<CinemachineBrain>().m_DefaultBlend.m_Time = _originalBlend;
    }
}
