/*
 * Drives a 2D rigidbody toward the player's x position in a coroutine that steps once per physics
 * tick. Horizontal velocity rises or falls by a fixed amount each tick toward the player's side,
 * up to about a maximum speed, and is applied with MovePosition. The chase type decides whether
 * the target is taken once at the start or refreshed after every tick. When a stop distance is set
 * and reached, the body stops moving and onReachedTarget fires. The loop ends only through
 * StopChasingPlayer, which stops all coroutines on this component.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class ChasePlayer : MonoBehaviour
{
    public enum ChaseType
    {
        chaseCurrentPosition,
        chaseInitialPosition
    }

    [Header("Settings")]
    [SerializeField] private ChaseType _chaseType;
    /// <summary>
    /// A value of -1 turns off the stop distance check; any other value is compared with the
    /// absolute x gap to the target.
    /// </summary>
    [SerializeField] private float _distanceUntilStop = -1;
    [SerializeField] private float _accelerationPerTick;
    [SerializeField] private float _maximumXVelocity;
    public bool isChasing { get; private set; }
    [Inject] private PlayerInputController _player;
    [SerializeField] private string chaseAnimationName;
    
    [Header("Components")]    
    [SerializeField] private Rigidbody2D _targetRigidbody;
    [SerializeField] private Animator _targetAnimator;
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private DirectionComponent direction;
    private Vector2 _velocity;
    public UnityEvent onReachedTarget;
    
    public void StartChasingPlayer()
    {
        StartCoroutine(ChasePlayerLoop());
    }

    public void StopChasingPlayer()
    {
        StopAllCoroutines();
        isChasing = false;
    }
    
    private IEnumerator ChasePlayerLoop()
    {
        WaitForFixedUpdate wait = new WaitForFixedUpdate();
        isChasing = true;
        _velocity = Vector2.zero;
        Vector2 targetPosition = _player.transform.position;

        while (isChasing)
        {
            // Mathf.Sign returns 1 for a zero gap, so an exact match still counts as the target
            // being to the right.
            if (Mathf.Sign(targetPosition.x - _targetRigidbody.position.x) > 0)
            {
                // The cap is checked before adding, so speed can go past the maximum by up to one
                // step: with max 5 and step 2, velocity goes 0, 2, 4, 6 and then stops growing.
                if (_velocity.x < _maximumXVelocity)
                {
                    _velocity.x += _accelerationPerTick;
                }
            }
            else
            {
                if (_velocity.x > -_maximumXVelocity)
                {
                    _velocity.x -= _accelerationPerTick;
                }
            }

            if (_distanceUntilStop != -1)
            {
                // While inside the stop distance, no movement is applied; each tick waits a frame
                // and raises onReachedTarget again, until the chase is stopped.
                if (Mathf.Abs(targetPosition.x - _targetRigidbody.position.x) < _distanceUntilStop)
                {
                    yield return null;
                    onReachedTarget.Invoke();
                }
                else
                {
                    _targetRigidbody.MovePosition(_targetRigidbody.position + _velocity);
                }
            }
            else
            {
                _targetRigidbody.MovePosition(_targetRigidbody.position + _velocity);
            }
            
            if(direction != null)
                direction.direction = new Vector2(Mathf.Sign(_velocity.x), Mathf.Sign(_velocity.y));
            
            
            yield return wait;
            
            // The target is refreshed only after the physics wait, so the first step always aims
            // at the position taken at the start.
            if (_chaseType == ChaseType.chaseCurrentPosition)
            {
                targetPosition = _player.transform.position;
            }
        }
    }
}
