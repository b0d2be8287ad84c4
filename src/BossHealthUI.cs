/*
 * Builds a boss health bar as a column of unit images under a vertical layout group, and keeps
 * them in a queue so they can be destroyed later. FillHealth animates the bar: it clears the old
 * units and moves the panel according to the unit count. It then spawns one unit per interval with
 * a sound, and calls back after a pause. SetHealth rebuilds the bar at once with no animation.
 * Both paths clear the queue first, so units never pile up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

public class BossHealthUI : MonoBehaviour
{
    [SerializeField] private float _delayAfterHealthFills = 0.5f;
    [SerializeField] private float _timePerUnit = 0.2f;
    public float timePerUnit 
    { 
        get { return _timePerUnit;} 
        set { _timePerUnit = value;} 
    }
    [SerializeField] private VerticalLayoutGroup verticalLayoutGroup;
    [SerializeField] private Image _healthUnitPrefab;
    [SerializeField] private AudioClip _healthBarSFX;
    private Queue<Image> _healthUnits = new();
    [Inject] private AudioManager _audioManager;

    public void FillHealth(int units, Action onComplete)
    {
        StartCoroutine(_FillHealth(units, onComplete));
    }

    private IEnumerator _FillHealth(int units, Action onComplete)
    {
        ClearCurrentUnits();

        // The size fitter stays on only while units are being added, so the panel's size follows
        // them; it is turned off again after the loop.
        GetComponent<ContentSizeFitter>().enabled = true;
        float initialHeightOffset = -25;
        float unitHeightIncrement = _healthUnitPrefab.GetComponent<RectTransform>().sizeDelta.y +
                                    verticalLayoutGroup.spacing;
        // Lowers the panel by one unit height plus spacing for each unit, below -25; for example,
        // 4 units of height 20 with spacing 5 give -25 - 4*25 = -125.
        GetComponent<RectTransform>().anchoredPosition =
            new Vector2(-15, initialHeightOffset - units * unitHeightIncrement);

        // One wait object is reused for every unit, so each spawn is spaced by the interval value
        // read at the start of the fill.
        WaitForSeconds timePerUnitYieldable = new WaitForSeconds(_timePerUnit);
        for (int i = 0; i < units; i++)
        {
            _healthUnits.Enqueue(Instantiate(_healthUnitPrefab, verticalLayoutGroup.transform));
            _audioManager.PlaySoundOneShot(_healthBarSFX, 0.7f);
            yield return timePerUnitYieldable;
        }
        GetComponent<ContentSizeFitter>().enabled = false;

        yield return new WaitForSeconds(_delayAfterHealthFills);
        onComplete?.Invoke();
    }
    
    public void SetHealth(int units)
    {
        ClearCurrentUnits();

        for (int i = 0; i < units; i++)
        {
            _healthUnits.Enqueue(Instantiate(_healthUnitPrefab, verticalLayoutGroup.transform));
        }
    }

    /// <summary>
    /// Dequeues and destroys every tracked unit; on an empty queue it does nothing.
    /// </summary>
    public void ClearCurrentUnits()
    {
        while (_healthUnits.Count > 0)
        {
            Destroy(_healthUnits.Dequeue().gameObject);
        }
    }
}
