/*
 * Runs a timed orb attack. It grows the inner units of every chain, spreads the orbs to distance
 * 8, holds for 10 s, then shrinks and disables those units and returns the orbs to their default
 * distance. With the defaults this takes 3 + 10 + 1 = 14 s before onAttackComplete fires.
 * Meanwhile a temporary follower object tracks the player's X at ground height and is destroyed at
 * the end. CancelAttack and ForceFinishTweens stop the coroutines and kill the tweens that use
 * this component as their id.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;
using Zenject;

public class CaptainTutorialRotatingOrbsAttack : MonoBehaviour
{
    public float orbsExpandTime = 3f;
    public float disappearTime = 1f;
    [SerializeField] private Transform _catainTutorial;
    [SerializeField] private Transform _catainTutorialMiddlePos;
    [SerializeField] private Transform _groundPoint;
    [SerializeField] private Rotator orbRotator;
    [SerializeField] private CaptainTutorialFight captainTutorialFight;
    public UnityEvent onAttackComplete;

    [Inject] private PlayerInputController _player;

    public void RunAttack()
    {
        StartCoroutine(_RunAttack());
    }

    private IEnumerator _RunAttack()
    {
        var playerFollower = new GameObject("PlayerFollower").transform;

        var followerCoroutine = StartCoroutine(UpdatePlayerFollower(playerFollower));

        for (int i = 0; i < captainTutorialFight.chains.Count; i++)
        {
            // Starting at 1 and stopping before Count - 1 skips the first and last unit of each
            // chain; chains with fewer than 3 units are left alone.
            for (int j = 1; j < captainTutorialFight.chains[i].Count - 1; j++)
            {
                // The growth always takes 2 s, whatever orbsExpandTime is.
                captainTutorialFight.chains[i][j].DOScale(1.0f, 2.0f).SetId(this);
            }
        }

        captainTutorialFight.SetOrbsDistance(8.0f, orbsExpandTime);
        // Waits out the spread, then holds the attack for 10 more seconds.
        yield return new WaitForSeconds(orbsExpandTime);
        yield return new WaitForSeconds(10.0f);

        for (int i = 0; i < captainTutorialFight.chains.Count; i++)
        {
            for (int j = 1; j < captainTutorialFight.chains[i].Count - 1; j++)
            {
                var unit = captainTutorialFight.chains[i][j];
                // unit is declared inside the loop, so each callback disables its own unit.
                unit.DOScale(0.0f, disappearTime).OnComplete(() => unit.gameObject.SetActive(false)).SetId(this);
            }
        }

        captainTutorialFight.SetOrbsDistance(captainTutorialFight.defaultOrbsDistance, disappearTime);

        // The follower stops updating before its object is destroyed.
        StopCoroutine(followerCoroutine);

        yield return new WaitForSeconds(disappearTime);
        Destroy(playerFollower.gameObject);

        // Stops any other coroutines started on this component, such as the follower loop or
        // another run of this attack.
        StopAllCoroutines();

        onAttackComplete.Invoke();
    }

    public void CancelAttack()
    {
        StopAllCoroutines();
        // Kills the growth and shrink tweens tagged with this component before starting a fresh
        // shrink.
        DOTween.Kill(this);

        for (int i = 0; i < captainTutorialFight.chains.Count; i++)
        {
            for (int j = 1; j < captainTutorialFight.chains[i].Count - 1; j++)
            {
                var unit = captainTutorialFight.chains[i][j];
                unit.DOScale(0.0f, disappearTime).OnComplete(() => unit.gameObject.SetActive(false)).SetId(this);
            }
        }

        // Eases the rotator's Z rotation per frame to 1.5 over disappearTime.
        DOTween.To(()=> orbRotator.rotationPerFrame.z,(value)=> orbRotator.rotationPerFrame.z = value, 1.5f, disappearTime).SetId(this);
        captainTutorialFight.SetOrbsDistance(captainTutorialFight.defaultOrbsDistance, disappearTime);
    }

    public void ForceFinishTweens()
    {
        StopAllCoroutines();
        DOTween.Kill(this);

        // Kills this component's own tweens and then delegates the rest of the fight's tweens to
        // StopFightTweens.
        captainTutorialFight.StopFightTweens();
    }

    private IEnumerator UpdatePlayerFollower(Transform follower)
    {
        while (true)
        {
            if (follower != null && _player != null)
                follower.position = new Vector3(_player.transform.position.x, _groundPoint.position.y, 0.0f);

            yield return null;
        }
    }
}
