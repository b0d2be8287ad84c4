/*
 * Lets the mouse click, drag and throw a physics-driven desktop character. Update runs a
 * three-state machine: a left press that hits the character's own rigidbody becomes clickStarted,
 * movement while the button is held turns into a drag if canDrag is set, and a release without
 * movement counts as a menu click. A drag unparents the root and moves a kinematic cursor target
 * that pulls the body, through a DistanceJoint2D or MovePosition in FixedUpdate. During a drag,
 * colliders move to a no-window layer and rotation builds up dizziness. StopDragging restores the
 * layers and the drag value, throws the body with its last-frame speed and reports the window it
 * was dropped on. Trigger polygons follow the sprite's physics shapes when the character is not
 * being dragged.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using Yarn.Unity;
using Zenject;
using PointerEventData = UnityEngine.EventSystems.PointerEventData;

public class DesktopCharacter : MonoBehaviour
{
    private Sprite _currentRendererSprite;
    private Vector2 _lastMousePosition;
    private Vector3 _lastPlayerPosition;
    private Vector3 _lastPlayerEuler;
    private Vector2 _mouseDelta;
    private Vector3 _dragStartPos;
    private Vector3 _newScreenSpacePos;
    private Vector3 _newWorldSpacePos;
    private Vector3 _currentScreenSpacePos;
    private Vector2 _worldDelta;
    

    /// <summary>
    /// These are the local joint anchor and the base for the centre of mass at the grab point; the
    /// reversed offset is used instead while the sprite is flipped.
    /// </summary>
    [SerializeField] private Vector2 _anchorOffset;
    [SerializeField] private Vector2 _reversedAnchorOffset;
    private Rigidbody2D _rigidbodyTarget;

    /// <summary>
    /// Dizziness counts degrees of root rotation gained while dragging; reaching this level sets
    /// isDizzy, and the reduction below drains the level in every frame of Update.
    /// </summary>
    [SerializeField] private float _dizzyLevelToBecomeDizzy;
    [SerializeField] private float _dizzyReductionPerFrame;
    
    private bool _playerControllerEnabledBeforeDrag;
    private string _playerAnimationBeforeDrag;
    
    [SerializeField] private Transform _characterRootTransform;
    [SerializeField] private SpriteRenderer _renderer;
    [SerializeField] private AnimationSystem _animationSystem;
    [SerializeField] private Rigidbody2D _rigidbody;
    [SerializeField] private SpriteRenderer _spriteRenderer;

    /// <summary>
    /// Degrees the parent must turn since the last report before onDragUpdate fires again.
    /// </summary>
    [SerializeField] private float _minimumRotationToInvokeUpdateEvent = 10f;

    [SerializeField] private PlatformAttachable _platformAttachable;
    [SerializeField] private CharacterMovementController _characterMovementController;

    [SerializeField] private Collider2D[] _normalColliders;
    /// <summary>
    /// Created on the root at the first jointed drag and reused afterwards; it is only enabled and
    /// disabled.
    /// </summary>
    private DistanceJoint2D _playerJoint;
    private float _playerAirResistanceBeforeDrag;
    private float _fixedTimeRateBeforeDrag;
    public BoxCollider2D feetTrigger;
    public bool freezeRotationOnDragStart;
        
    public bool flipRendererAccordingToMoveDirection = true;

    /// <summary>
    /// Determines if a trigger should be created for Outcore to know when the character interacts with outer space windows
    /// </summary>
    public bool createTriggers = true;

    public bool attachToJointOnDrag = true;
    public bool freezeRotationOnDragEnd = true;

    [Inject] private ExtendedWindowController _windowController;
    [Inject] private VirtualDesktopManager _virtualDesktopManager;
    [Inject] private DialogueRunner _dialogueRunner;
    [Inject] private EventMessenger _eventMessenger;
    [Inject] private StoryModeManager _storyModeManager;
    
    /// <summary>
    /// Determines whether the collider (or one of the colliders) of this character will be able to process collisions and triggers with the windows
    /// </summary>
    public bool allowCollisionWithDesktopWindows
    {
        get
        {
            return _allowCollisionWithDesktopWindows;
        }
        set
        {
            // Applies the layer rule at once; only the false case changes layers, so setting true
            // leaves the colliders on their current layers.
            _allowCollisionWithDesktopWindows = value;
            UpdateWindowCollision();
        }
    }
    [FormerlySerializedAs("allowCollisionWithDesktopWindows")] public bool _allowCollisionWithDesktopWindows = true;

    /// <summary>
    /// Determines whether the user is dragging the character or not
    /// </summary>
    public DragState dragState { get; private set; }
    
    /// <summary>
    /// Determines how much dizzy this character is
    /// </summary>
    public float dizzyLevel { get; set; }
    
    /// <summary>
    /// When this is true, the character will play the dizzy animation and other visual effects will take place,
    /// such as rotating the camera
    /// </summary>
    public bool isDizzy { get; private set; }
    
    /// <summary>
    /// Determines if the character is currently speaking in the dialogue box
    /// </summary>
    public bool isDialogueVisible { 
        get
        {
            // Casts the runner's dialogue UI, so it must be a YarnDialogueUIRouter or the getter
            // throws InvalidCastException.
            return ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).isVisible;
        }
    }

    public bool canDrag { get; set; }
    public bool canOpenMenu { get; set; }
    public bool isMenuOpen { get; private set; }

    public Collider2D[] colliders
    {
        get
        {
            return _normalColliders;
        }
        set
        {
            _normalColliders = value;
        }
    }

    public new SpriteRenderer renderer
    {
        get
        {
            return _renderer;
        }
    }
    
    /// <summary>
    /// Set when a drag starts with dialogue visible and cleared by the landing callback in
    /// StopDragging; while it is set, Update repositions the bubble every frame.
    /// </summary>
    bool _shouldRefreshDialogueBubble;
    
    /// <summary>
    /// Determines if bullets can be dropped into memory windows that are beneath this character
    /// </summary>
    public bool canBeDroppedIntoMemoryWindow { get; set; } = true;
    
    #region events
    public UnityEvent<DesktopCharacter> onStartDragging;
    public UnityEvent<DesktopCharacter> onStopDragging;
    public UnityEvent<DesktopCharacter, float> onDragUpdate;
    
    /// <summary>
    /// Invoked when the character is dragged outside an active platform.
    /// </summary>
    public UnityEvent<DesktopCharacter> onStopDraggingInAir;
    
    /// <summary>
    /// Invoked when the character lands from a drag while a dialogue is running
    /// </summary>
    public UnityEvent<DesktopCharacter> onLandWhileDialogueIsActive;
    
    /// <summary>
    /// Invoked when this character is dropped on top of an (e.g.) memory window
    /// </summary>
    public UnityEvent<DesktopWindow, Vector2Int> onDroppedIntoWindow;
    
    /// <summary>
    /// Invoked when the character is clicked
    /// </summary>
    public UnityEvent<DesktopCharacter> onCharacterMenuClick;
    #endregion
    
    private void Start()
    {
        if (createTriggers)
        {
            // Five trigger polygons is the cap: UpdateCollider fills one per sprite physics shape
            // and ignores any shape past the fifth.
            for (int i = 0; i < 5; i++)
            {
                PolygonCollider2D col = gameObject.AddComponent<PolygonCollider2D>();
                col.isTrigger = true;   
                _desktopCharacteColliders.Add(col);
            }
        }
        
        if (_platformAttachable != null)
        {
            // Disables the desktop top collider while the character stands on a platform inside a
            // desktop window, and enables it on any other platform or on none.
            _platformAttachable.onPlatformChange.AddListener((Platform platform) =>
            {
                if (_virtualDesktopManager.topCollider)
                {
                    _virtualDesktopManager.topCollider.enabled = platform == null || platform.GetComponentInParent<DesktopWindow>() == null;
                }
            });
        }

        // Seeds the mouse position so the first frame's delta is not measured from zero.
        _lastMousePosition = Mouse.current.position.ReadValue();
    }

    private void OnEnable()
    {
        // Paired with the unregister call in OnDisable, so the manager lists only enabled
        // characters.
        _virtualDesktopManager.RegisterDesktopCharacter(this);
        UpdateWindowCollision();
    }

    private void UpdateWindowCollision()
    {
        if (!allowCollisionWithDesktopWindows)
        {
            foreach (Collider2D col in colliders)
            {
                col.gameObject.layer = LayerMask.NameToLayer("NoWindowCollision");
            }
        }
    }
    
    private void OnDisable()
    {
        _virtualDesktopManager.UnregisterDesktopCharacter(this);
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus)
        {
            // Losing focus mid-drag ends the drag, since the button release may land in another
            // window and never be seen here.
            if (dragState == DragState.dragging)
            {
                StopDragging();
            }
        }
    }

    private List<PolygonCollider2D> _desktopCharacteColliders = new List<PolygonCollider2D>();
    /// <summary>
    /// Original layers of the bullet colliders, used for and reset after dragging
    /// </summary>
    private List<int> _desktopCharacteCollidersLayerNames = new List<int>();
    /// <summary>
    /// Original layers of the body colliders, used for and reset after dragging
    /// </summary>
    private List<int> _normalCollidersLayerNames = new List<int>();
    
    private void Update()
    {
        // Outside a desktop stage or desktop mode, the whole update stops, including mouse
        // tracking and dizziness decay.
        if (_storyModeManager.currentStage.isDesktopStage is false)
            return;
        
        if (_virtualDesktopManager.isDesktopModeActive is false)
            return;
        
        if (createTriggers) UpdateCollider();
        
        // Facing changes only while the character moves horizontally and is not dragged, so a
        // resting character keeps its last direction; the first child's renderer is mirrored along
        // with it.
        if (flipRendererAccordingToMoveDirection && _rigidbody.velocity.x != 0 && dragState != DragState.dragging)
        {
            _spriteRenderer.flipX = _rigidbody.velocity.x < 0;
            _spriteRenderer.transform.GetChild(0).GetComponent<SpriteRenderer>().flipX = _spriteRenderer.flipX;
        }
        
        switch (dragState)
        {
            case DragState.none:
                // UI under pointer 0 takes the click instead. Otherwise, clicks count only where
                // the window controller reports an opaque pixel or a blocking collider, and the
                // ray must hit this character's own rigidbody.
                if (!EventSystem.current.IsPointerOverGameObject(0))
                {
                    if (_windowController.isOnOpquePixel || _windowController.isOnBlockingCollider)
                    {
                        if (Mouse.current.leftButton.wasPressedThisFrame)
                        {
                            var (raycast, hit) = Raycast();
                            if (raycast)
                            {
                                if (hit.rigidbody == _rigidbody)
                                {
                                    // A press alone does not start a drag; later frames decide
                                    // between a drag and a click.
                                    dragState = DragState.clickStarted;
                                }
                            }
                        }
                        else if (Mouse.current.rightButton.wasReleasedThisFrame)
                        {
                            var (raycast, hit) = Raycast();
                            if (raycast)
                            {
                                if (hit.rigidbody == _rigidbody)
                                {
                                    _eventMessenger.InvokeEvent("ToggleMetaMenu");
                                }
                            }
                        }
                    }
                }
                break;
            
            case DragState.clickStarted:
                // While dialogue is visible and canDrag is false, neither a drag nor a menu click
                // can start.
                if (!isDialogueVisible || canDrag)
                {
                    _mouseDelta = Mouse.current.position.ReadValue() - _lastMousePosition;

                    // Movement with the button held starts a drag. A click needs the release to
                    // come in a frame with no movement, so a 1-pixel jitter in the release frame
                    // produces neither.
                    if (_mouseDelta != Vector2.zero)
                    {
                        if (Mouse.current.leftButton.isPressed)
                        {
                            if (canDrag)
                            {
                                UpdateDragInfo();
                                StartDragging();
                            }
                        }
                    }
                    else
                    {
                        if (Mouse.current.leftButton.wasReleasedThisFrame)
                        {
                            // A click opens the menu when the character is grounded or has no
                            // enabled movement controller; for example, a click on a falling
                            // character with an active controller is ignored.
                            bool wasPlayerOnGround = _platformAttachable == null || _platformAttachable.isOnGround;
                            bool isPlayerMovable = _characterMovementController == null || !_characterMovementController.enabled;
                            bool canDoCharacterClick = wasPlayerOnGround || isPlayerMovable;
                            if (canOpenMenu && canDoCharacterClick && !_dialogueRunner.IsDialogueRunning )
                            {
                                onCharacterMenuClick.Invoke(this);
                            }
                        }
                    }
                }
                
                // Releasing the button always returns to none, whether or not a click was
                // reported.
                if (Mouse.current.leftButton.wasReleasedThisFrame)
                {
                    dragState = DragState.none;
                }
                break;
            
            case DragState.dragging:
                if (!Mouse.current.leftButton.wasReleasedThisFrame)
                {
                    _mouseDelta = Mouse.current.position.ReadValue() - _lastMousePosition;
                    
                    UpdateDragInfo();
                    
                    // The cursor target sits at the cursor's world point, at the character's
                    // depth; the joint or FixedUpdate pulls the body after it.
                    Vector3 newMouseWorldSpacePoint = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
                    newMouseWorldSpacePoint.z = transform.position.z;
                    _rigidbodyTarget.transform.position = newMouseWorldSpacePoint;

                    // DeltaAngle takes the shorter way round, so turning from 350 to 10 degrees
                    // adds 20, not 340.
                    var deltaEulerZ = Mathf.Abs(Mathf.DeltaAngle(_characterRootTransform.eulerAngles.z, _lastPlayerEuler.z));
                    
                    dizzyLevel += deltaEulerZ;
                    if (!isDizzy && dizzyLevel >= _dizzyLevelToBecomeDizzy)
                    {
                        if (_animationSystem)
                        {
                            _animationSystem.animator.SetBool("isDizzy", true);
                        }

                        isDizzy = true;
                    }
                }
                else
                {
                    StopDragging();
                }
                break;
        }
        // These are recorded after the switch, so a StopDragging call from the switch still sees
        // the previous frame's root position for its throw.
        _lastMousePosition = Mouse.current.position.ReadValue();
        _lastPlayerPosition = _characterRootTransform.position;
        _lastPlayerEuler = _characterRootTransform.eulerAngles;

        // Decay is clamped at zero, and isDizzy clears only when the level reaches exactly zero.
        dizzyLevel = Mathf.Max(0, dizzyLevel - _dizzyReductionPerFrame);
        
        if (isDizzy && dizzyLevel == 0)
        {
            if (_animationSystem)
            {
                _animationSystem.animator.SetBool("isDizzy", false);
            }
            isDizzy = false;
        }

        if (_shouldRefreshDialogueBubble)
        {
            ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).RefreshDialogueBubblePosition();
        }
    }

    /// <summary>
    /// Updates all drag related information when this character is being dragged, such as mouse delta
    /// </summary>
    private void UpdateDragInfo()
    {
        //update mouse delta
        _currentScreenSpacePos = Camera.main.WorldToScreenPoint(transform.position);
        // The screen-space mouse delta is added to the character's screen position and converted
        // back to world space. This gives the point where StartDragging places the cursor target,
        // and the screen position also selects the drop window in StopDragging.
        if (_mouseDelta != Vector2.zero)
        {
            _newScreenSpacePos = (Vector2)_currentScreenSpacePos + _mouseDelta;
            _newWorldSpacePos = Camera.main.ScreenToWorldPoint(_newScreenSpacePos);
            _worldDelta = _newWorldSpacePos - transform.position;
        }

        // Reports rotation in steps: with a 10-degree threshold and a baseline of 0, a parent at
        // 15 degrees fires onDragUpdate with 15 and moves the baseline to 15.
        float eulerDelta = Mathf.DeltaAngle(lastEulerZ, transform.parent.eulerAngles.z);
        if (Mathf.Abs(eulerDelta) > _minimumRotationToInvokeUpdateEvent)
        {
            lastEulerZ = transform.parent.eulerAngles.z;
            onDragUpdate.Invoke(this, eulerDelta);
        }
    }

    private float lastEulerZ;
    
    private void StartDragging()
    {
        // The start position is compared in StopDragging to tell a real move from a drag that went
        // nowhere.
        _dragStartPos = transform.parent.position;
        lastEulerZ = transform.parent.eulerAngles.z;
        
        dragState = DragState.dragging;

        if (isDialogueVisible)
        {
            _shouldRefreshDialogueBubble = true;
        }
        
        onStartDragging.Invoke(this);
        //stop platform controller if active, and deactivate platformattachable forces, hitboxes, and remember its state
        if (_characterMovementController)
        {
            _characterMovementController.enabled = false;
            _characterMovementController.canProcessCollision = false;
        }

        if (_platformAttachable)
        {
            _platformAttachable.DeattachPlatform();
        }

        // Unparenting frees the root from any platform or window so that physics alone moves it;
        // its rotation is reset to upright.
        _characterRootTransform.SetParent(null);
        _characterRootTransform.eulerAngles = Vector3.zero;

        _playerAirResistanceBeforeDrag = _rigidbody.drag;
        _rigidbody.drag = 0.3f;                             //increase drag to make it feel heavy
        _rigidbody.freezeRotation = freezeRotationOnDragStart;

        _fixedTimeRateBeforeDrag = Time.fixedDeltaTime;

        // Saves and then swaps the layers; this must pair with the false call in StopDragging.
        SetCollidersWhileDragging(true);

        //deactivate pixels colliders to prevent unwanted interactions
        //activate player joint and connect it to a joint to drag it smoothly
        _rigidbodyTarget = new GameObject("Cursor target").AddComponent<Rigidbody2D>();
        // A new kinematic target is created for every drag and destroyed in StopDragging; it
        // starts at the point UpdateDragInfo computed.
        _rigidbodyTarget.isKinematic = true;
        _rigidbodyTarget.transform.position = _newWorldSpacePos;
        if (attachToJointOnDrag)
        {
            _playerJoint = _playerJoint ?? _characterRootTransform.gameObject.AddComponent<DistanceJoint2D>();
            _playerJoint.enabled = true;
            // With max-distance-only and a distance of 0, the joint acts as a slack rope that
            // keeps the anchor from moving away from the target.
            _playerJoint.maxDistanceOnly = true;
            _playerJoint.autoConfigureDistance = false;
            _playerJoint.connectedBody = _rigidbodyTarget;
            _playerJoint.distance = 0;
            _playerJoint.anchor = _spriteRenderer.flipX ? _reversedAnchorOffset : _anchorOffset;
        }

        // Placing the centre of mass at 90% of the anchor offset makes the body hang close to the
        // grab point.
        _rigidbody.centerOfMass = (_spriteRenderer.flipX ? _reversedAnchorOffset : _anchorOffset) * 0.9f;
        _rigidbody.inertia = 1;

        _rigidbodyTarget.centerOfMass = Vector2.zero;
        _rigidbodyTarget.inertia = 1;
    }

    public void StopDragging()
    {
        dragState = DragState.none;

        if (_characterMovementController)
        {
            _characterMovementController.enabled = true;
        }
        _characterRootTransform.localEulerAngles = Vector3.zero;

        if (_platformAttachable != null && _platformAttachable.isOnGround == false)
        {
            onStopDraggingInAir.Invoke(this);
        }
        
        SetCollidersWhileDragging(false);

        if (_characterMovementController)
        {
            _characterMovementController.canProcessCollision = true;
        }

        onStopDragging.Invoke(this);

        // With dialogue visible, a single-use landing callback reports the landing and stops the
        // per-frame bubble refresh.
        if (isDialogueVisible && _platformAttachable != null)
        {
            _platformAttachable.AddOnLandCallbackSingleUse(platform =>
            {
                onLandWhileDialogueIsActive.Invoke(this);
                _shouldRefreshDialogueBubble = false;
            });
        }
        
        if (_playerJoint)
        {
            _playerJoint.enabled = false;
        }

        _rigidbody.freezeRotation = freezeRotationOnDragEnd;
        // The throw velocity is the last frame's displacement times 20; for example, a 0.1-unit
        // move gives 2 units per second.
        _rigidbody.velocity = ((Vector2)_characterRootTransform.position - (Vector2)_lastPlayerPosition) * 20;
        _rigidbody.drag = _playerAirResistanceBeforeDrag;
        dizzyLevel = 0;
        isDizzy = false;

        Destroy(_rigidbodyTarget.gameObject);

        // Drop detection runs only if the parent moved. The first window in orderedDesktopWindows
        // that contains the last screen point wins, and onDroppedIntoWindow fires with a null
        // window when windows exist but none contains the point.
        if (_dragStartPos != transform.parent.position)
        {
            DesktopWindow desktopWindow = null;

            if (_virtualDesktopManager.orderedDesktopWindows.Count > 0)
            {
                foreach (var window in _virtualDesktopManager.orderedDesktopWindows)
                {
                    if (window.ContainsScreenSpacePoint(_currentScreenSpacePos))
                    {
                        desktopWindow = window;
                        break;
                    }
                }

                desktopWindow?.InvokeDesktopCharacterDropped(this);
                
                // Screen coordinates are truncated to whole pixels.
                onDroppedIntoWindow.Invoke(desktopWindow, new Vector2Int((int)_currentScreenSpacePos.x, (int)_currentScreenSpacePos.y));
            }
        }
    }

    private void FixedUpdate()
    {
        if (dragState == DragState.dragging)
        {
            // Without the joint, the body is moved straight to the target on each physics step.
            if (!attachToJointOnDrag && _rigidbodyTarget != null)
            {
                _rigidbody.MovePosition(_rigidbodyTarget.position);
            }
        }
    }

    private (bool, RaycastHit2D) Raycast()
    {
        Ray ray = Camera.main.ScreenPointToRay(Mouse.current.position.ReadValue());
        // A 2D raycast along the camera ray returns the first collider hit; a null collider means
        // nothing was under the cursor.
        var hit = Physics2D.Raycast(ray.origin, ray.direction);
        return (hit.collider != null, hit);
    }

    private void SetCollidersWhileDragging(bool isDragging)
    {
        if (isDragging)
        {
            // Original layers are saved in collider order and restored by index, so the collider
            // lists must keep their count and order between the two calls.
            _desktopCharacteCollidersLayerNames.Clear();
            _normalCollidersLayerNames.Clear();
            //deactivate pixels layer and activate outer layer
            foreach (var collider in _desktopCharacteColliders)
            {
                _desktopCharacteCollidersLayerNames.Add(collider.gameObject.layer);
                collider.gameObject.layer = LayerMask.NameToLayer("NoWindowCollision");
            }

            foreach (var collider in _normalColliders)
            {
                _normalCollidersLayerNames.Add(collider.gameObject.layer);
                collider.gameObject.layer = LayerMask.NameToLayer("NoWindowCollision");
            }
        }
        else
        {
            for (int i = 0; i < _desktopCharacteColliders.Count; i++)
            {
                _desktopCharacteColliders[i].gameObject.layer = _desktopCharacteCollidersLayerNames[i];
            }

            for (int i = 0; i < _normalColliders.Length; i++)
            {
                _normalColliders[i].gameObject.layer = _normalCollidersLayerNames[i];
            }
        }
    }

    private void UpdateCollider()
    {
        // Shapes stay frozen while dragging, when the triggers sit on the no-collision layer.
        if (dragState == DragState.dragging)
        {
            return;
        }
        
        if (_currentRendererSprite != _renderer.sprite)
        {
            // Trigger i takes sprite physics shape i; for example, a sprite with 3 shapes enables
            // triggers 0 to 2 and disables triggers 3 and 4.
            int currentAmountOfPhysicsShapes = _renderer.sprite.GetPhysicsShapeCount();
            for (int i = 0; i < _desktopCharacteColliders.Count; i++)
            {
                if (i < currentAmountOfPhysicsShapes)
                {
                    _desktopCharacteColliders[i].enabled = true;
                    List<Vector2> path = new List<Vector2>();
                    _renderer.sprite.GetPhysicsShape(i, path);
                    _desktopCharacteColliders[i].SetPath(0, path);
                }
                else
                {
                    _desktopCharacteColliders[i].enabled = false;
                }
            }
        }
    }
    
    /// <summary>
    /// The state goes from none to clickStarted on a press over the character, then to dragging on
    /// movement; a release or lost focus returns it to none.
    /// </summary>
    public enum DragState
    {
        none,
        clickStarted,
        dragging
    }
}
