/*
 * Copies one component's enabled flag onto another every frame; RefreshEnabled can also be called
 * to copy it at once.
 */
using UnityEngine;

public class ComponentEnabledTransferer : MonoBehaviour
{
    public MonoBehaviour componentToCopy;
    public MonoBehaviour componentToTransferTo;

    void Update()
    {
        RefreshEnabled();
    }

    public void RefreshEnabled()
    {
        componentToTransferTo.enabled = componentToCopy.enabled;
    }
}
