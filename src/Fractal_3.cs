/*
 * Gives the sprite its own copy of the material, then feeds the current frame count to it every
 * frame.
 */
using UnityEngine;

public class Fractal_3 : MonoBehaviour
{
    private SpriteRenderer _spriteRenderer;
    
    private void Start()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
        _spriteRenderer.sharedMaterial = new Material(_spriteRenderer.sharedMaterial);
    }

    private void Update()
    {
        _spriteRenderer.sharedMaterial.SetFloat("_FrameCount", Time.frameCount);
    }
}
