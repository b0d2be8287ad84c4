using UnityEngine;

/// <summary>
/// Sways its object back and forth along a line: from where it starts to lineEnd (relative to the
/// start, in local space) and back, once every period seconds. Callers disable it while they move
/// the object themselves; re-enabled, it goes on from where the object is.
/// </summary>
public class MoveOnLine : MonoBehaviour
{
    public Vector3 lineEnd;
    public float period = 2f;

    private Vector3 _lineStart;
    private float _time;

    private void OnEnable()
    {
        _lineStart = transform.localPosition;
        _time = 0f;
    }

    private void Update()
    {
        _time += Time.deltaTime;
        // 0 at the start, 1 at lineEnd halfway through the period, easing at both ends.
        float t = (1f - Mathf.Cos(_time / period * 2f * Mathf.PI)) * 0.5f;
        transform.localPosition = _lineStart + lineEnd * t;
    }
}
