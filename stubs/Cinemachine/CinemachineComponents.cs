// Stand-in for Cinemachine's pipeline components and assets that the scripts name (noise, tracked dolly, confiner, noise settings).
using UnityEngine;

namespace Cinemachine
{
    public abstract class CinemachineComponentBase : MonoBehaviour { }

    /// <summary>Camera noise: the profile is kept; nothing is rendered, so it shakes nothing.</summary>
    public class CinemachineBasicMultiChannelPerlin : CinemachineComponentBase
    {
        public NoiseSettings m_NoiseProfile;
    }

    /// <summary>A body that rides a path: the position along the path is kept.</summary>
    public class CinemachineTrackedDolly : CinemachineComponentBase
    {
        public float m_PathPosition;
    }

    /// <summary>An extension that keeps the camera inside a 2D shape; only its enabled state is used.</summary>
    public class CinemachineConfiner2D : MonoBehaviour { }

    public class NoiseSettings : ScriptableObject { }
}
