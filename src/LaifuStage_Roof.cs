/*
 * Scripts the rooftop cutscene through four Yarn commands that Initialize registers on the parent
 * Stage, so Initialize must run before dialogue reaches them. Laifu fades in, then one or several
 * minions fly in while a looping sound plays. The first minion dives at the player, explodes and
 * knocks the player back. The player then runs to the cave entrance, which turns evil before a
 * room transition. _disigmaChannel is shared: DisigmaMinionAppear creates it and the attack and
 * lair steps fade and destroy it, so Appear must come first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Zenject;
using Cinemachine;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Class that handles events on the rooftop of the phones building.
/// </summary>
public class LaifuStage_Roof : MonoBehaviour
{
    [SerializeField]
    private DialogueCharacter _laifu;
    [SerializeField]
    private float _delayPerMinion = 0.2f;
    /// <summary>
    /// Index 0 is the minion that enters alone in mode 0 and later attacks; the others enter
    /// together. _minionEnterPoints is indexed in parallel, so it needs at least as many entries.
    /// </summary>
    [SerializeField]
    private GameObject[] _disigmaMinions;
    [SerializeField]
    private GameObject _disigmaExplosionPrefab;
    [SerializeField]
    private RoomPortal _caveEntrancePortal;
    [SerializeField]
    private Transform[] _minionEnterPoints;
    [SerializeField]
    private CinemachineVirtualCamera _cutsceneCamera;
    [SerializeField]
    private CinemachineVirtualCamera _entranceVCam;
    [SerializeField]
    private Animator _entranceAnimator;
    [Header("SFX")]
    [SerializeField]
    private AudioClip _disigmaMinionAppearsSFX;
    [SerializeField]
    private AudioClip _disigmaMinionAttacksSFX;
    [SerializeField]
    private AudioClip _disigmaExplosionSFX;
    [SerializeField]
    private AudioClip _caveFaceChangeSFX;
    
    [Inject]
    private PlayerInputController _player;
    [Inject]
    private AudioManager _audioManager;
    private SpriteRenderer _laifuRenderer;
    private AudioManager.Channel _disigmaChannel;

    public void Initialize()
    {
        Stage stage = GetComponentInParent<Stage>();

        stage.AddYarnCommand("RoofLaifuAppear", RoofLaifuAppear);
        stage.AddYarnCommand("EnterVillainsLair", EnterVillainsLair);
        stage.AddYarnCommand("DisigmaMinionAppear", DisigmaMinionAppear);
        stage.AddYarnCommand("DisigmaMinionAttack", DisigmaMinionAttack);

        _laifuRenderer = _laifu.GetComponentInChildren<SpriteRenderer>();
    }

    private void RoofLaifuAppear()
    {
        _laifu.gameObject.SetActive(true);
        // Starts fully transparent so the fade rises from zero alpha.
        _laifuRenderer.color = new Color(1, 1, 1, 0);
        _laifuRenderer.DOFade(1, 0.5f).SetLink(_laifuRenderer.gameObject);
        _player.TogglePlayerPhysicsAndAnimation(false);
        _player.animationSystem.SetAnimationByName("standSerious");
    }

    private IEnumerator DisigmaMinionAppear(string[] param, System.Action complete)
    {
        // Mode comes from the first command argument; int.Parse throws on missing or non-numeric
        // text.
        int mode = int.Parse(param[0]);

        _disigmaChannel = _audioManager.CreateNewChannel(_disigmaMinionAppearsSFX, true, true);
        _disigmaChannel.audioSource.loop = true;
        // The loop starts silent so FadeVolume can bring it up instead of starting at full volume.
        _disigmaChannel.UpdateCurrentVolume(0);
        _disigmaChannel.FadeVolume(0.7f, 1, null);

        if (mode == 0)
        {
            MoveMinionToPoint(0);
            yield return new WaitForSeconds(1);
            complete();
        }
        else
        {
            // Staggers minions 1 onward; with four minions and 0.2 s, the delays are 0, 0.2 and
            // 0.4 and the wait is 0.8 s before completing.
            for (int i = 1; i < _disigmaMinions.Length; i++)
            {
                MoveMinionToPoint(i, _delayPerMinion * (i - 1));
            }
            yield return new WaitForSeconds(_delayPerMinion * _disigmaMinions.Length);
            complete();
        }

        void MoveMinionToPoint(int index, float delay = 0)
        {
            var minion = _disigmaMinions[index];
            minion.SetActive(true);
            minion.transform.DOMove(_minionEnterPoints[index].position, 0.75f).SetEase(Ease.OutSine).SetLink(minion).SetDelay(delay);
        }
    }

    /// <summary>
    /// Minion 0 rotates and dives at the player's position as it is when the dive starts; on
    /// arrival it explodes and is destroyed. After 0.5625 s (0.75 × 0.75) the player spins and
    /// jumps 3 units left.
    /// </summary>
    private IEnumerator DisigmaMinionAttack(System.Action complete)
    {
        var attackTime = 0.75f;
        _disigmaChannel.FadeVolumeAndDestroy(0, attackTime);
        _audioManager.PlaySoundOneShot(_disigmaMinionAttacksSFX);
        var minion = _disigmaMinions[0].gameObject;
        minion.transform.DORotate(new Vector3(0, 0, 108), attackTime * .75f).SetEase(Ease.InOutSine).SetLink(minion);
        yield return minion.transform.DOMove(_player.transform.position, attackTime).SetEase(Ease.InSine).SetLink(minion).OnComplete(() =>
        {
            _audioManager.PlaySoundOneShot(_disigmaExplosionSFX);
            Instantiate(_disigmaExplosionPrefab).transform.position = minion.transform.position;
            Destroy(minion);
        });

        yield return new WaitForSeconds(attackTime * 0.75f);
        _player.TogglePlayerPhysicsAndAnimation(false);
        _player.animationSystem.SetAnimationByName("spin");
        yield return _player.transform.DOJump(_player.transform.position - new Vector3(3, 0), 3, 1, 0.75f).SetLink(_player.gameObject).SetEase(Ease.Linear).WaitForCompletion();
        // The dialogue resumes before the "surprised" pose is set.
        complete();
        _player.animationSystem.SetAnimationByName("surprised");
    }
    
    private IEnumerator EnterVillainsLair(System.Action onComplete)
    {
        // fade out dialogue
        foreach (var item in _laifu.characterAnimationSystem.spriteRenderers)
        {
            item.DOFade(0, 0.5f).SetLink(item.gameObject);
        }

        _cutsceneCamera.gameObject.SetActive(false);
        _player.characterMovementController.enabled = false;
        _player.characterRenderer.canSetAnimations = false;
        _player.animationSystem.SetAnimationByName("runSerious");
        _player.rigidbody.isKinematic = true;
        _disigmaChannel.FadeVolumeAndDestroy(0, 3);
        // SetSpeedBased makes 8.25 a speed in units per second, not a duration: 16.5 units away
        // takes 2 s.
        yield return _player.transform.DOMoveX(_caveEntrancePortal.transform.position.x, 8.25f).SetEase(Ease.Linear).SetSpeedBased(true).SetLink(_player.gameObject).WaitForCompletion();
        yield return new WaitForSeconds(1);

        _entranceVCam.gameObject.SetActive(true);
        // Pixel-perfect is off while the entrance camera is active and turned back on after the
        // transition.
        Camera.main.GetComponent<CameraController>().TogglePixelPerfect(false);

        yield return new WaitForSeconds(2f);
        _audioManager.PlaySoundOneShot(_caveFaceChangeSFX, 0.7f);
        _entranceAnimator.Play("evil");

        yield return new WaitForSeconds(1.5f);

        _laifu.gameObject.SetActive(false);
        _player.inputEnabled = false;
        _caveEntrancePortal.StartRoomTransition(null, () =>
        {
            Camera.main.GetComponent<CameraController>().TogglePixelPerfect(true);
            _entranceVCam.gameObject.SetActive(false);
            onComplete();
            // Input is disabled again after onComplete has run.
            _player.inputEnabled = false;

        });
    }
}
