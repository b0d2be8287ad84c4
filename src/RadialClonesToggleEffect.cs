/*
 * Reveals a sprite by spawning copies of it one after another at points on a circle around it.
 * Each copy slides in over an equal slice of the total time and fades in, while the target's alpha
 * rises in steps. When all copies have arrived, the target is set to full alpha and every copy is
 * destroyed.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public class RadialClonesToggleEffect : MonoBehaviour, IToggleEffect
{
    [System.Serializable]
    public class Data
    {
        public int clonesCount = 6;
        public float time = 1.0f;
        public float cloneStartDistance = 1.0f;
        public float angleOffset;
        public bool reverseAngle;
        public AnimationCurve cloneMovementEase;
        public AnimationCurve cloneFadeTween;
        public SpriteRenderer targetSpriteRenderer;
    }

    public Data data;
    public UnityEvent onCloneCreated;
    public UnityEvent onCloneReachedTarget;
    public UnityEvent onComplete;

    private SpriteRenderer[] _clones;

    public void Hide()
    {
    }

    public void Show()
    {
        StartCoroutine(_Show());
    }

    private IEnumerator _Show()
    {
        data.targetSpriteRenderer.color = new Color(data.targetSpriteRenderer.color.r, data.targetSpriteRenderer.color.g, data.targetSpriteRenderer.color.b, 0);
        _clones = new SpriteRenderer[data.clonesCount];
        // The total time is split evenly: 6 clones over 1 s gives about 0.167 s each. With 0
        // clones the loop is skipped and the target jumps straight back to full alpha.
        float timePerClone = data.time / data.clonesCount;
        WaitForSeconds waitPerClone = new WaitForSeconds(timePerClone);

        float anglePerClone = 360.0f / data.clonesCount;
        Vector2 angleVector = Vector2.up;
        // reverseAngle flips only the sign of the starting offset; the step between clones stays
        // anglePerClone, which is 60° for 6 clones.
        angleVector = angleVector.Rotate(data.angleOffset * (data.reverseAngle ? -1 : 1));

        for (int i = 0; i < data.clonesCount; i++)
        {
            SpriteRenderer clone = CreateClone(data.targetSpriteRenderer);
            clone.transform.position = data.targetSpriteRenderer.transform.position + (Vector3)angleVector * data.cloneStartDistance;

            Vector3 initialPos = clone.transform.position;

            // Tweens a 0-to-1 value and lerps toward the target's current position on each update,
            // so the clones follow a moving target. The unclamped lerp lets the ease curve
            // overshoot, and SetLink kills the tween with the clone.
            DOTween.To(() => { return 0f; }, (value) => { clone.transform.position = Vector3.LerpUnclamped(initialPos, data.targetSpriteRenderer.transform.position, value); }, 1f, timePerClone).SetEase(data.cloneMovementEase).SetLink(clone.gameObject);
            clone.color = new Color(clone.color.r, clone.color.g, clone.color.b, 0);
            // Clone i and the target both fade to (i+1)/count: with 6 clones that is 1/6, then
            // 2/6, and so on up to 1.
            clone.DOFade(1.0f / data.clonesCount * (i + 1), timePerClone).SetEase(data.cloneFadeTween).SetLink(clone.gameObject);
            data.targetSpriteRenderer.DOFade(1.0f / data.clonesCount * (i + 1), timePerClone).SetEase(data.cloneFadeTween).SetLink(data.targetSpriteRenderer.gameObject);

            angleVector = angleVector.Rotate(anglePerClone);
            _clones[i] = clone;
            onCloneCreated.Invoke();
            // Each clone finishes its travel before the next one spawns, which is why
            // onCloneReachedTarget follows this wait.
            yield return waitPerClone;
            onCloneReachedTarget.Invoke();
        }

        data.targetSpriteRenderer.color = new Color(data.targetSpriteRenderer.color.r, data.targetSpriteRenderer.color.g, data.targetSpriteRenderer.color.b, 1);

        foreach (SpriteRenderer renderer in _clones)
        {
            Destroy(renderer.gameObject);
        }

        onComplete.Invoke();
    }

    private SpriteRenderer CreateClone(SpriteRenderer targetSpriteRenderer)
    {
        SpriteRenderer newClone = new GameObject("Clone").AddComponent<SpriteRenderer>();
        // Parenting sets the clone's scale relative to the target, and unparenting keeps the
        // resulting world scale, so the clone matches the target's size.
        newClone.transform.parent = targetSpriteRenderer.transform;
        newClone.transform.localScale = Vector3.one;
        newClone.transform.parent = null;
        newClone.color = targetSpriteRenderer.color;
        newClone.sprite = targetSpriteRenderer.sprite;
        newClone.sharedMaterial = targetSpriteRenderer.sharedMaterial;

        return newClone;
    }
}
