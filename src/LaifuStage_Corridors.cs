/*
 * Scripts the corridors part of the stage, acting on Yarn dialogue commands and on public calls
 * from elsewhere. Initialize has to run first so the parent Stage maps the LaifuKidnapped and
 * EnterMastermindRoom commands to this component. UnlockmastermindRoom cuts to the door camera,
 * opens the door, fades Laifu in and swaps the code interactable for the room entry before
 * starting the follow-up dialogue node. PlayWeirdTeaser briefly takes over the camera, the
 * player's position, input and music, then restores them.
 */
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using Zenject;

public class LaifuStage_Corridors : MonoBehaviour
{
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private CinemachineVirtualCamera _doorVirtualCamera;
    [SerializeField] private Animator _doorAnimator;
    [SerializeField] private SpriteRenderer _darkner;
    [SerializeField] private GameObject _laifu;
    [SerializeField] private DialogueCharacter _mistermind;
    [SerializeField] private Interactable _enterCodeInteractable;
    [SerializeField] private Interactable _enterMastermindRoomInteractable;
    [SerializeField] private ChangeBackgroundMusic _corridorsMusic;

    [Header("Scary stuff")]
    [SerializeField] private GameObject _eyesShot;
    [SerializeField] private CinemachineVirtualCamera _scaryShotVCam;
    [SerializeField] private Transform[] _scaryShotTeleportPoints;
    [SerializeField] private AudioClip _staticSFX;

    


    [Inject] private PlayerInputController _player;
    [Inject] private AudioManager _audioManager;

    public void Initialize()
    {
        Stage mystage = GetComponentInParent<Stage>();
        mystage.AddYarnCommand("LaifuKidnapped", LaifuKidnapped);
        mystage.AddYarnCommand("EnterMastermindRoom", () =>
        {
            // The dialogue command enters the room by invoking the interactable directly with a
            // null argument, without waiting for the player to use it.
            _enterMastermindRoomInteractable.Interact(null);
        });
    }

    public void UnlockmastermindRoom()
    {
        _doorVirtualCamera.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_doorVirtualCamera);
        _doorAnimator.Play("doorOpen");

        SpriteRenderer laifuRenderer = _laifu.GetComponentInChildren<SpriteRenderer>(true);
        _laifu.SetActive(true);
        // Alpha is forced to 0 before the tween so the fade always runs from fully transparent to
        // opaque over 0.5 s, and SetLink kills the tween if Laifu's object is destroyed.
        laifuRenderer.color = new Color(1, 1, 1, 0);
        laifuRenderer.DOFade(1, .5f).SetLink(_laifu.gameObject);

        // After the swap the door no longer accepts a code; only entering the room is offered.
        _enterCodeInteractable.gameObject.SetActive(false);
        _enterMastermindRoomInteractable.gameObject.SetActive(true);

        _startDialogue.RunDialogueFromNode("AfterInsertingCorrectCodeToTheMastermindRoom");
    }

    private void LaifuKidnapped(string[] parameters)
    {
        // The first dialogue parameter picks the overlay: "0" makes the darkener opaque black, and
        // any other integer makes it fully transparent. A missing or non-integer parameter throws.
        _darkner.color = int.Parse(parameters[0]) == 0 ? Color.black : new Color(0, 0, 0, 0);
        _laifu.GetComponentInChildren<SpriteRenderer>(true).color = new Color(1, 1, 1, 0);
        _mistermind.gameObject.SetActive(false);
    }

    public void PlayWeirdTeaser(int index)
    {
        StartCoroutine(_PlayWeirdTeaser(index));
    }

    public IEnumerator _PlayWeirdTeaser(int index)
    {
        // The shot that was active before the cut is remembered so it can be restored after the
        // 0.2 s of static.
        CinemachineVirtualCamera currentActiveShot = Camera.main.GetComponent<CinemachineBrain>().ActiveVirtualCamera as CinemachineVirtualCamera;
        _eyesShot.gameObject.SetActive(true);
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(_scaryShotVCam);

        _player.inputEnabled = false;
        // index has to be a valid position in _scaryShotTeleportPoints.
        _player.transform.position = _scaryShotTeleportPoints[index].position;
        // Clearing the dash trail stops it from drawing a streak between the old position and the
        // teleport point.
        _player.entity.properties.GetObjectOfType<DashTrailRenderer>().GetComponent<TrailRenderer>().Clear();

        PauseMusic();

        AudioManager.Channel staticSFXChannel = _audioManager.CreateNewChannel(_staticSFX,true,true);
        
        yield return new WaitForSeconds(0.2f);
        
        staticSFXChannel.Destroy();

        UnpauseMusic();

        _player.inputEnabled = true;
        _eyesShot.gameObject.SetActive(false);
        // The cast with "as" gives null if the earlier active camera was not a
        // CinemachineVirtualCamera.
        Camera.main.GetComponent<CameraController>().ForceMoveToVirtualCameraImmeadietly(currentActiveShot);
    }

    public void PlayCorridorsMusic(float crossfadeTime = 0)
    {
        _corridorsMusic.ChangeMusic();
    }

    public void PauseMusic()
    {
        _audioManager.PauseMusic();
    }
    
    public void UnpauseMusic()
    {
        _audioManager.ResumeMusic();
    }
}
