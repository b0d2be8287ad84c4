/*
 * Shows or hides a group of ToggelableObject children together, running their entrance or exit
 * animations and raising the matching start events. If the player is parented under this group
 * when it hides, it is detached from its platform and its collision handling is paused for one
 * frame.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class MassToggler : MonoBehaviour {
    [Inject] PlayerInputController _player;

    public bool _isInitialized { get; private set; }

    ToggelableObject[] _toggelables;

    public UnityEvent onShowStarted;
    public UnityEvent onShowFinished;
    public UnityEvent onHideStarted;
    public UnityEvent onHideFinished;

    void Awake() {
        Initialize();
    }

    void Initialize() {
        if (_isInitialized) return;
        // Passing true also finds children on inactive objects.
        _toggelables = GetComponentsInChildren<ToggelableObject>(true);
        _isInitialized = true;
    }

    public void Show() {
        gameObject.SetActive(true);

        foreach (var item in _toggelables)
            item.StartEntranceAnimation();

        onShowStarted.Invoke();
    }

    public void Hide() {
        if (_player.transform.IsChildOf(transform)) {
            _player.platformAttachable.DeattachPlatform();
            _player.canProcessCollision = false;
            StartCoroutine(_DelayHack());
        }

        foreach (var item in _toggelables)
            item.StartExitAnimation();

        onHideStarted.Invoke();
    }

    IEnumerator _DelayHack() {
        yield return null;
        _player.canProcessCollision = true;
    }
}
