// Stand-in for Cinemachine's CinemachineImpulseSource: an impulse only shakes the rendered view, so there is nothing to move here.
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineImpulseSource : MonoBehaviour
    {
        public void GenerateImpulse() { }
    }
}
