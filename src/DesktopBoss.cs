/*
 * Starts the boss fight: it turns Lumi's animations black, then either plays the dog's
 * transformation, moves Lumi to the start and waits four seconds, or in instant mode snaps Lumi
 * into place, before starting the first phase.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Zenject;

public class DesktopBoss : MonoBehaviour
{
    [SerializeField] private DesktopBossFirstPhase _firstPhase;
    public Desktop4 _desktop4;
    [SerializeField] private PlaySoundMonoCommand _klevTransformsSFX;
    public bool dogTransformed;

    public void StartBossFight(bool instant)
    {
        StartCoroutine(_StartBossFight(instant));
    }

    private IEnumerator _StartBossFight(bool instant)
    {
        _desktop4.SetLumiAnimationsToBlack();
        if (instant == false)
        {
            // The transformation animation and sound play only the first time; later starts use
            // lookForEnergy.
            if (dogTransformed == false)
            {
                _desktop4.dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("transformForBoss");
                _klevTransformsSFX.PlaySound();
            }
            else
            {
                _desktop4.dog.properties.GetObjectOfType<AnimationSystem>().SetAnimationByName("lookForEnergy");
            }
            
            dogTransformed = true;
            // The dog stays put during the fight, with dragging and window collisions turned off.
            _desktop4.ToggleDogDraggable(false);
            _desktop4.dog.properties.GetObjectOfType<DesktopCharacter>().allowCollisionWithDesktopWindows = false;
            
            _firstPhase.MoveLumiToStartingPosition();
            
            yield return new WaitForSeconds(4.0f);
        }
        else
        {
            _firstPhase.MoveLumiToStartingPositionImmediate();
        }
        _firstPhase.StartPhase();
    }
}
