/*
 * Each frame, turns the object toward the camera, keeps only its yaw, then adds a fixed Euler
 * offset.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
    public Camera camera;
    public Vector3 rotationOffset;

    void Update()
    {
        transform.LookAt(camera.transform);
        transform.eulerAngles = new Vector3(0, transform.eulerAngles.y, 0) + rotationOffset;
    }
}
