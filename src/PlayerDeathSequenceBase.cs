/*
 * Holds a dying flag that subclasses set and that hit sources such as PlayerHitter read.
 */
using UnityEngine;

public class PlayerDeathSequenceBase : MonoBehaviour
{
    public bool isDying { get; protected set; }
}
