/*
 * Receives animator events for the shop scene and plays their sounds. The kick event also starts
 * the computer's kicked animation, shows its static screen and opens a looping static channel at
 * 0.4 volume. That channel is stored so StopStatic can destroy it, so StopStatic must follow
 * OnBootyHitCompooter.
 */
using UnityEngine;

/// <summary>
/// Helper class to call anim events in the animator.
/// </summary>
public class LaifuStage_ShopAnimationEvents : MonoBehaviour
{
    [SerializeField] private Animator _doorCompooterAnimator;
    [SerializeField] private GameObject _compooterStaticScreen;
    [Header("SFX")]
    [SerializeField] AudioClip _bootyJumpsTowardsComputerSFX;
    [SerializeField] AudioClip _bootySmallHopSFX;
    [SerializeField] AudioClip _bootySmallKickSFX;
    [SerializeField] AudioClip _staticSFX;
    [Zenject.Inject]
    private AudioManager _audioManager;
    private AudioManager.Channel _staticChannel;

    public void OnBootyJumpTowardComputer()
    {
        _audioManager.PlaySoundOneShot(_bootyJumpsTowardsComputerSFX, 0.7f);
    }

    public void OnSmallHop()
    {
        _audioManager.PlaySoundOneShot(_bootySmallHopSFX, 0.7f);
    }

    public void OnBootyHitCompooter()
    {
        _doorCompooterAnimator.SetTrigger("getKicked");
        _compooterStaticScreen.SetActive(true);
        _audioManager.PlaySoundOneShot(_bootySmallKickSFX, 0.7f);

        _staticChannel = _audioManager.CreateNewChannel(_staticSFX, true, true);
        _staticChannel.audioSource.loop = true;
        _staticChannel.UpdateCurrentVolume(0.4f);
    }

    public void StopStatic()
    {
        _staticChannel.Destroy();
    }
}
