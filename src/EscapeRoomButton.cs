/*
 * Shows a button as highlighted or not by swapping its shared material, and plays its assigned
 * clips in turn, wrapping back to the first after the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

public class EscapeRoomButton : MonoBehaviour
{
    [SerializeField] private MeshRenderer _meshRenderer;
    [SerializeField] private Material activatedMaterial;
    [SerializeField] private Material deactivatedMaterial;
    [Inject] private AudioManager _audioManager;
    public List<AudioClip> sounds = new();
    private int _currentSoundIndex = 0;

    public void ToggleActivated(bool activated)
    {
        _meshRenderer.sharedMaterial = activated ? activatedMaterial : deactivatedMaterial;
    }
    
    public void InjectSounds(List<AudioClip> sounds)
    {
        this.sounds = sounds;
    }

    public void PlaySound()
    {
        // The index moves forward after each use; with 3 clips, the plays go 0, 1, 2, 0.
        _audioManager.PlaySoundOneShot(sounds[_currentSoundIndex++], 0.7f);
        if (_currentSoundIndex >= sounds.Count)
        {
            _currentSoundIndex = 0;
        }
    }
}
