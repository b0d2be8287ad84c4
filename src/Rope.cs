/*
 * Draws a rope through its control points with a LineRenderer. Once released, it follows the first
 * point's vertical fall each physics step. The first line point moves by the fall distance, and
 * the last segment grows or shrinks along its own direction by the same amount. A segment that
 * would shrink past zero is dropped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Rope : MonoBehaviour
{
    public Transform targetA => controlPoints[0];
    public Rigidbody2D targetARigidBody => controlPoints[0].GetComponent<Rigidbody2D>();
    public Transform targetB => controlPoints[controlPoints.Length-1];
    public Transform[] controlPoints;

    [SerializeField] private LineRenderer _lineRenderer;

    void Awake()
    {
        // Positions are taken in world or local space to match the renderer's useWorldSpace
        // setting. At least two control points are needed, because the follow loop reads the last
        // two points.
        _lineRenderer.positionCount = controlPoints.Length;
        var positions = new Vector3[controlPoints.Length];
        for (int i = 0; i < controlPoints.Length; ++i)
        {
            positions[i] = _lineRenderer.useWorldSpace ? controlPoints[i].position : controlPoints[i].localPosition;
        }
        _lineRenderer.SetPositions(positions);
    }

    public void ReleaseTargetB()
    {
        // Makes the first control point's body dynamic so physics moves it, then starts tracking
        // it.
        targetARigidBody.isKinematic = false;
        StartCoroutine(RopeFollowTarget());
    }
    
    IEnumerator RopeFollowTarget()
    {
        var rigidbody = targetARigidBody;
        float lastY = rigidbody.position.y;
        var waitFrame = new WaitForFixedUpdate();
        // Skips one physics step before the loop, so the first difference is measured after the
        // body has started moving.
        yield return waitFrame;
        do
        {
            float diff = rigidbody.position.y - lastY;
            var start = _lineRenderer.GetPosition(0);
            _lineRenderer.SetPosition(0, start + new Vector3(0, diff, 0));
            var end = _lineRenderer.GetPosition(_lineRenderer.positionCount-1);
            var prev = _lineRenderer.GetPosition(_lineRenderer.positionCount-2);
            float dist = Vector2.Distance(end, prev);

            // Example: the body drops 0.5 and the last segment is 0.3 long, so 0.3 - 0.5 = -0.2.
            // The last point is dropped and the new last segment shrinks by 0.2.
            if (dist + diff < 0)
            {
                _lineRenderer.positionCount--;
                end = _lineRenderer.GetPosition(_lineRenderer.positionCount-1);
                prev = _lineRenderer.GetPosition(_lineRenderer.positionCount-2);
                diff = dist + diff;
            }
            var dir = (end - prev).normalized;
            // A negative difference moves the end back toward the previous point. Example: a
            // segment of length 2 with diff = -0.5 becomes 1.5.
            end += dir * diff;

            _lineRenderer.SetPosition(_lineRenderer.positionCount-1, end);
            
            lastY = rigidbody.position.y;
            yield return waitFrame;
        } while (rigidbody.velocity.y != 0);
    }
}
