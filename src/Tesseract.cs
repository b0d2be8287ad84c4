using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A four-dimensional hypercube, drawn as the edges of its perspective projection into 3D in the
/// mesh of the MeshFilter beside it. The three angles (degrees) turn it in the xy, zx and yw
/// planes; TesseRotator advances them, and the mesh follows every frame.
/// </summary>
public class Tesseract : MonoBehaviour
{
    public float rotationXY;
    public float rotationZX;
    public float rotationYW;
    // How far the viewpoint sits from the centre along w; corners nearer to it look larger.
    public float projectionDistance = 3f;

    private static readonly Vector4[] Corners = CreateCorners();
    private static readonly int[] EdgeIndices = CreateEdgeIndices();

    private readonly Vector3[] _vertices = new Vector3[Corners.Length];
    private Mesh _mesh;

    private void Awake()
    {
        _mesh = new Mesh();
        Project();
        _mesh.vertices = _vertices;
        _mesh.SetIndices(EdgeIndices, MeshTopology.Lines, 0);
        GetComponent<MeshFilter>().mesh = _mesh;
    }

    private void LateUpdate()
    {
        Project();
        _mesh.vertices = _vertices;
    }

    private void Project()
    {
        for (int i = 0; i < Corners.Length; i++)
        {
            Vector4 corner = Corners[i];
            Rotate(ref corner.x, ref corner.y, rotationXY);
            Rotate(ref corner.z, ref corner.x, rotationZX);
            Rotate(ref corner.y, ref corner.w, rotationYW);
            float scale = 1f / (projectionDistance - corner.w);
            _vertices[i] = new Vector3(corner.x * scale, corner.y * scale, corner.z * scale);
        }
    }

    // Turns the point by degrees within the plane of axes a and b, from a towards b.
    private static void Rotate(ref float a, ref float b, float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(radians);
        float sin = Mathf.Sin(radians);
        float newA = a * cos - b * sin;
        b = a * sin + b * cos;
        a = newA;
    }

    // The 16 corners (±1, ±1, ±1, ±1); bit k of the index gives the sign of coordinate k.
    private static Vector4[] CreateCorners()
    {
        var corners = new Vector4[16];
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = new Vector4(
                (i & 1) == 0 ? -1f : 1f,
                (i & 2) == 0 ? -1f : 1f,
                (i & 4) == 0 ? -1f : 1f,
                (i & 8) == 0 ? -1f : 1f);
        }

        return corners;
    }

    // The 32 edges join corners that differ in exactly one coordinate: two indices per edge.
    private static int[] CreateEdgeIndices()
    {
        var indices = new List<int>();
        for (int i = 0; i < 16; i++)
        {
            for (int bit = 1; bit < 16; bit <<= 1)
            {
                if ((i & bit) == 0)
                {
                    indices.Add(i);
                    indices.Add(i | bit);
                }
            }
        }

        return indices.ToArray();
    }
}
