/*
 * Makes the boss jump using the left jump when it stands left of x = 0, and the right jump
 * otherwise.
 */
using UnityEngine;

public class CaptainTutorialJump : MonoBehaviour
{
    public Transform captainTutorial;

    public JumpToLocation leftJump;
    public JumpToLocation rightJump;

    public void Jump()
    {
        if (captainTutorial.position.x < 0f)
        {
            leftJump.JumpUsingInternalData();
            return;
        }

        rightJump.JumpUsingInternalData();
    }
}
