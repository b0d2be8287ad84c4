// Stand-in for Cinemachine's CinemachineTargetGroup: weighted members; the group's transform sits at the centre of their bounding box.
using System;
using UnityEngine;

namespace Cinemachine
{
    public class CinemachineTargetGroup : MonoBehaviour
    {
        [Serializable]
        public struct Target
        {
            public Transform target;
            public float weight;
            public float radius;
        }

        public Target[] m_Targets = new Target[0];

        public void AddMember(Transform t, float weight, float radius)
        {
            int index = m_Targets.Length;
            Array.Resize(ref m_Targets, index + 1);
            m_Targets[index] = new Target { target = t, weight = weight, radius = radius };
        }

        public void RemoveMember(Transform t)
        {
            int index = Array.FindIndex(m_Targets, m => m.target == t);
            if (index < 0) return;
            Target[] kept = new Target[m_Targets.Length - 1];
            Array.Copy(m_Targets, 0, kept, 0, index);
            Array.Copy(m_Targets, index + 1, kept, index, kept.Length - index);
            m_Targets = kept;
        }

        void LateUpdate() => UpdateGroupPosition();

        /// <summary>Moves the group to the centre of the box around its members with a weight above zero (each widened by its radius).</summary>
        internal void UpdateGroupPosition()
        {
            bool any = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;
            foreach (Target member in m_Targets)
            {
                if (member.target == null || member.weight <= 0f) continue;
                Vector3 p = member.target.position;
                Vector3 r = new Vector3(member.radius, member.radius, member.radius);
                if (!any)
                {
                    min = p - r;
                    max = p + r;
                    any = true;
                    continue;
                }
                min = Vector3.Min(min, p - r);
                max = Vector3.Max(max, p + r);
            }
            if (any) transform.position = (min + max) * 0.5f;
        }
    }
}
