/*
 * Runs a file-sorting minigame in which icons ride conveyor belts and the player drags them into
 * recycle bins. StartAttack plays an intro that raises the bins and builds each belt in turn,
 * starts a tutorial dialogue, then loops over the attack list forever, spawning a randomly named
 * icon on a belt for each entry. A separate coroutine tracks a mouse drag state machine, and
 * dropping an icon over a belt re-places it there. Bin events lead to Correct, which flies an
 * energy orb to the player and counts toward the energy target, or to Incorrect. Reaching the
 * target or calling ForceStop runs Cleanup, which fades everything, stops all coroutines and
 * deactivates the object.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Zenject;
using Yarn.Unity;
using System.Collections;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class RecycleBinIconGame : MonoBehaviour
{
    [System.Serializable]
    public class ExtensionType
    {
        /// <summary>
        /// An icon's label joins one random entry from fileNames with one random entry from
        /// extensions, so both arrays must be non-empty.
        /// </summary>
        public string[] extensions, fileNames;
    }
    [System.Serializable]
    public class AttackData
    {
        /// <summary>
        /// iconType indexes extensionTypes and is stored as the icon's index; conveyorIndex picks
        /// the belt, so both must be valid indexes.
        /// </summary>
        public int iconType, conveyorIndex;
        /// <summary>
        /// Seconds to wait before spawning this icon; zero or less spawns it without waiting.
        /// </summary>
        public float delay;
    }

    [SerializeField] private ExtensionType[] extensionTypes;
    [SerializeField] private RecycleBin[] recycleBins;
    [SerializeField] private RecycleBinConveyorBelt[] conveyorBelts;

    [SerializeField] private RecycleBinIcon iconPrefab;
    [SerializeField] private AttackData[] attacks;
    [SerializeField] private int _energyNeeded = 10;

    [SerializeField] private EnergyOrb _energyOrbPrefab;

    [SerializeField] private GameObject incorrectEffect;

    [Header("SFX")]
    [SerializeField] private PlaySoundMonoCommand _binEnterSFX;
    [SerializeField] private PlaySoundMonoCommand _conveyorEnterSFX;
    [SerializeField] private PlaySoundMonoCommand _energyGainedSFX;
    [SerializeField] private PlaySoundMonoCommand _energyReachedTargetSFX;

    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private VirtualDesktopManager _virtualDesktopManager;
    [Inject] private DiContainer _diContainer;

    public UnityEvent onStart, onFinish;
    public UnityEvent onIncorrect;

    public enum DragState {none, clickStarted, dragging}
    public DragState dragState { get; private set; }
    public DesktopDraggable _currentDesktopDraggable { get; private set; }
    
    //Dragging
    private Vector2 _mouseDelta, _lastMousePosition;
    private Vector3 _distanceFromDraggableToCursor;
    /// <summary>
    /// Fixed buffer, so a drop checks at most 32 overlapping colliders.
    /// </summary>
    private Collider2D[] _hitscanResults = new Collider2D[32];

    //Game
    private HashSet<RecycleBinIcon> _icons = new HashSet<RecycleBinIcon>();
    private HashSet<EnergyOrb> _energyOrbs = new HashSet<EnergyOrb>();
    private int _energyCollected;

    private void Awake() {
        foreach(RecycleBin bin in recycleBins) {
            // Bins start below view at y = -6.75; Intro tweens them up to -4.5.
            bin.transform.localPosition = new Vector3(bin.transform.localPosition.x, -6.75f, bin.transform.localPosition.z);
            // The foreach variable is a fresh copy on each iteration, so each listener reports its
            // own bin.
            bin.onCorrect.AddListener(() => {
                StartCoroutine(Correct(bin));
            });
            bin.onIncorrect.AddListener(() => {
                Incorrect(bin);
            });
        }
    }
    public void StartAttack(FileMarker fileMarker) {
        StartCoroutine(_StartAttack(fileMarker));
    }
    private IEnumerator _StartAttack(FileMarker fileMarker) {
        // Resets the drag and energy state so the game can be started again.
        _currentDesktopDraggable = null;
        _energyCollected = 0;
        dragState = DragState.none;

        onStart.Invoke();
        // Yielding an IEnumerator makes Unity run the intro as a nested coroutine and resume here
        // after it ends.
        yield return Intro(fileMarker);

        //Dialogue
        _dialogueRunner.StartDialogue("RecycleBinGameTutorial");
        //Give the player some time to mess around.
        yield return new WaitForSeconds(2);

        yield return PhaseLoop();

        onFinish.Invoke();
    }

    /// <summary>
    /// Doesn't wait for finish.
    /// </summary>
    public void ForceStop() {
        // Returns at once; the fades finish and the object deactivates about half a second later.
        Cleanup();
    }

    private IEnumerator PhaseLoop() {
        // Drag handling runs beside the spawn loop and ends only when Cleanup calls
        // StopAllCoroutines.
        StartCoroutine(HandleDesktopDraggables());

        // Replays the attack list endlessly; the yield at the end of each round gives at least one
        // frame per round even when every delay is zero.
        while (true) {
            for(int i = 0; i < attacks.Length; i++) {
                AttackData attack = attacks[i];
                RecycleBinConveyorBelt conveyorBelt = conveyorBelts[attack.conveyorIndex];
                ExtensionType extensionType = extensionTypes[attack.iconType];

                if(attack.delay > 0) {
                    yield return new WaitForSeconds(attack.delay);
                }

                RecycleBinIcon icon = Instantiate(iconPrefab, transform);

                // Random.Range with integers excludes the maximum, so any element can be picked.
                string fileName = extensionType.fileNames[Random.Range(0, extensionType.fileNames.Length)];
                string fileExt = extensionType.extensions[Random.Range(0, extensionType.extensions.Length)];
                _icons.Add(icon);

                // An icon that hits the floor is destroyed, counts as incorrect with no bin to
                // shake, ends any drag in progress, and leaves the set.
                icon.onHitFloorOrBelowIt.AddListener(() => {
                    icon.SelfDestructBad();
                    Incorrect(null);
                    StopDragging();
                    _icons.Remove(icon);
                });

                // Example: fileName "report" and extension "txt" give the label "report.txt".
                icon.Initialize(attack.iconType, (fileName + "." + fileExt));
                conveyorBelt.PlaceIcon(icon);
            }
            yield return null;
        }
    }

    private IEnumerator Intro(FileMarker fileMarker) {
        //Set y-pos to same-ish place as desktop
        transform.localPosition = new Vector3(0, _virtualDesktopManager.bottomTaskbarSize, 0);

        //Start fading background in
        foreach(SpriteRenderer sprite in GetComponentsInChildren<SpriteRenderer>()) {
            sprite.DOFade(1, 0.5f).SetEase(Ease.InOutSine).SetLink(sprite.gameObject);
        }
        foreach (SuperTextMesh txt in GetComponentsInChildren<SuperTextMesh>()) {
            // SuperTextMesh text is faded through its color and rebuilt once fully visible.
            DOTween.ToAlpha(() => txt.color, x => txt.color = x, 1, 0.5f).SetEase(Ease.InOutSine).SetLink(txt.gameObject).OnComplete(() => {
                txt.Rebuild();
            });
        }

        //Then bins.
        for(int i = 0; i < recycleBins.Length; i++) {
            RecycleBin bin = recycleBins[i];
            // Gives each bin its position in the array.
            bin.Initialize(i);

            _binEnterSFX.PlaySound();
            bin.transform.DOLocalMoveY(-4.5f, 0.75f).SetEase(DG.Tweening.Ease.InOutSine).SetLink(bin.gameObject);
            // Staggers the bins by 0.15 seconds while each rise lasts 0.75 seconds, so they
            // overlap as they come in.
            yield return new WaitForSeconds(0.15f);
        }

        //Enter the loop by sending a fileMarker in!
        yield return new WaitForSeconds(0.75f);
        foreach (RecycleBinConveyorBelt belt in conveyorBelts) {
            // Belts are built one after another, and the file marker's line follows each belt's
            // pieces in turn.
            yield return StartCoroutine(belt.Initialize(fileMarker, _conveyorEnterSFX));
        }
        fileMarker.lineRenderer.gameObject.SetActive(false);
        // The marker is hidden and destroyed only after every belt is built.
        fileMarker.SelfDestruct();

        yield return new WaitForSeconds(0.2f);
    }

    public IEnumerator Correct(RecycleBin bin) {
        //Spawn orbs to go into PC
        EnergyOrb orb = _diContainer.InstantiatePrefabForComponent<EnergyOrb>(_energyOrbPrefab);
        orb.transform.position = bin.transform.position + new Vector3(0, 0, 1);
        orb.subOrbAngleDirection = 5;
        _energyOrbs.Add(orb);

        StartCoroutine(orb.MoveSuborbsToPlayer());

        _energyGainedSFX.PlaySound();
        // Energy counts only after the orb's last sub-orb arrives, so an orb still in flight when
        // Cleanup runs never counts.
        yield return new WaitForSeconds(orb.timeUntilLastSuborbReachesTarget);
        Destroy(orb.gameObject);
        _energyOrbs.Remove(orb);
        _energyReachedTargetSFX.PlaySound();

        _energyCollected++;
        // The check is for equality, so with a target of 10 the finish fires on exactly the tenth
        // orb.
        if(_energyCollected == _energyNeeded) {
            //Boss was defeated!
            onFinish.Invoke();
            Cleanup();
        }
    }

    private void Cleanup() {
        //Remove all spritesrenderers and all supertextmeshs
        foreach (SpriteRenderer x in GetComponentsInChildren<SpriteRenderer>()) {
            x.DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetLink(x.gameObject);
        }
        foreach (SuperTextMesh x in GetComponentsInChildren<SuperTextMesh>()) {
            DOTween.ToAlpha(() => x.color, c => x.color = c, 0, 0.5f).SetEase(Ease.InOutSine).SetLink(x.gameObject);
        }
        foreach(RecycleBinConveyorBelt x in conveyorBelts) {
            x.Cleanup();
        }
        foreach (EnergyOrb x in _energyOrbs) {
            Destroy(x.gameObject);
        }
        _energyOrbs.Clear();

        // Deactivation waits for the 0.5 second fades; a DOTween sequence is used because
        // StopAllCoroutines below would stop a coroutine.
        DOTween.Sequence().AppendInterval(0.5f).AppendCallback(() => {
            gameObject.SetActive(false);
        });
        foreach(RecycleBinIcon x in _icons) {
            // Icons destroyed elsewhere compare equal to null under Unity's equality operator, so
            // they are skipped.
            if(x != null)
                Destroy(x.gameObject);
        }
        // Stops the spawn loop, the drag handler and any Correct coroutine still waiting on an
        // orb.
        StopAllCoroutines();
    }

    public void Incorrect(RecycleBin bin) {
        if(bin != null) {
            // Shake lasts 0.5 seconds, has strength 0.25 and vibrato 20; Incorrect(null) skips the
            // shake but still raises onIncorrect.
            bin.transform.DOShakePosition(0.5f, 0.25f, 20).SetLink(bin.gameObject);
        }
        onIncorrect.Invoke();
    }

    private IEnumerator HandleDesktopDraggables() {
        while (true) {
            switch (dragState) {
                case DragState.none:
                    // A press over a UI element never starts a drag.
                    if (!EventSystem.current.IsPointerOverGameObject(0)) {
                        //If on a opaque pixel
                        if (_windowController.isOnOpquePixel || _windowController.isOnBlockingCollider) {
                            if (Mouse.current.leftButton.wasPressedThisFrame) {
                                //Get draggable
                                _currentDesktopDraggable = GetDraggable();
                                //Set
                                if (_currentDesktopDraggable != null) dragState = DragState.clickStarted;
                            }
                        }
                    }
                    break;
                case DragState.clickStarted:
                    _mouseDelta = Mouse.current.position.ReadValue() - _lastMousePosition;

                    //Start drag
                    if (_mouseDelta != Vector2.zero && Mouse.current.leftButton.isPressed) {
                        UpdateDragInfo();
                        StartDragging();
                    }
                    //Return
                    if (Mouse.current.leftButton.wasReleasedThisFrame) {
                        dragState = DragState.none;
                    }
                    break;
                case DragState.dragging:
                    //Update drag
                    if (!Mouse.current.leftButton.wasReleasedThisFrame) {
                        _mouseDelta = Mouse.current.position.ReadValue() - _lastMousePosition;
                        UpdateDragInfo();
                    }
                    else {
                        StopDragging();
                    }
                    break;
            }
            yield return null;
        }
    }

    private DesktopDraggable GetDraggable() {
        Ray r = Camera.main.ScreenPointToRay(Mouse.current.position.ReadValue());
        //We start drag
        return Physics2D.Raycast(r.origin, r.direction).collider?.GetComponent<DesktopDraggable>();
    }

    private void StartDragging() {
        Vector3 mousePos = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
        // Stores the grab offset so the object does not snap its center to the cursor.
        _distanceFromDraggableToCursor = _currentDesktopDraggable.transform.position - mousePos;

        _currentDesktopDraggable.transform.eulerAngles = Vector2.zero;
        _currentDesktopDraggable.GetComponent<Rigidbody2D>().isKinematic = true;
        _currentDesktopDraggable.GetComponent<Rigidbody2D>().angularVelocity = 0;
        // Making the body kinematic and disabling its collider lets the cursor move it without
        // physics or belt collisions pushing back.
        _currentDesktopDraggable.GetComponent<Collider2D>().enabled = false;
        dragState = DragState.dragging;
    }

    private void UpdateDragInfo() {

        Vector3 mousePos = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
        // ScreenToWorldPoint returns the camera's z, so the object's own z is kept.
        float z = _currentDesktopDraggable.transform.position.z;
        _currentDesktopDraggable.transform.position = mousePos - _distanceFromDraggableToCursor;
        _currentDesktopDraggable.transform.position = new Vector3(_currentDesktopDraggable.transform.position.x, _currentDesktopDraggable.transform.position.y, z);
    }

    public void StopDragging() {
        dragState = DragState.none;

        //Don't set to null - I'll need this info..
        if (_currentDesktopDraggable != null) {
            // Gives physics back to the object and drops it with no velocity.
            _currentDesktopDraggable.GetComponent<Rigidbody2D>().isKinematic = false;
            _currentDesktopDraggable.GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            _currentDesktopDraggable.GetComponent<Collider2D>().enabled = true;

            //Are we over a conveyor belt?
            Collider2D col = _currentDesktopDraggable.GetComponent<Collider2D>();
            // NoFilter counts every overlapping collider, whatever its layer or trigger setting.
            int resCount = Physics2D.OverlapCollider(col, new ContactFilter2D().NoFilter(), _hitscanResults);
            for(int i = 0; i < resCount; i++) {
                // GetComponentInParent finds the belt when the overlap is on the belt or on any of
                // its children.
                RecycleBinConveyorBelt belt = _hitscanResults[i].GetComponentInParent<RecycleBinConveyorBelt>();
                if(belt != null) {
                    //Place.
                    belt.PlaceIcon(_currentDesktopDraggable.GetComponent<RecycleBinIcon>(), false);
                    break;
                }
            }
        }
    }
}
