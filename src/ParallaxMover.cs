/*
 * Moves a set of transforms every frame by an offset that is scaled per object, which gives a
 * parallax effect. With a target assigned, the offset is how far the target moved since the
 * previous frame. Without a target, the serialized amountToMoveEveryFrame is applied as a constant
 * drift on every frame.
 */
using UnityEngine;
using Cinemachine;

public class ParallaxMover : MonoBehaviour
{
    [SerializeField] private MoveData[] _objectsToMove;
    public Vector2 amountToMoveEveryFrame;
    public Transform targetToFollow;
    public Vector2 direction = Vector2.left;

    private Vector2 lastPos;

    private void Start()
    {
        if (targetToFollow != null)
        {
            lastPos = targetToFollow.position;
        }
    }

    void Update()
    {
        if (targetToFollow != null)
        {
            // This overwrites the serialized value, so a value set in the inspector only acts as a
            // constant drift while no target is assigned.
            amountToMoveEveryFrame = (Vector2)targetToFollow.position - lastPos;
        }

        if (amountToMoveEveryFrame != Vector2.zero)
        {
            Move(amountToMoveEveryFrame);
        }
        
        if(targetToFollow != null)
        {
            lastPos = targetToFollow.position;
        }
    }
    
    public void Move(Vector2 amount)
    {
        foreach (MoveData moveData in _objectsToMove)
        {
            // Vector2 multiplication is per component. With direction (-1, 0), amount (2, 1) and
            // strength 0.5, the object moves (-1, 0), so vertical target motion is dropped unless
            // direction has a y part.
            moveData.objectToMove.Translate(direction * amount * moveData.parallaxStrength);
        }
    }

    [System.Serializable]
    public class MoveData
    {
        public Transform objectToMove;
        public float parallaxStrength = 1;
    }
}
