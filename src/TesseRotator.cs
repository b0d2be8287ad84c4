/*
 * Spins a tesseract in three rotation planes each frame and cycles its material's hue.
 */
using UnityEngine;

public class TesseRotator : MonoBehaviour
{
    public Tesseract target;
    public MeshRenderer meshRenderer;
    public float kRotationSpeed = 16f;
    public float hueSpeed = 0.01f;

    void Awake()
    {
        // Assigns a copy of the material, so the hue changes below apply to this renderer's own
        // material.
        meshRenderer.sharedMaterial = new Material(meshRenderer.material);
    }

    // Update is called once per frame
    void Update()
    {
        // Rotation is scaled by frame time, so kRotationSpeed is an amount per second.
        float speed = kRotationSpeed * Time.deltaTime;
        target.rotationXY += speed;
        target.rotationZX += speed;
        target.rotationYW += speed;
        Color.RGBToHSV(meshRenderer.sharedMaterial.GetColor("_Color"), out var h, out var s, out var v);
        // Hue moves by hueSpeed each frame, without frame-time scaling. Example: 0.995 + 0.01 =
        // 1.005, which wraps to 0.005.
        h += hueSpeed;
        if (h >= 1f)
        {
            h -= 1f;
        }
        meshRenderer.sharedMaterial.SetColor("_Color", Color.HSVToRGB(h, s, v));
    }
}
