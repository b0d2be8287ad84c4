/*
 * Moves the player from one room object to another behind a black screen fade. The transition
 * starts when a collider under a PlayerInputController enters the trigger, or through the public
 * calls. The order is: disable input, fade to black for 0.5 s, swap the rooms, teleport and reset
 * the player, snap the camera, optionally fade back, then Complete restores input and raises the
 * end events. isSwitching guards only the trigger path.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class RoomPortal : MonoBehaviour
{
    [SerializeField] private GameObject _currentRoom;
    [SerializeField] private GameObject _nextRoom;
    [SerializeField] private Transform _spawnPoint;
    public UnityEvent onSwitchStart;
    public UnityEvent onMidSwitch;
    public UnityEvent onSwitchEnd;
    public bool fadeOut = true;
    public bool setPlayerInputToWhateverItWasBeforeTransition = true;

    [Inject] private ScreenEffectsManager _screenEffectsManager;
    [Inject] private PlayerInputController _playerController;

    public bool isSwitching {
        get;
        private set;
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        if (isSwitching) return;

        // Searching parents lets child colliders of the player start the transition.
        PlayerInputController player = collision.GetComponentInParent<PlayerInputController>();

        if (player != null)
        {
            RoomTransition(player);
        }
    }

    public void StartRoomTransition(Action midComplete, Action complete)
    {
        RoomTransition(_playerController, midComplete, complete);
    }

    public void StartRoomTransition()
    {
        RoomTransition(_playerController);
    }

    private void RoomTransition(PlayerInputController player, Action midComplete = null, Action complete = null)
    {
        isSwitching = true;
        onSwitchStart.Invoke();
        // Captured before input is disabled so Complete can restore it.
        bool inputStatusBeforeSwitch = player.inputEnabled;
        player.inputEnabled = false;

        float fadeTime = 0.5f;
        _screenEffectsManager.FadeIn(Color.black, fadeTime, 0, () =>
        {
            // Detaches and unparents the player first, so it is not left as a child of an object
            // inside the room being deactivated.
            player.platformAttachable.DeattachPlatform();
            player.transform.parent = null;
            _currentRoom.gameObject.SetActive(false);
            _nextRoom.gameObject.SetActive(true);

            player.transform.position = _spawnPoint.position;
            // Both the transform and the rigidbody are moved, and the rigidbody's and controller's
            // velocities are both cleared, so no leftover motion carries over to the spawn point.
            player.rigidbody.position = _spawnPoint.position;
            player.rigidbody.velocity = Vector2.zero;
            player.velocity = Vector2.zero;

            // Clears the dash trail so no streak is drawn from the old position to the spawn
            // point.
            player.GetComponentInChildren<DashTrailRenderer>().GetComponent<TrailRenderer>().Clear();

            onMidSwitch.Invoke();
            if (midComplete != null) midComplete.Invoke();

            if (Camera.main != null)
            {
                // The camera is snapped after the teleport so it already frames the spawn point
                // when the fade lifts.
                Camera.main.GetComponent<CameraController>().ForceMoveToPosition(_spawnPoint.position);
            }

            if (fadeOut)
            {
                _screenEffectsManager.FadeOut(Color.black, fadeTime, 0, () =>
                {
                    Complete(inputStatusBeforeSwitch, player, complete);
                });
            }
            else
            {
                Complete(inputStatusBeforeSwitch, player, complete);
            }

        });

    }

    private void Complete(bool inputStatusBeforeSwitch, PlayerInputController player, Action complete)
    {
        // When this flag is off, input stays disabled after the transition.
        if (setPlayerInputToWhateverItWasBeforeTransition) player.inputEnabled = inputStatusBeforeSwitch;
        isSwitching = false;
        onSwitchEnd.Invoke();

        if (complete != null)
            complete.Invoke();
    }
}
