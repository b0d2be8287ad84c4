/*
 * Turns the latest look delta and walk input into first-person motion on each physics tick. Yaw
 * rotates the body, while pitch rotates only the camera and is clamped to ±89 degrees. The walk
 * vector, scaled per axis, moves the body along its local right and forward directions.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

public class FirstPersonController : MonoBehaviour
{
    [SerializeField] private Vector2 _movementSpeed = Vector2.one;
    [SerializeField] private Vector2 _rotationPerPixel;
    [SerializeField] private Camera _camera;
    [SerializeField] private Rigidbody _rigidbody;
    private Vector2 _inputDirection;
    private Vector3 _velocityPerTick;
    private Vector2 _rotation = Vector2.zero;
    private Vector2 _delta;
    
    public void FeedLookAroundInput(InputAction.CallbackContext context)
    {
        // The delta is kept until the next callback, so it is applied on every FixedUpdate until
        // it changes.
        _delta = context.ReadValue<Vector2>();
    }

    public void WalkInput(InputAction.CallbackContext context)
    {
        // Scaled per axis; for example, input (1, 1) with speed (2, 3) gives (2, 3).
        _inputDirection = context.ReadValue<Vector2>() * _movementSpeed;
    }

    private void FixedUpdate()
    {
        _rotation.y += _delta.x * _rotationPerPixel.y;
        _rotation.x += -_delta.y * _rotationPerPixel.x;
        _rotation.x = Mathf.Clamp(_rotation.x, -89f, 89f);
        transform.eulerAngles = new Vector2(0, _rotation.y);
        _camera.transform.localRotation = Quaternion.Euler(_rotation.x, 0, 0);
        
        _velocityPerTick = transform.right * _inputDirection.x + transform.forward * _inputDirection.y;
        _velocityPerTick.y = 0;
        // The vector is a shift per physics tick, not a speed per second.
        _rigidbody.MovePosition(_rigidbody.position + _velocityPerTick);
    }
}
