/*
 * Shows Yarn dialogue lines and option lists inside a bubble that tracks a transform's screen
 * position. DoRunLine puts the bubble into line mode, and SetOptions with DoRunOptions put it into
 * options mode. In both modes ForceRefresh sizes the bubble, the option rows and the texts from
 * the measured text bounds, then calls RefreshBubblePosition to place the bubble on screen. Update
 * moves the bubble again whenever the followed transform has changed. Each option text's
 * completion adds to _numberOfOptionsDoneReading, and SelectOption uses that count to decide
 * whether a press reveals all option text or chooses the option.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Yarn;
using Yarn.Unity;
using Button = UnityEngine.UI.Button;
using Component = UnityEngine.Component;
using Vector2 = UnityEngine.Vector2;


/// <summary>
/// An implementation of DialogueUI that displays lines in a speech bubble
/// that follows the speaking character.
/// </summary>
public class DialogueBubble : DialogueUI
{
    [SerializeField] GameObject bubbleOptions;
    [SerializeField] private GameObject bubbleGameObject;
    [SerializeField] private RectTransform rightEdge;
    [SerializeField] private RectTransform continueMarker;
    [SerializeField] private RectTransform _chupchik;
    /// <summary>
    /// Width limit in canvas reference units; ForceRefresh clamps the text and the bubble to it.
    /// </summary>
    [SerializeField] private float _maximumWidth;

    public Transform transformToFollow { get; set; }
    public Vector2 automaticAnchorOffset;
    public Vector2 manualAnchorOffset;
    public float chupchikXOffset = 0;
    public bool reverseChupchik { get; set; }
    
    /// <summary>
    /// True while DoRunOptions waits out the option reveal animation; SelectOption ignores every
    /// press during that time.
    /// </summary>
    public bool isWaitingForButtonsAnimation = false;
    /// <summary>
    /// One duration shared by the row and text tweens in SetOptions and by the realtime wait in
    /// DoRunOptions, so the input block ends when the animation does.
    /// </summary>
    private float _buttonsAnimationTime = 0.5f;
    
    RectTransform _rectTransform;
    RectTransform _bubbleRectTransform;
    RectTransform _mainTextRectTransform;
    
    /// <summary>
    /// Summed widths of the bubble's decorative children, computed once in Awake and added to the
    /// text width to get the bubble width.
    /// </summary>
    float _sidesSize;

    /// <summary>
    /// Incremented by each option text's completion event and reset to 0 by SetOptions for each new
    /// option set.
    /// </summary>
    int _numberOfOptionsDoneReading = 0;
    /// <summary>
    /// Number of options in the current set, or 0 in line mode. The main text's completion listener
    /// shows the continue marker only when this is 0.
    /// </summary>
    int _numberOfActiveOptions = 0;

    /// <summary>
    /// Main text width in reference units, cached by ForceRefresh and reused by
    /// RefreshBubblePosition for the right edge and the _chupchik clamp.
    /// </summary>
    float _mainTextWidth;

    CanvasScaler _canvasScaler;

    /// <summary>
    /// Controls whether input functionality is enabled, and shows or
    /// hides the continue marker accordingly.
    /// </summary>
    public override bool enableDialogueInput
    {
        get
        {
            return base.enableDialogueInput;
        }
        // Turning input on shows the continue marker only once the line has finished reading, so
        // it does not appear mid-line; turning input off hides it in every case.
        set
        {
            base.enableDialogueInput = value;
            if (value == true)
            {
                if (isReading == false)
                {
                    continueMarker.gameObject.SetActive(true);
                }
            }
            else
            {
                continueMarker.gameObject.SetActive(false);
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();

        _rectTransform = GetComponent<RectTransform>();
        _bubbleRectTransform = bubbleGameObject.GetComponent<RectTransform>();
        _mainTextRectTransform = mainText.GetComponent<RectTransform>();
        _canvasScaler = GetComponentInParent<CanvasScaler>();

        // The search includes inactive children and the bubble root itself, which is why the root,
        // the main text and _chupchik are left out of the sum.
        var rectTransforms = bubbleGameObject.GetComponentsInChildren<RectTransform>(true);
        foreach (var r in rectTransforms)
        {
            if(r != _mainTextRectTransform && r.gameObject != bubbleGameObject && r.gameObject != _chupchik.gameObject)
                _sidesSize += r.sizeDelta.x;
        }

        // When the main text finishes, the continue marker appears only in line mode and only
        // while input is enabled.
        mainText.onCompleteEvent.AddListener(() =>
        {
            if (enableDialogueInput == true && _numberOfActiveOptions == 0)
            {
                continueMarker.gameObject.SetActive(true);
            }
        });

        // Every option text, active or not, gets a counting listener, so the count works for
        // whichever rows SetOptions turns on.
        var buttons = bubbleOptions.GetComponentsInChildren<SuperTextMesh>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            var rect = buttons[i].transform.parent.GetComponent<RectTransform>();
            buttons[i].onCompleteEvent.AddListener(() =>
            {
                _numberOfOptionsDoneReading++;
            });
        }
    }

    void Update()
    {
        // Repositions only when the target reports a change, instead of doing it every frame.
        if (transformToFollow != null && transformToFollow.hasChanged)
        {
            RefreshBubblePosition();
        }
    }

    /// <summary>
    /// A guarded ForceRefresh: it does nothing unless a target is set, that target has changed, and
    /// the main text is still reading.
    /// </summary>
    public void Refresh()
    {
        if (transformToFollow == null)
        {
            return;
        }
        
        if (transformToFollow.hasChanged == false)
        {
            return;
        }
        
        if (mainText.reading == false)
        {
            return;
        }

        ForceRefresh();
    }

    protected override void OnLanguageRefresh(string languageCode)
    {
        base.OnLanguageRefresh(languageCode);
        ForceRefresh();
    }

    [ContextMenu("Force refresh")]
    public void ForceRefresh()
    {
        // Converts screen pixels to the CanvasScaler's reference units by height. For example, a
        // reference height of 1080 on a 2160-pixel screen gives 0.5, so a text 600 pixels wide
        // counts as 300 units.
        float ratio = _canvasScaler.referenceResolution.y / Screen.height;
        _mainTextWidth = (mainText.finalBottomRightTextBounds.x - mainText.finalBottomLeftTextBounds.x) * ratio;
        float mainTextHeight = (mainText.finalTopLeftTextBounds.y - mainText.finalBottomLeftTextBounds.y) * ratio;

        // The content width is the widest of the main text and the active option texts. The option
        // loop assumes the texts come back in the same order that SetOptions fills them.
        float deltaX = _mainTextWidth;
        if (_numberOfActiveOptions > 0)
        {
            SuperTextMesh[] buttonsText = bubbleOptions.GetComponentsInChildren<SuperTextMesh>(true);
            for (int i = 0; i < _numberOfActiveOptions; i++)
            {
                float buttonTextWidth = (buttonsText[i].finalBottomRightTextBounds.x - buttonsText[i].finalBottomLeftTextBounds.x) * ratio;
                if (buttonTextWidth > deltaX)
                {
                    deltaX = buttonTextWidth;
                }
            }
        }

        // For example, with _maximumWidth 500 and a widest text of 620, the main text is resized
        // to 500 wide and deltaX becomes 500.
        if (deltaX >= _maximumWidth)
        {
            _mainTextRectTransform.sizeDelta = new Vector2(_maximumWidth, mainTextHeight);
            deltaX = _maximumWidth;
        }

        // For example, deltaX 300 and _sidesSize 60 give a bubble 360 wide; the height is the text
        // height plus a fixed 40.
        float sizeDelta = deltaX + _sidesSize;
        _bubbleRectTransform.sizeDelta = new Vector2(sizeDelta, mainTextHeight + 40);

        // The options container takes the bubble's width and keeps its own height.
        var rt = bubbleOptions.GetComponent<RectTransform>();
        rt.sizeDelta =
            new Vector2(sizeDelta, bubbleOptions.GetComponent<RectTransform>().sizeDelta.y);
        if (_numberOfActiveOptions > 0)
        {
            SuperTextMesh[] buttonsText = bubbleOptions.GetComponentsInChildren<SuperTextMesh>(true);
            for (int i = 0; i < _numberOfActiveOptions; i++)
            {
                var text = buttonsText[i];
                // Each option text is rebuilt before its bounds are read for the row height.
                text.Rebuild();
                float textHeight = (text.finalTopLeftTextBounds.y - text.finalBottomLeftTextBounds.y) * ratio;
                var parentRect = text.transform.parent.GetComponent<RectTransform>();
                // The row is 19 taller than its text. The text is inset by 20 only when sizeDelta
                // exceeds _maximumWidth, which happens once the clamped width plus _sidesSize
                // passes the limit.
                parentRect.sizeDelta = new Vector2(sizeDelta, textHeight + 19);
                int m = sizeDelta > _maximumWidth ? 20 : 0;
                text.GetComponent<RectTransform>().sizeDelta = new Vector2(sizeDelta - m, textHeight);
            }
        }

        RefreshBubblePosition();
    }

    public void RefreshBubblePosition()
    {
        if (transformToFollow == null)
        {
            return;
        }

        float ratio = _canvasScaler.referenceResolution.y / Screen.height;

        // Keeps rightEdge aligned with the right side of the main text, using the width cached by
        // ForceRefresh.
        rightEdge.anchoredPosition = new Vector2(mainText.GetComponent<RectTransform>().anchoredPosition.x + _mainTextWidth, 0);

        // Projects the target through Camera.main to screen pixels, scales the result into
        // reference units, and adds both anchor offsets.
        Vector2 screenPosition = Camera.main.WorldToScreenPoint(transformToFollow.position);
        Vector2 targetPosition = screenPosition * ratio;
        Vector2 rectPosition = Vector2.zero;
        targetPosition.y += automaticAnchorOffset.y + manualAnchorOffset.y;
        targetPosition.x += automaticAnchorOffset.x + manualAnchorOffset.x;
        Vector2 sizeDelta = _rectTransform.sizeDelta;

        int pivotYOffset = 15; // To avoid clipping the background by the bottom edge of the screen..
        // Keeps the whole bubble on screen. For example, with ratio 0.5, Screen.width 3840 and a
        // bubble 400 wide, x is limited to 0..1520; the upper y limit is lowered by a further 15.
        rectPosition.x = Mathf.Clamp(targetPosition.x, 0,
            Screen.width * ratio - sizeDelta.x);
        rectPosition.y = Mathf.Clamp(targetPosition.y, 0,
            Screen.height * ratio - sizeDelta.y - pivotYOffset);
        _rectTransform.anchoredPosition = rectPosition;

        // This is the target's x relative to the bubble's left edge. For example, a target at 1000
        // units and a bubble at 900 with no offset gives 100. The position is clamped to
        // 15.._mainTextWidth, the sprite is mirrored once the unclamped value passes the text
        // width, and reverseChupchik flips it again.
        float localChupchikX = screenPosition.x * ratio - rectPosition.x + chupchikXOffset;
        _chupchik.anchoredPosition =
            new Vector2(
                Mathf.Clamp(localChupchikX, 15,
                    _mainTextWidth),
                _chupchik.anchoredPosition.y);
        _chupchik.localScale = new Vector3(
            (localChupchikX > _mainTextWidth ? -1 : 1) * (reverseChupchik ? -1 : 1), 1, 1);
    }

    protected override IEnumerator DoRunLine(string localizedText, Action onComplete)
    {
        // Line mode: the bubble is clickable, the options are hidden, the continue marker waits
        // for the text, and _chupchik is shown.
        bubbleGameObject.gameObject.SetActive(true);
        bubbleGameObject.GetComponent<Button>().enabled = true;

        bubbleOptions.SetActive(false);
        continueMarker.gameObject.SetActive(false);
        _chupchik.gameObject.SetActive(true);

        var speaker = GetDialogueCharacterForLine(localizedText);
        
        // The bubble switches to the line's speaker only when a follow target is already set and a
        // speaker was found.
        if (transformToFollow != null && speaker != null)
        {
            transformToFollow = speaker.transform;
        }

        // The first step of base.DoRunLine sets the new text, so ForceRefresh measures this line.
        // The wait for input that the step yields then runs, and after it the rest of the line.
        var coroutine = base.DoRunLine(localizedText, onComplete);
        coroutine.MoveNext();
        ForceRefresh();
        
        yield return coroutine.Current;
        yield return coroutine;
    }

    protected override IEnumerator DoRunOptions(OptionSet optionsCollection,
        ILineLocalisationProvider localisationProvider, Action<int> selectOption)
    {
        // Stores the set, the provider and the callback for the base class before the rows are
        // built.
        _localisationProvider = localisationProvider;
        _currentOptionSet = optionsCollection;
        currentOptionSelectionHandler = selectOption;
        _areOptionsActive = true;

        SetOptions(optionsCollection, _localisationProvider);

        onOptionsStart?.Invoke();
        ForceRefresh();
        // Blocks SelectOption for the same realtime span as the unscaled reveal tweens started in
        // SetOptions.
        isWaitingForButtonsAnimation = true;
        yield return new WaitForSecondsRealtime(_buttonsAnimationTime);
        isWaitingForButtonsAnimation = false;
        
        // Polls once per frame until waitingForOptionSelection, which SetOptions set to true, is
        // cleared.
        while (waitingForOptionSelection)
        {
            yield return null;
        }
        
        _areOptionsActive = false;
        bubbleOptions.gameObject.SetActive(false);
            
        if (_isDialogueActive == false) // check if the dialogue has ended, hide bubble if yes
        {
            bubbleGameObject.gameObject.SetActive(false);
        }

        onOptionsEnd?.Invoke();
    }

    protected override void SetOptions(OptionSet optionsCollection, ILineLocalisationProvider localisationProvider)
    {
        // Options mode: the bubble can't be clicked, and the continue marker and _chupchik are
        // hidden.
        bubbleOptions.SetActive(true);
        bubbleGameObject.SetActive(true);
        continueMarker.gameObject.SetActive(false);
        _chupchik.gameObject.SetActive(false);

        // Resetting both counts here restarts SelectOption's reveal-or-select rule for each new
        // set.
        _numberOfOptionsDoneReading = 0;
        _numberOfActiveOptions = optionsCollection.Options.Length;

        bubbleGameObject.GetComponent<Button>().enabled = false;

        waitingForOptionSelection = true;

        var buttons = bubbleOptions.GetComponentsInChildren<SuperTextMesh>(true);
        // Rows past the option count are deactivated. If there are more options than rows, the
        // extra options get no row.
        for (int i = 0; i < buttons.Length; i++)
        {
            if (i < optionsCollection.Options.Length)
            {
                SuperTextMesh button = buttons[i];
                RectTransform textTransform = button.GetComponent<RectTransform>();
                RectTransform buttonRectTrans = buttons[i].transform.parent.GetComponent<RectTransform>();
                button.transform.parent.gameObject.SetActive(true);

                Vector2 originalSizeDelta = buttonRectTrans.sizeDelta;

                // Each row starts 20 narrower than the bubble with zero height. A tween then grows
                // the row to its stored height while the text scales from 0 to 1 in Y.
                // SetUpdate(true) runs both tweens on unscaled time.
                buttonRectTrans.sizeDelta = new Vector2(_bubbleRectTransform.sizeDelta.x - 20,
                    0);

                DOTween.To(() => 0f, (value) =>
                {
                    buttonRectTrans.sizeDelta =
                        new Vector2(buttonRectTrans.sizeDelta.x, originalSizeDelta.y * value);
                }, 1, _buttonsAnimationTime).SetUpdate(true);
                textTransform.transform.localScale = new Vector3(1, 0, 1);
                textTransform.transform.DOScaleY(1, _buttonsAnimationTime).SetUpdate(true);
                button.Text =
                    localisationProvider.GetLocalisedTextForLine(optionsCollection.Options[i].Line);
            }
            else
            {
                buttons[i].transform.parent.gameObject.SetActive(false);
            }
        }
        
        // This tween only serves as a timer: it calls ForceRefresh on every update for the length
        // of the animation, so the bubble keeps fitting the growing rows.
        DOTween.To(() => 0f, (value) =>
        {
            ForceRefresh();
        }, 1, _buttonsAnimationTime).SetUpdate(true);
    }

    public override void SelectOption(int optionID)
    {
        if (isWaitingForButtonsAnimation)
        {
            return;
        }
            
        // While any option text is still revealing, a press shows all option text instead of
        // choosing, and the next press selects the option. _numberOfActiveOptions is zeroed before
        // the base call so the main text's completion can show the continue marker again.
        if (_numberOfOptionsDoneReading < _numberOfActiveOptions)
        {
            SuperTextMesh[] buttonsText = bubbleOptions.GetComponentsInChildren<SuperTextMesh>();
            for (int i = 0; i < _numberOfActiveOptions; i++)
            {
                buttonsText[i].ShowAllText();
            }

            EventSystem.current.SetSelectedGameObject(null);
        }
        else
        {
            _numberOfActiveOptions = 0;
            base.SelectOption(optionID);
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public override void MarkLineComplete()
    {
        // Continue presses do nothing while input is disabled.
        if (enableDialogueInput == true)
        {
            base.MarkLineComplete();
            EventSystem.current.SetSelectedGameObject(null);
        }
    }
}
