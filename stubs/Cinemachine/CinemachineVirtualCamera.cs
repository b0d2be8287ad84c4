// Stand-in for Cinemachine's virtual cameras (ICinemachineCamera, CinemachineVirtualCameraBase, CinemachineVirtualCamera, LensSettings).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinemachine
{
    public interface ICinemachineCamera
    {
        GameObject VirtualCameraGameObject { get; }
    }

    [Serializable]
    public struct LensSettings
    {
        public float OrthographicSize;
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        static readonly List<CinemachineVirtualCameraBase> _enabled = new List<CinemachineVirtualCameraBase>();
        static int _activations;

        /// <summary>The live camera is the enabled one with the highest priority; a tie goes to the one enabled last.</summary>
        public int m_Priority = 10;

        [NonSerialized] int _activatedAt;

        static CinemachineVirtualCameraBase() => EngineHost.onReset += () => _enabled.Clear();

        public GameObject VirtualCameraGameObject => gameObject;

        void OnEnable()
        {
            _activatedAt = ++_activations;
            if (!_enabled.Contains(this)) _enabled.Add(this);
        }

        void OnDisable() => _enabled.Remove(this);

        /// <summary>Moves the camera to the pose right away.</summary>
        public void ForceCameraPosition(Vector3 pos, Quaternion rot) => transform.SetPositionAndRotation(pos, rot);

        /// <summary>Each frame, before the brain reads the pose.</summary>
        internal virtual void UpdateCameraState() { }

        internal static CinemachineVirtualCameraBase Live()
        {
            CinemachineVirtualCameraBase live = null;
            foreach (CinemachineVirtualCameraBase vcam in _enabled)
            {
                if (vcam == null || !vcam.isActiveAndEnabled) continue;
                if (live == null || vcam.m_Priority > live.m_Priority || (vcam.m_Priority == live.m_Priority && vcam._activatedAt > live._activatedAt)) live = vcam;
            }
            return live;
        }
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        const string PipelineName = "cm";

        public LensSettings m_Lens = new LensSettings { OrthographicSize = 10f };

        [SerializeField] Transform m_Follow;
        [SerializeField] Transform m_LookAt;

        /// <summary>The camera keeps the followed target centred: it takes the target's x and y and keeps its own z.</summary>
        public Transform Follow { get => m_Follow; set => m_Follow = value; }

        public Transform LookAt { get => m_LookAt; set => m_LookAt = value; }

        internal override void UpdateCameraState()
        {
            if (m_Follow == null) return;
            if (m_Follow.TryGetComponent(out CinemachineTargetGroup group)) group.UpdateGroupPosition();
            Vector3 target = m_Follow.position;
            transform.position = new Vector3(target.x, target.y, transform.position.z);
        }

        // The pipeline components (body, noise...) live on a child object, as in Cinemachine.
        Transform Pipeline(bool create)
        {
            Transform pipeline = transform.Find(PipelineName);
            if (pipeline == null && create)
            {
                pipeline = new GameObject(PipelineName).transform;
                pipeline.SetParent(transform, false);
            }
            return pipeline;
        }

        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            Transform pipeline = Pipeline(false);
            return pipeline != null ? pipeline.GetComponent<T>() : null;
        }

        public T AddCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            Transform pipeline = Pipeline(true);
            T component = pipeline.GetComponent<T>();
            return component != null ? component : pipeline.gameObject.AddComponent<T>();
        }

        public void DestroyCinemachineComponent<T>() where T : CinemachineComponentBase
        {
            T component = GetCinemachineComponent<T>();
            if (component != null) Destroy(component);
        }
    }
}
