/*
 * Marks a collider that PlayerHitter can damage, and links it to its death sequence.
 */
using UnityEngine;

public class PlayerHittable : MonoBehaviour
{
    public PlayerDeathSequenceBase deathSequence;
}
