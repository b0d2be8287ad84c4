/*
 * Casts a short ray forward from this object each frame to pick which escape-room button is
 * highlighted, turning the old one off and the new one on. When a click starts, the highlighted
 * button plays its next sound. The first time a given button is clicked, it gets the next clip
 * collection in the configured list, so buttons receive collections in the order they are first
 * pressed. The hash set records which buttons already have a collection.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;

public class EscapeRoomButtonInteractor : MonoBehaviour
{
    [SerializeField] private List<AudioClipsCollection> _buttonAudioClips;
    [Inject] private AudioManager _audioManager;
    [Serializable]
    public class AudioClipsCollection
    {
        public List<AudioClip> collection;
    }
    
    private RaycastHit[] _rayHits = new RaycastHit[16];
    private EscapeRoomButton _highlightedButton;
    private HashSet<EscapeRoomButton> _buttons = new();
    private Ray _ray;
    
    
    private void Update()
    {
        _ray = new Ray(transform.position, transform.forward);
        // Collects up to 16 hits within 0.75 units into the reused buffer; the hits are not sorted
        // by distance.
        int hitAmount = Physics.RaycastNonAlloc(_ray, _rayHits, 0.75f);
        if (hitAmount > 0)
        {
            for (int i = 0; i < hitAmount; i++)
            {
                var button = _rayHits[i].collider.GetComponent<EscapeRoomButton>();
                // The first hit button that differs from the current one takes the highlight; if
                // the ray hits only the current button or no buttons, the highlight stays as it
                // is.
                if (button != null && button != _highlightedButton)
                {
                    if (_highlightedButton != null)
                    {
                        _highlightedButton.ToggleActivated(false);
                    }
                    button.ToggleActivated(true);
                    _highlightedButton = button;
                    return;
                }
            }
        }
        else
        {
            if (_highlightedButton != null)
            {
                _highlightedButton.ToggleActivated(false);
                _highlightedButton = null;
            }
        }
    }

    public void OnClick(InputAction.CallbackContext context)
    {
        // Acts only in the Started phase, so one press plays one sound.
        if (context.phase == InputActionPhase.Started)
        {
            if (_highlightedButton == null)
            {
                return;
            }

            if (!_buttons.Contains(_highlightedButton))
            {
                // The count of buttons seen so far picks the collection, so the second new button
                // gets collection 1.
                _highlightedButton.sounds = _buttonAudioClips[_buttons.Count].collection;
                _buttons.Add(_highlightedButton);
            }
            _highlightedButton.PlaySound();
        }
    }
}
