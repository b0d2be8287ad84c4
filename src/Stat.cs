using UnityEngine;

/// <summary>
/// A whole-number stat of an entity, such as its lives. Nothing in the game modifies a stat, so
/// the final value is the base value.
/// </summary>
public class Stat : MonoBehaviour
{
    public int baseValue;

    public int finalValue => baseValue;
}
