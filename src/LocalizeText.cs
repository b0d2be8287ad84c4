/*
 * Keeps the SuperTextMesh on this object showing the translation for key. The text is applied once
 * the LocalizationService is injected and initialized, and again each time the service raises its
 * late refresh event.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

[RequireComponent(typeof(SuperTextMesh))]
public class LocalizeText : MonoBehaviour
{
    /* ======================================================================== */
    // Fields

    // Vars

    public string key;

    // References

    SuperTextMesh _superTextMeshText;

    // Events

    public UnityEvent onTextChanged;

#pragma warning disable 0649

    // Injections

    [Inject] LocalizationService _localizationService;

#pragma warning restore 0649

    /* ======================================================================== */
    // Unity methods

    void Awake()
    {
        _superTextMeshText = GetComponent<SuperTextMesh>();
    }

    void OnEnable()
    {
        StartCoroutine(DelayedEnable());
    }

    IEnumerator DelayedEnable()
    {
        // Waits frame by frame until injection sets the service, which can happen after OnEnable.
        while (_localizationService == null)
        {
            yield return null;
        }

        // Before Initialize finishes, the text is left alone; the late refresh raised by
        // Initialize's SetLanguage call can fill it in.
        if (_localizationService.isInitialized)
        {
            ApplyTranslation();
        }

        _localizationService.onLocalizationRefreshLate.AddListener(ApplyTranslation);
    }

    void OnDisable()
    {
        if (_localizationService)
        {
            // Unity's object check also skips a destroyed service.
            _localizationService.onLocalizationRefreshLate.RemoveListener(ApplyTranslation);
        }
    }

    /* ======================================================================== */
    // Localization

    public void ApplyTranslation(string languageCode = null)
    {
        // The languageCode parameter only lets this method serve as a UnityEvent<string> listener;
        // it is not read.
        _superTextMeshText.text = _localizationService.GetTranslation(key, fallbackToEnglish: true)
            .Trim(); // needed to cleanup that the SuperText calculates correct text width
        _superTextMeshText.Rebuild();

        onTextChanged.Invoke();
    }
}
