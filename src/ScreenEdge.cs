using UnityEngine;

/// <summary>
/// Has no state and runs nothing on start or per frame.
/// </summary>
public class ScreenEdge : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
