// Stand-in for Cinemachine's CinemachineBrain: each frame it puts its camera at the live virtual camera, with its lens (cuts; blend times are kept).
using System;
using UnityEngine;

namespace Cinemachine
{
    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public float m_Time;
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition m_DefaultBlend = new CinemachineBlendDefinition { m_Time = 2f };

        public ICinemachineCamera ActiveVirtualCamera => CinemachineVirtualCameraBase.Live();

        void LateUpdate()
        {
            CinemachineVirtualCameraBase live = CinemachineVirtualCameraBase.Live();
            if (live == null) return;
            live.UpdateCameraState();
            transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
            if (live is CinemachineVirtualCamera vcam && TryGetComponent(out Camera camera)) camera.orthographicSize = vcam.m_Lens.OrthographicSize;
        }
    }
}
