/*
 * Makes a configured object jump in an arc to a point chosen by its serialized settings, with
 * sounds and events at the start, midpoint and landing. JumpUsingInternalData plays the jump sound
 * and works out the target from the target type. It can then clamp the target to the camera view,
 * start the arc tween, and start a coroutine that fires onJumpMid after half the jump time. The
 * tween's completion callback plays the landing sound and fires onJumpComplete. StopJump cancels
 * both the tween and the coroutine, and the audio manager and player are injected by Zenject.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class JumpToLocation : MonoBehaviour
{
    [SerializeField]
    Data data;
    [SerializeField]
    public UnityEvent onJumpMid;
    [SerializeField]
    public UnityEvent onJumpComplete;
    [Inject]
    AudioManager _audioManager;
    [Inject]
    PlayerInputController _player;
    /// <summary>
    /// Holds the most recently started arc tween so StopJump can kill it.
    /// </summary>
    Tween _tween;


    public void JumpUsingInternalData()
    {
        if (data.jumpSFX != null)
        {
            _audioManager.PlaySoundOneShot(data.jumpSFX, 0.7f);
        }

        Vector2 targetEndPoint;

        switch (data.targetType)
        {
            case Data.TargetType.target:
                {
                    targetEndPoint = data.objectToJumpTo.position;
                    break;
                }
            case Data.TargetType.playerPosition:
                {
                    targetEndPoint = (Vector2)_player.transform.position + data.relativeJumpPos;
                    break;
                }
            // The x comes from the player and the y from the moving object, for example player x
            // 3, object y -1 and offset (0, 2) give (3, 1).
            case Data.TargetType.playerXPositionTargetY:
                {
                    targetEndPoint = new Vector2(_player.transform.position.x, data.objectToMove.transform.position.y) + data.relativeJumpPos;
                    break;
                }
            case Data.TargetType.relativePosition:
                {
                    targetEndPoint = (Vector2)data.objectToMove.position + data.relativeJumpPos;
                    break;
                }
            case Data.TargetType.towardsPlayer:
                {
                    // The towards and away cases are the only ones that use jumpAwayDistance, and
                    // both clamp their candidates to the camera before the offset is added.
                    targetEndPoint = GetTowardsPlayer(data.jumpAwayDistance);
                    break;

                }
            case Data.TargetType.awayFromPlayer:
                {
                    targetEndPoint = GetAwayPosFromPlayer(data.jumpAwayDistance);
                    break;
                }
            default:
                {
                    // A target type with no case here fails loudly instead of jumping to an
                    // undefined point.
                    throw new System.NotImplementedException();
                }
        }

        Vector2 clampedTargetEndpoint = targetEndPoint;
        // This optional clamp runs after the offset is added, so it also catches offsets that push
        // a towards or away result out of view.
        if (data.clampWithinCameraFrustom)
        {
            clampedTargetEndpoint = Camera.main.GetComponent<CameraController>().ClampWorldPosToCameraFrustom(clampedTargetEndpoint, data.clampMarginWorldSpace);
        }

        _tween = ShinobiUtility.JumpObjectInArc(data.objectToMove, clampedTargetEndpoint, data.jumpStrength, data.jumpTime, data.jumpEase, () =>
        {
            if (data.landSFX != null)
            {
                _audioManager.PlaySoundOneShot(data.landSFX, data.landSFXVolume);
            }
            onJumpComplete.Invoke();
        });

        // The midpoint event runs on its own WaitForSeconds timer rather than tracking tween
        // progress, so StopJump has to stop it separately.
        StartCoroutine(CountJumpMid(data.jumpTime * 0.5f));
    }

    System.Collections.IEnumerator CountJumpMid(float time)
    {
        yield return new WaitForSeconds(time);
        onJumpMid.Invoke();
    }

    public void StopJump()
    {
        _tween?.Kill();
        // Without this, onJumpMid could still fire after the jump was stopped; it also stops any
        // other coroutine on this behaviour.
        StopAllCoroutines();
    }

    /// <summary>
    /// Clamps the two points maxDistance to the right and left of the object and keeps whichever x
    /// is farther from the player. For example, object x 0, distance 4 and player x 1 give
    /// candidates 4 (3 away) and -4 (5 away), so -4 is chosen; on a tie pos2 wins because the
    /// comparison is strict.
    /// </summary>
    Vector2 GetAwayPosFromPlayer(float maxDistance)
    {
        CameraController camCon = Camera.main.GetComponent<CameraController>();

        Vector2 pos1 = camCon.ClampWorldPosToCameraFrustom(data.objectToMove.position + new Vector3(maxDistance, 0), data.clampMarginWorldSpace);
        Vector2 pos2 = camCon.ClampWorldPosToCameraFrustom(data.objectToMove.position - new Vector3(maxDistance, 0), data.clampMarginWorldSpace);

        return new Vector2(Mathf.Abs(pos1.x - _player.transform.position.x) > Mathf.Abs(pos2.x - _player.transform.position.x) ? pos1.x : pos2.x, data.objectToMove.position.y) + data.relativeJumpPos;
    }

    /// <summary>
    /// Uses the same two clamped candidates but keeps the x nearer the player; with the numbers
    /// above (object 0, distance 4, player 1) it picks 4, and on a tie pos2 wins.
    /// </summary>
    Vector2 GetTowardsPlayer(float maxDistance)
    {
        CameraController camCon = Camera.main.GetComponent<CameraController>();

        Vector2 pos1 = camCon.ClampWorldPosToCameraFrustom(data.objectToMove.position + new Vector3(maxDistance, 0), data.clampMarginWorldSpace);
        Vector2 pos2 = camCon.ClampWorldPosToCameraFrustom(data.objectToMove.position - new Vector3(maxDistance, 0), data.clampMarginWorldSpace);

        return new Vector2(Mathf.Abs(pos1.x - _player.transform.position.x) < Mathf.Abs(pos2.x - _player.transform.position.x) ? pos1.x : pos2.x, data.objectToMove.position.y) + data.relativeJumpPos;
    }

    [System.Serializable]
    public class Data
    {
        [Header("General parameters")]
        public TargetType targetType;
        public Transform objectToMove;
        /// <summary>
        /// Read only by the target case.
        /// </summary>
        public Transform objectToJumpTo;

        [Header("Jump parameters")]
        public Vector2 relativeJumpPos;
        public AnimationCurve jumpEase;
        public float jumpTime = 1;
        public float jumpStrength = 1;
        public float jumpAwayDistance = 1;

        [Header("Clamping")]
        public bool clampWithinCameraFrustom;
        /// <summary>
        /// Used by the optional final clamp and, always, by the candidate clamps of the towards and
        /// away cases.
        /// </summary>
        public Vector2 clampMarginWorldSpace;

        [Header("SFX")]
        public AudioClip jumpSFX;
        public AudioClip landSFX;
        /// <summary>
        /// Only the landing volume is configurable; the jump sound always plays at 0.7.
        /// </summary>
        public float landSFXVolume = 1;

        public enum TargetType
        {
            target,
            playerPosition,
            playerXPositionTargetY,
            relativePosition,
            towardsPlayer,
            awayFromPlayer,
        }
    }
}
