/*
 * Scales a GameObject's transform for squash-and-stretch effects, moves a transform onto another
 * one plus an offset, and tightens a Tilemap's bounds when the object starts. The two animation
 * methods chain short DOTween scale tweens that always end back at unit scale, while SetStretch
 * sets the scale at once with no tween.
 */
using DG.Tweening;
using UnityEngine;

public class StretchAndSquasher : MonoBehaviour
{
    public void SetStretch(float signedPercent, float stretchAmount = 0.5f)
    {
        signedPercent = signedPercent.Remap(-1, 1, 0, 1);
        float low = (1 - stretchAmount);
        float high = (1 + stretchAmount);
        // Lerp clamps its third argument to 0..1, and the two axes move in opposite directions.
        // With stretchAmount 0.5, a remapped value of 0 gives x 0.5 and y 1.5, 0.5 gives 1 and 1,
        // and 1 gives x 1.5 and y 0.5.
        float xScale = Mathf.Lerp(low, high, signedPercent);
        float yScale = Mathf.Lerp(high, low, signedPercent);

        transform.localScale = new Vector3(xScale, yScale, 1);
    }

    public void DirectionalStretchAndSquash(Vector2 velocity, float stretchAmount = 0.5f)
    {

    }

    public void SquashAnimation(Vector2 velocity, float stretchAmount = 0.5f)
    {
        // A vertical speed of 7.5 gives a percent of 0.5. With stretchAmount 0.5 the tweens go to
        // (1.25, 0.75), then to the swapped (0.75, 1.25), then back to one, taking 0.1 s each.
        // OnComplete chains them so they run one after another.
        float percent = Mathf.Clamp01(Mathf.Abs(velocity.y) / 15f); //15 is the bounce velocity when on the ground

        float low = (1 - stretchAmount);
        float high = (1 + stretchAmount);
        float squashTargetScaleX = Mathf.Lerp(1, high, percent);
        float squashTargetScaleY = Mathf.Lerp(1, low, percent);

        transform.DOScale(new Vector3(squashTargetScaleX, squashTargetScaleY, 1), 0.1f).OnComplete(() =>
        {
            transform.DOScale(new Vector3(squashTargetScaleY, squashTargetScaleX, 1), 0.1f).OnComplete(() =>
            {
                transform.DOScale(Vector3.one, 0.1f);
            });
        });
    }

    public void StretchAnimation(Vector2 velocity, float stretchAmount = 0.5f)
    {
        float percent = Mathf.Clamp01(Mathf.Abs(velocity.x) / 15f); //15 is the bounce velocity when on the ground

        float low = (1 - stretchAmount);
        float high = (1 + stretchAmount);
        float stretchTargetScaleX = Mathf.Lerp(1, low, percent);
        float stretchTargetScaleY = Mathf.Lerp(1, high, percent);

        transform.DOScale(new Vector2(stretchTargetScaleY, stretchTargetScaleX), 0.1f).OnComplete(() =>
        {
            transform.DOScale(Vector2.one, 0.1f);
        });
    }
}

public class TeleportObject : MonoBehaviour //put this on the object to teleport
{
    public Data defaultData;

    public void TeleportObjectUsingDefaultData()
    {
        // The position is set in world space, so both Transforms in defaultData must be assigned
        // before this is called.
        defaultData.targetToTeleport.position = defaultData.teleportPos.position + defaultData.offset;
    }

    [System.Serializable]
    public class Data
    {
        public Transform targetToTeleport;
        public Transform teleportPos;
        public Vector3 offset;
    }
}

public class TilemapFixer : MonoBehaviour
{
    public Grid grid;
    private void Awake()
    {
        ForceFix();
    }

    [ContextMenu("ForceFix")]
    public void ForceFix()
    {
        // Needs a Tilemap on the same GameObject. ContextMenu lets this run from the Inspector as
        // well as from Awake.
        GetComponent<UnityEngine.Tilemaps.Tilemap>().CompressBounds();
        if (grid)
        {
            grid.enabled = false;
            grid.enabled = true;
        }
    }
}
