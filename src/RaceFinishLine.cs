/*
 * Reports finish-line crossings to the race while it is running. Objects without a RaceContestant
 * are ignored. The player's entries and exits are passed on with a true or false flag, and other
 * contestants are counted only on entry.
 */
using UnityEngine;

public class RaceFinishLine : MonoBehaviour
{
    public LaifuStage_Race race;

    void OnTriggerEnter2D(Collider2D collision)
    {
        HandleCollision(collision, true);
    }

    void OnTriggerExit2D(Collider2D collision)
    {
        HandleCollision(collision, false);
    }

    public void HandleDash(Dasher dasher, RaycastHit2D hit, Dasher.DashPoint dashPoint)
    {
    }

    void HandleCollision(Collider2D collision, bool enter)
    {
        if (!race.isRacing)
            return;
        
        var contestant = collision.GetComponent<RaceContestant>();
        if (contestant == null)
            return;
        
        if (contestant.isPlayer)
        {
            // Mathf.Sign returns 1 for zero, so a player standing exactly on the line counts as
            // the positive side.
            float finishLineSide = Mathf.Sign(collision.transform.position.x - transform.position.x);
            if (enter)
            {
                // Player events count only while the player's center is at or right of the line.
                // Example: player x = 5, line x = 3 gives a sign of 1, so the tick is sent.
                if (finishLineSide < 0)
                {
                    return;
                }
                race.PlayerFinishLineTick(true);
            }
            else
            {
                if (finishLineSide < 0)
                {
                    return;
                }
                race.PlayerFinishLineTick(false);
            }
        }
        else
        {
            // Non-player contestants are counted on entry only, so their exits never tick.
            if (!enter)
                return;
            
            race.FairyFinishLineTick();
        }
    }

    [ContextMenu("ForcePlayerPositiveTick")]
    public void ForcePlayerPositiveTick()
    {
        // Context-menu helper that sends a player entry tick without any collision.
        race.PlayerFinishLineTick(true);
    }
}
