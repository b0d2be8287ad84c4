// Stand-in for UnityEngine.Mesh, MeshTopology and MeshFilter: vertices, indices and bounds kept; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _indices = new int[0];

        public MeshTopology topology { get; private set; }
        public Bounds bounds { get; set; }

        /// <summary>Setting the vertices recalculates the bounds, as Unity does.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }

        /// <summary>
        /// Submesh is ignored here, and one index list serves every submesh; Unity keeps indices
        /// per submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            _indices = (int[])indices.Clone();
            this.topology = topology;
        }

        public int[] GetIndices(int submesh) => (int[])_indices.Clone();

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Unity's mesh getter makes a per-filter copy, but this one returns the shared mesh
        /// itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}
