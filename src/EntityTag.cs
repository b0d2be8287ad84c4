using UnityEngine;

/// <summary>
/// Marks an object with a key: an entity's root, a screen edge, or a part that
/// Entity.properties.GetObjectOfTypeWithTag looks up (e.g. "healthStat").
/// </summary>
public class EntityTag : MonoBehaviour
{
    public string key;
}
