/*
 * Editor-created asset holding an ordered list of delay-and-change steps, plus a reset flag.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "Twitch pattern data", menuName = "Data/Twitch pattern data")]
public class TwitchPatternData : ScriptableObject
{
    [SerializeField] public ChangeData[] changes;
    [SerializeField] public bool resetOnLoop = false;

    [Serializable]
    public struct ChangeData
    {
        /// <summary>
        /// Counted against an integer loop, so fractional values round up: 2.5 waits three frames.
        /// </summary>
        [SerializeField] public float framesDelay;
        [SerializeField] public float deltaChange;
    }
}
