/*
 * Marks an object as a race contestant and flags whether it is the player.
 */
using UnityEngine;

public class RaceContestant : MonoBehaviour
{
    public bool isPlayer;
}
