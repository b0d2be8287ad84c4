using UnityEngine;

/// <summary>
/// Marks an object that can press a WeightButton. The button checks only presence and enabled,
/// never this value.
/// </summary>
public class Weight : MonoBehaviour
{
    public float weight;
    // Start is called before the first frame update
    void Start()
    {
        
    }
}
