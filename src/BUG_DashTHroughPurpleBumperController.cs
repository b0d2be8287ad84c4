/*
 * Drives a scripted scenario. It disables the player's input component and teleports the rigidbody
 * and camera to the spawn point. It then asks the player's Dasher for a down-left dash three
 * times, one frame apart.
 */
using UnityEngine;
using System.Collections;
using Zenject;

public class BUG_DashTHroughPurpleBumperController : MonoBehaviour
{
    [SerializeField] public Transform _spawnPoint;
    [Inject] private PlayerInputController _player;

    public void Run() {
        StartCoroutine(_Run());
    }

    private IEnumerator _Run() {
        _player.enabled = false;

        _player.characterMovementController.rigidbody.position = _spawnPoint.position;
        // The camera is snapped as well, so it starts on the spawn point.
        Camera.main.GetComponent<CameraController>().ForceMoveToPosition(_spawnPoint.position);
        _player.entity.properties.GetObjectOfType<Dasher>().Dash(new Vector2(-1, -1).normalized);
        yield return null;

        _player.entity.properties.GetObjectOfType<Dasher>().Dash(new Vector2(-1, -1).normalized);
        yield return null;

        _player.entity.properties.GetObjectOfType<Dasher>().Dash(new Vector2(-1, -1).normalized);
        yield return null;
    }
}
