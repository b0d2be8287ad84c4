/*
 * Drives fullscreen overlays: a color flash, a fade layer, a shader dissolve, looping static with
 * sound, and localized text that appears whole, fades in and out, or reveals word by word. Tweens
 * carry string ids so groups can be stopped with DOTween.Kill. The last text key is remembered so
 * a language refresh can translate the text again, or rebuild only the word list while a reveal
 * runs. Sound channels come from the audio manager and are destroyed when their effect ends.
 */
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using DG.Tweening;
using System;

public class ScreenEffectsManager : MonoBehaviour
{
    [SerializeField] UIFadeable flashImage;
    [SerializeField] Image fadeImage;
    [SerializeField] Image transitionImage;
    [SerializeField] Image staticNoiseImage;
    public SuperTextMesh fullscreenText;
    [SerializeField]
    private UIFadeable playerLivesUI;
    [SerializeField]
    private UIFadeable scoreUI;
    [SerializeField] AudioClip staticNoiseSFX;
    [SerializeField] AudioClip vortexSFX;
    
    [Inject] AudioManager _audioManager;
    [Inject] LocalizationService _localizationService;

    public float dissolveWaitTime = 2;
    bool _fullscreenTextVisibility;
    public bool isDramaticTextPlaying { get; private set; }

    const string flashScreenId = "screenEffectsManager_flashScreen";
    const string screenFadeId = "screenEffectsManager_Fade";
    const string screenDramaticTextId = "screenEffectsManager_DramaticText";
    const string screenDissolveId = "screenEffectsManager_Dissolve";
    /// <summary>
    /// Words of the current translation, split on spaces; replaced on a language refresh while a
    /// reveal plays.
    /// </summary>
    string[] _dramaticTextWords;
    /// <summary>
    /// Null whenever static is off, so it also acts as the on flag for ToggleStatic.
    /// </summary>
    AudioManager.Channel _staticChannel;

    public bool fullscreenTextVisibility {
        get
        {
            return _fullscreenTextVisibility;
        }
        set
        {
            _fullscreenTextVisibility = value;
            if (_fullscreenTextVisibility)
            {
                fullscreenText.GetComponent<UIFadeable>().Show();
            }
            else
            {
                fullscreenText.GetComponent<UIFadeable>().Hide();
            }
        }
    }
    public string currentFullscreenTextKey
    {
        get; set;
    }

    private void Awake()
    {
        // Gives this image its own material instance, so writing _DissolveThreshold leaves the
        // shared material asset unchanged.
        transitionImage.material = new Material(transitionImage.material);
    }

    private void Start()
    {
        _localizationService.onLocalizationRefreshLate.AddListener((languageCode) =>
        {

            // Text is only replaced when a key is set and the new language has it; otherwise the
            // old text stays.
            if(!string.IsNullOrEmpty(currentFullscreenTextKey) && _localizationService.HasTranslation(currentFullscreenTextKey))
            {

                // During a reveal the running tween rewrites the text every update, so only the
                // word list is swapped; setting the full text here would show every word at once.
                if (isDramaticTextPlaying)
                {
                    RebuildDramaticTextWords();
                    return;
                }

                // Translations hold line breaks as a literal backslash and n, which become real
                // newlines here.
                fullscreenText.text = _localizationService.GetTranslation(currentFullscreenTextKey).Replace("\\n", "\n");
                
            }
        });
    }
    public void KillAllScreenTweens()
    {
        DOTween.Kill(flashScreenId);
        DOTween.Kill(screenFadeId);
        DOTween.Kill(screenDissolveId);
    }
    public void FlashScreen(Color color, float fadeOutTime = 0.3f, float delay = 0)
    {
        // The group alpha is reset because ClearAllScreenEffects sets it to 0; the visible fade
        // runs on the image color's alpha.
        flashImage.canvasGroup.alpha = 1;
        flashImage.gameObject.SetActive(true);
        Image image = flashImage.GetComponent<Image>();
        image.color = color;

        image.DOFade(0, fadeOutTime).SetDelay(delay).SetId(flashScreenId).OnComplete(() =>
        {
            flashImage.gameObject.SetActive(false);
        });
    }
    public Tween FadeIn(Color color, float time = 1, float delay = 0, Action onComplete = null)
    {
        return Fade(1, color, time, delay, onComplete);
    }
    public Tween FadeOut(Color color, float time = 1, float delay = 0, Action onComplete = null)
    {
        return Fade(0, color, time, delay, onComplete);
    }
    public Tween Fade(float toAlpha, Color color, float time = 1, float delay = 0, Action onComplete = null)
    {
        // With zero or negative time the final alpha is set at once, onComplete runs synchronously
        // and null is returned instead of a tween.
        if(time > 0)
        {
            // Keeps the current alpha so only the tint changes and the tween starts from the
            // layer's present opacity.
            fadeImage.color = new Color(color.r, color.g, color.b, fadeImage.color.a);
            return fadeImage.DOFade(toAlpha, time).SetDelay(delay).SetId(screenFadeId).OnComplete(() =>
            {
                onComplete?.Invoke();
            });
        }
        else
        {
            fadeImage.color = new Color(color.r, color.g, color.b, toAlpha);
            onComplete?.Invoke();
        }
        return null;
    }

    public void SetFadeColor(Color color)
    {
        this.fadeImage.color = color;
    }

    public void KillFadeTween()
    {
        DOTween.Kill(screenFadeId);
    }

    public void ToggleStatic(bool toggle)
    {
        if (toggle)
        {
            // Repeated enable calls reuse the channel instead of starting a second loop.
            if (_staticChannel == null)
            {
                _staticChannel = _audioManager.CreateNewChannel(staticNoiseSFX, true, true);
                _staticChannel.audioSource.loop = true;
            }
        }
        else
        {
            // Disabling while already off only hides the noise image.
            _staticChannel?.Destroy();
            _staticChannel = null;
        }
        staticNoiseImage.gameObject.SetActive(toggle);
    }
    public void SetFullscreenTextColor(Color color)
    {
        this.fullscreenText.color = color;
        fullscreenText.Rebuild();
    }
    public void SetFullscreenText(string textKey, Vector3 offset, float size = 52, float showTime = 0, params string[] translationArguments)
    {
        currentFullscreenTextKey = textKey;
        // string.Format throws on a null argument array, so null becomes one empty string and any
        // {0} in the translation formats as empty.
        if(translationArguments == null)
        {
            translationArguments = new string[] { "" };
        }
        fullscreenText.text = string.Format(_localizationService.GetTranslation(textKey), translationArguments).Replace("\\n", "\n");
        fullscreenText.size = size;
        fullscreenText.baseOffset = offset;
        fullscreenText.Rebuild();
        fullscreenText.GetComponent<UIFadeable>().Show(showTime);
    }
    public void HideFullscreenText(float time)
    {
        fullscreenText.GetComponent<UIFadeable>().Hide(time);    
    }
    public Coroutine SetFullscreenTextFade(string textKey, float timeToStay, Vector3 offset, float size = 52)
    {
        currentFullscreenTextKey = textKey;
        string text = _localizationService.GetTranslation(textKey).Replace("\\n", "\n");
        return StartCoroutine(_SetFullscreenTextFade(text, timeToStay, offset, size));
    }
    /// <summary>
    /// The text on screen fades in and out in an inconsequential length of time
    /// </summary>
    public Coroutine SetFullscreenTextFadeNoTranslations(string text, float timeToStay, Vector3 offset, float size = 52)
    {
        return StartCoroutine(_SetFullscreenTextFade(text, timeToStay, offset, size));
    }
    System.Collections.IEnumerator _SetFullscreenTextFade(string text, float timeToStay, Vector3 offset, float size)
    {
        fullscreenText.text = text;
        fullscreenText.size = size;
        fullscreenText.baseOffset = offset;
        fullscreenText.Rebuild();
        // Total run is fadeTime plus timeToStay, then fadeTime again; with timeToStay 3 the
        // coroutine ends after 5 seconds.
        int fadeTime = 1;
        fullscreenText.GetComponent<UIFadeable>().Show(fadeTime);
        yield return new WaitForSeconds(fadeTime + timeToStay);
        fullscreenText.GetComponent<UIFadeable>().Hide(fadeTime);
        yield return new WaitForSeconds(fadeTime);
    }
    /// <summary>
    /// Show the entire text over a duration and randomly split up the words
    /// </summary>
    public void DramaticText(string textKey, float time, Vector3 offset, Action onComplete = null, Action<int> onWordAppear = null)
    {
        // Cleared in OnComplete; the language refresh handler reads it to decide between
        // rebuilding words and replacing the text.
        isDramaticTextPlaying = true;

        currentFullscreenTextKey = textKey;
        RebuildDramaticTextWords();

        string textToPresent = "";
        // Hidden words keep alpha 0 rather than being left out, so every word is always in the
        // string and the line layout stays the same as words appear.
        var color = new Color(1, 1, 1, 0);


        fullscreenText.GetComponent<UIFadeable>().Show();
        fullscreenText.baseOffset = offset;
        fullscreenText.text = "";

        var progress = 0f;
        int currentIterator = 0;
        // Progress runs linearly from 0 to 1 over time, and each update rebuilds the whole string
        // from it.
        DOTween.To(() => progress, (value) =>
        {
            progress = value;
        },
        1,
        time)
            .OnStart(() => onWordAppear?.Invoke(0))
            .OnUpdate(() =>
        {
            textToPresent = "";
            for (int i = 0; i < _dramaticTextWords.Length; i++)
            {
                // Word i shows once i divided by the word count is below progress; with 4 words,
                // word 0 shows right after start, word 1 past 0.25 and word 3 past 0.75.
                bool shouldBeVisible = (float)i / _dramaticTextWords.Length < progress;
                color.a = shouldBeVisible ? 1 : 0;
                // textKey is reused here as scratch for one word wrapped in an RGBA color tag.
                textKey = "<c=" + ColorUtility.ToHtmlStringRGBA(color) + ">" + _dramaticTextWords[i] + "</c>";
                textToPresent += textKey + " ";
                // Word 0 is reported from OnStart; later words are reported once each as the
                // highest visible index grows, and several words crossing in one update are each
                // reported in order.
                if (shouldBeVisible && i > currentIterator)
                {
                    currentIterator = i;
                    onWordAppear?.Invoke(i);
                }
            }
            fullscreenText.text = textToPresent;
        })
            .SetId(screenDramaticTextId)
            .OnComplete(() =>
            {
                isDramaticTextPlaying = false;
                onComplete?.Invoke();
            }).SetEase(Ease.Linear);
    }
    void RebuildDramaticTextWords()
    {
        // Trimming stops edge spaces from producing empty first or last words.
        var text = _localizationService.GetTranslation(currentFullscreenTextKey).Trim();
        _dramaticTextWords = text.Split(' ');
    }

    public void SetScreenDissolveValue(float value)
    {
        // Writes to the material actually rendered, the same one DissolveScreen tweens.
        this.transitionImage.materialForRendering.SetFloat("_DissolveThreshold", value);
    }
    public void DissolveScreen()
    {
        // Starts fully covered at threshold 1 and clears the fade layer and camera background,
        // then tweens to 0 over dissolveWaitTime and hides the image.
        transitionImage.gameObject.SetActive(true);
        Material mat = transitionImage.materialForRendering;
        mat.SetFloat("_DissolveThreshold", 1);
        fadeImage.color = new Color(0, 0, 0, 0);
        Camera.main.backgroundColor = new Color(0, 0, 0, 0);
        DOTween.To(() =>
        {
            // Reads the current value from the material on each step rather than a cached copy.
            return mat.GetFloat("_DissolveThreshold");
        },
        (newValue) =>
        {
            mat.SetFloat("_DissolveThreshold", newValue);
        },
        0,
        dissolveWaitTime).SetId(screenDissolveId).OnComplete(() =>
        {
            transitionImage.gameObject.SetActive(false);
        });
        // The vortex sound rises from silence to 0.7 over 0.5 seconds, then fades to 0 over 2
        // seconds and destroys its channel, independent of dissolveWaitTime.
        var vortexChannel = _audioManager.CreateNewChannel(vortexSFX, true, true);
        vortexChannel.audioSource.volume = 0;

        vortexChannel.FadeVolume(0.7f, 0.5f, () =>
        {
            vortexChannel.FadeVolume(0, 2, () =>
            {
                vortexChannel.Destroy();
            });
        });
    }
    
    /// <summary>
    /// Both HUD toggles fade over a fixed 0.3 seconds.
    /// </summary>
    public void ToggleHealthUI(bool toggle)
    {
        if(toggle)
        {
            playerLivesUI.Show(0.3f);
        }
        else
        {
            playerLivesUI.Hide(0.3f);
        }
    }

    public void ToggleScoreUI(bool toggle)
    {
        if (toggle)
        {
            scoreUI.Show(0.3f);
        }
        else
        {
            scoreUI.Hide(0.3f);
        }
    }

    public void ClearAllScreenEffects()
    {
        // Values are set instantly without killing tweens, so a fade or dissolve still running
        // would keep writing over them unless KillAllScreenTweens is called first.
        SetScreenDissolveValue(0f);
        fadeImage.color = new Color(0, 0, 0, 0);
        fullscreenText.GetComponent<UIFadeable>().Hide(0);
        // Only the flash group's alpha is zeroed; FlashScreen sets it back to 1 before each flash.
        flashImage.canvasGroup.alpha = 0;
    }
}
