/*
 * Flashes a SpriteRenderer to a blink color a given number of times and then returns it to its
 * earlier color. Calling Blink during a blink restores the saved color before stopping the running
 * coroutine, so the next run saves the real color rather than the blink color.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public class RendererBlinker : MonoBehaviour
{
    [System.Serializable]
    public class BlinkData
    {
        public int numberOfBlinks;
        public float timeBetweenBlinks;
        public Color blinkColor = Color.white;
    }

    [SerializeField] SpriteRenderer _renderer;
    [SerializeField] BlinkData _defaultData;

    public bool isBlinking {
        get;
        private set;
    }

    private Color originalColor;

    public void BlinkUsingDefaultData()
    {
        Blink(_defaultData);
    }

    public void Blink(BlinkData data)
    {
        if (isBlinking)
        {
            _renderer.color = originalColor;
            // Stops every coroutine on this component, not only the blink.
            StopAllCoroutines();
        }

        StartCoroutine(_Blink(data));
    }

    private IEnumerator _Blink(BlinkData data)
    {
        originalColor = _renderer.color;
        isBlinking = true;

        for (int i = 0; i < data.numberOfBlinks; i++)
        {
            _renderer.color = data.blinkColor;
            // Each blink spends half its period on and half off; 4 blinks at 0.2 s take 0.8 s.
            yield return new WaitForSeconds(data.timeBetweenBlinks * 0.5f);
            _renderer.color = originalColor;
            yield return new WaitForSeconds(data.timeBetweenBlinks * 0.5f);
        }

        isBlinking = false;
    }
}
