/*
 * Animates pairs of eyes forward or back along local z, with a sideways swing out and back on the
 * way. Pairs start one after another. When eyes arrive in front, a sound plays either as a
 * one-shot or on a kept channel, and the eyes' sprite parents pulse in scale. OnDisable destroys
 * kept channels and kills the tweens tagged with this component.
 */
using Cinemachine;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

public class BootyNeckEyes : MonoBehaviour
{
    public bool addSoundToChannelList;
    public float moveSoundVolume = 0.5f;

    public BootyEye[] eyes;

    public AudioClip onMoveSoundEffect;

    [Inject] private AudioManager _audioManager;

    private List<AudioManager.Channel> _channels = new List<AudioManager.Channel>();

    public void GoFront()
    {
        // eyes holds left/right pairs, so an odd length would make eyes[i + 1] go out of range;
        // pairs start 0.4 s apart (0, 0.4, 0.8 for i = 0, 2, 4).
        for (int i = 0; i < eyes.Length; i += 2)
        {
            MoveEyeToFront(eyes[i], -1, i * 0.2f, 1);
            MoveEyeToFront(eyes[i + 1], 1, i * 0.2f, 1);
        }
    }

    public void GoBack()
    {
        for (int i = 0; i < eyes.Length; i += 2)
        {
            MoveEyeToFront(eyes[i], -1, i * 0.2f, -1);
            MoveEyeToFront(eyes[i + 1], 1, i * 0.2f, -1);
        }
    }

    private void MoveEyeToFront(BootyEye eye, float direction, float delay, float depthDirection = 1)
    {
        // MoveOnLine is turned off before the tweens write localPosition and is not turned back on
        // in this class.
        eye.GetComponent<MoveOnLine>().enabled = false;

        Vector3 posCurrent = eye.transform.localPosition;

        float posX = posCurrent.x;
        float posZ = posCurrent.z;
        float animationTime = 0.75f;

        // The eye swings 1 unit outward over half of the 0.75 s and back over the other half, so x
        // ends where it began.
        DOTween.To(() => posX, (newValue) => posX = newValue, 1 * direction, animationTime * 0.5f)
            .SetEase(Ease.InOutSine)
            .SetRelative()
            .SetId(this)
            .SetDelay(delay)
            .OnComplete(() => {
                DOTween.To(() => posX, (newValue) => posX = newValue, -1 * direction, animationTime * 0.5f)
                    .SetEase(Ease.InOutSine)
                    .SetRelative();
            });

        // Only this tween's OnUpdate writes localPosition, copying in both posX and posZ; the x
        // tweens just change the captured value. GoFront lowers z by 2 and GoBack raises it by 2.
        DOTween.To(() => posZ, (newValue) => posZ = newValue, -2 * depthDirection, animationTime)
            .SetEase(Ease.InOutSine)
            .OnUpdate(() => {
                posCurrent.x = posX;
                posCurrent.z = posZ;
                eye.transform.localPosition = posCurrent;
            })
            .SetRelative()
            .SetId(this)
            .SetDelay(delay)
            .OnComplete(() => {
                // Sound and the scale pulse happen only for GoFront arrivals.
                if (depthDirection == 1)
                {
                    if (!addSoundToChannelList)
                    {
                        _audioManager.PlaySoundOneShot(onMoveSoundEffect, moveSoundVolume);
                    }
                    else
                    {
                        AudioManager.Channel channel = _audioManager.CreateNewChannel(onMoveSoundEffect, true, true, false);
                        channel.UpdateCurrentVolume(moveSoundVolume);
                        // Kept channels stay alive until DestroyChannels runs.
                        _channels.Add(channel);
                    }

                    SpriteRenderer[] spriteRenderers = eye.GetComponentsInChildren<SpriteRenderer>();
                    Vector3 scale = new Vector3(0.2f, 0.2f, 0.2f);
                    eye.moveBlinkFactory.CreateAndRunEffect(eye.GetComponent<Entity>());
                    HashSet<Transform> scaledParents = new HashSet<Transform>();
                    foreach (SpriteRenderer spriteRenderer in spriteRenderers)
                    {
                        if (!scaledParents.Add(spriteRenderer.transform.parent))
                            continue;
                        // Each parent grows 0.2 and eases back over 0.5 s. A parent shared by
                        // several renderers gets one tween.
                        spriteRenderer.transform.parent.DOScale(spriteRenderer.transform.parent.localScale, 0.5f)
                            .From(spriteRenderer.transform.parent.localScale + scale)
                            .SetEase(Ease.OutSine);
                    }
                }
            });
    }

    public void DestroyChannels()
    {
        foreach (AudioManager.Channel channel in _channels)
            channel.Destroy();

        // Clearing afterwards keeps destroyed channels out of a later DestroyChannels call.
        _channels.Clear();
    }

    private void OnDisable()
    {
        DestroyChannels();
        DOTween.Kill(this);
    }
}
