/*
 * Acts as a pressure button driven by Weight objects that touch it, through either collisions or
 * triggers. A set tracks the weights currently on it. onPress is raised whenever a new weight
 * arrives. onUnpress and the release sound happen only when the last weight leaves.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class WeightButton : MonoBehaviour
{
    /// <summary>
    /// A set counts a weight once even if both its collision and its trigger callbacks report it.
    /// </summary>
    HashSet<Weight> _weightsAbove = new HashSet<Weight>();
    public AudioClip _pressSFX;
    public AudioClip _unpressSFX;
    [Inject] private AudioManager _audioManager;
    public UnityEvent onPress;
    public UnityEvent onUnpress;

    void OnCollisionEnter2D(Collision2D collision)
    {
        CheckEnterCollider(collision.collider);
    }

    void OnTriggerEnter2D(Collider2D collider)
    {
        CheckEnterCollider(collider);
    }

    void OnCollisionExit2D(Collision2D collision)
    {
        CheckColliderExit(collision.collider);
    }

    void OnTriggerExit2D(Collider2D collider)
    {
        CheckColliderExit(collider);
    }

    void CheckEnterCollider(Collider2D collider)
    {
        var weight = collider.GetComponent<Weight>();
        // Disabled Weight components are ignored on entry but still removed on exit.
        if (weight == null || !weight.enabled)
        {
            return; // not a weight
        }
        if (_weightsAbove.Contains(weight))
        {
            return; // already above
        }
        _weightsAbove.Add(weight);
        // onPress fires for every newly added weight, while the press sound plays only for the
        // first.
        InvokeStatusEvent();
        if(_weightsAbove.Count == 1)
        {
            _audioManager.PlaySoundOneShot(_pressSFX);
        }
    }

    void CheckColliderExit(Collider2D collider)
    {
        var weight = collider.GetComponent<Weight>();
        if (weight == null)
            return; // not a weight
        if (_weightsAbove.Contains(weight))
        {
            _weightsAbove.Remove(weight);
            // Removing a weight that is not the last one raises no event.
            if (_weightsAbove.Count == 0)
            {
                InvokeStatusEvent();
                _audioManager.PlaySoundOneShot(_unpressSFX);
            }
        }
    }

    void InvokeStatusEvent()
    {
        var targetEvent = (_weightsAbove.Count > 0) ? onPress : onUnpress;
        targetEvent.Invoke();
    }

    public void DisableConnectedGameObject(GameObject gameObjectToDisable)
    {
        // An object holding the player is first detached from any platform before being
        // deactivated.
        var PlayerInputController = gameObjectToDisable.GetComponentInChildren<PlayerInputController>();
        if (PlayerInputController != null)
        {
            PlayerInputController.characterMovementController.platformAttachable.DeattachPlatform();
        }
        gameObjectToDisable.gameObject.SetActive(false);
    }
}
