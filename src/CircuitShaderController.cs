/*
 * Drives an animated circuit shader on one sprite by advancing its own clock each frame and
 * writing it to the material's _Time2 property, scaled by speedMultiplier. Awake first swaps in a
 * private copy of the material, so every later property write, including the Freeze and Unfreeze
 * tweens, lands on that copy. While frames run slowly, it lowers the shader's _Iterations count
 * one step at a time.
 */
using DG.Tweening;
using UnityEngine;

public class CircuitShaderController : MonoBehaviour
{
    public float speedMultiplier = 1f;
    public bool autoAdjustPerformanceMode = true;
    [SerializeField] private SpriteRenderer _spriteRenderer;

    private float _time;
    private int _iterations;

    private int _numberOfFramesCounted;
    private float accumulatedFPS;

    private void Awake()
    {
        // Clone the material so the saved value in the asset is not changed
        _spriteRenderer.sharedMaterial = new Material(_spriteRenderer.sharedMaterial);
        _iterations = _spriteRenderer.sharedMaterial.GetInt("_Iterations");
    }

    private void Update()
    {
        _time += Time.deltaTime * speedMultiplier;
        _spriteRenderer.sharedMaterial.SetFloat("_Time2", _time);

        // Performance adjusting
        if (autoAdjustPerformanceMode && _iterations > 5)
        {
            _numberOfFramesCounted++;
            // This holds elapsed seconds rather than a rate. Together with the frame count it
            // measures frames per one-second window, so 40 frames in that second is below 45 and
            // drops one iteration.
            accumulatedFPS += Time.deltaTime;

            if(accumulatedFPS >= 1f)
            {
                if(_numberOfFramesCounted < 45)
                {
                    SetAsPerformanceMode();
                }

                accumulatedFPS = 0f;
                _numberOfFramesCounted = 0;
            }
        }
    }

    [ContextMenu("Freeze")]
    public void Freeze()
    {
        var grayScaleLength = 2.5f;

        // Both tweens run together over 2.5 seconds. Speed eases to 0.1, not zero, so the circuit
        // still crawls, while the grayscale blend goes to 1.
        DOTween.To(() => speedMultiplier, (value) => speedMultiplier = value, 0.1f, grayScaleLength)
            .SetEase(Ease.InOutSine).SetLink(gameObject);
        DOTween.To(() => _spriteRenderer.sharedMaterial.GetFloat("_GrayScaleLerpValue"), 
            (value) => _spriteRenderer.sharedMaterial.SetFloat("_GrayScaleLerpValue", value), 
            1f, grayScaleLength).SetEase(Ease.InOutSine).SetLink(gameObject);
    }

    [ContextMenu("Unfreeze")]
    public void Unfreeze()
    {
        var grayScaleLength = 2f;

        DOTween.To(() => speedMultiplier, (value) => speedMultiplier = value, 1f, grayScaleLength)
            .SetEase(Ease.InOutSine).SetLink(gameObject);
        DOTween.To(() => _spriteRenderer.sharedMaterial.GetFloat("_GrayScaleLerpValue"),
            (value) => _spriteRenderer.sharedMaterial.SetFloat("_GrayScaleLerpValue", value),
            0f, grayScaleLength).SetEase(Ease.InOutSine).SetLink(gameObject);
    }

    public void SetGrayscaleValue(float value)
    {
        _spriteRenderer.sharedMaterial.SetFloat("_GrayScaleLerpValue", value);
    }

    /// <summary>
    /// This writes the shader value directly without touching _time, so the next Update overwrites
    /// it.
    /// </summary>
    public void SetTime(float value)
    {
        _spriteRenderer.sharedMaterial.SetFloat("_Time2", value);
    }

    private void SetAsPerformanceMode()
    {
        _iterations--;
        _spriteRenderer.sharedMaterial.SetInt("_Iterations", _iterations);
    }
}
