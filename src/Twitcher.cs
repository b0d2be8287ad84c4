/*
 * Animates a transform's Euler rotation with an endless coroutine that applies each pattern step
 * after its frame delay, scaled per axis. Enabling starts it when rotation data is set. Disabling
 * stops it and restores the starting rotation.
 */
using System;
using System.Collections;
using UnityEngine;

public class Twitcher : MonoBehaviour
{
    [SerializeField] public TwitchPatternData posData;
    [SerializeField] public TwitchPatternData rotData;
    [SerializeField] public Vector3 rotMultiplier;
    [SerializeField] public TwitchPatternData scaleData;

    /// <summary>
    /// Filled by the coroutine. It is cleared after running, so a later disable without a new start
    /// restores nothing.
    /// </summary>
    private Action restoreTwitch;

    void OnEnable()
    {
        if (rotData != null)
        {
            TwitchVector3(() => transform.eulerAngles, (newValue) => transform.eulerAngles = newValue, rotData, rotMultiplier);
        }
    }

    void OnDisable()
    {
        // Stopping first keeps the coroutine from writing again after the restore.
        StopAllCoroutines();
        if (restoreTwitch != null)
        {
            restoreTwitch();
            restoreTwitch = null;
        }
    }

    void TwitchVector3(Func<Vector3> getter, Action<Vector3> setter, TwitchPatternData data, Vector3 multiplier)
    {
        StartCoroutine(_TwitchVector3(getter, setter, data, multiplier));
    }
    IEnumerator _TwitchVector3(Func<Vector3> getter, Action<Vector3> setter, TwitchPatternData data, Vector3 multiplier)
    {
        Vector3 originalValue = getter.Invoke();
        restoreTwitch = () => setter(originalValue);
        Vector3 currentValue = originalValue;
        while (true)
        {
            for (int i = 0; i < data.changes.Length; i++)
            {
                TwitchPatternData.ChangeData change = data.changes[i];
                // Yields one frame per count; k runs 0, 1, 2 for a delay of 2.5.
                for (int k = 0; k < change.framesDelay; k++)
                {
                    yield return null;
                }
                // One scalar drives all axes: delta 2 with multiplier (0, 1, 0.5) adds (0, 2, 1).
                currentValue += new Vector3(
                    change.deltaChange * multiplier.x,
                    change.deltaChange * multiplier.y,
                    change.deltaChange * multiplier.z
                );
                setter(currentValue);
            }
            // Without a reset, changes keep accumulating from pass to pass.
            if (data.resetOnLoop)
            {
                currentValue = originalValue;
                setter(originalValue);
            }
        }
    }
}
