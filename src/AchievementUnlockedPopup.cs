/*
 * Shows a one-time achievement toast. A Show method picks the normal or corrupted icon, sets the
 * name text and starts Enter. Enter fades the canvas group in while sliding the icon's parent up
 * from the offscreen height to 0, waits five seconds, then fades and slides it back down and
 * destroys the popup's object.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class AchievementUnlockedPopup : MonoBehaviour
{
    public Sprite normalIcon;
    public Sprite corruptedIcon;
    [SerializeField] Image icon;
    [SerializeField] SuperTextMesh nameText;
    public float entranceTime = 0.5f;
    public float exitTime = 0.4f;
    /// <summary>
    /// Anchored y of the icon's parent while hidden: the entry tween runs from here to 0 and the
    /// exit tween runs from 0 back to here.
    /// </summary>
    const float heightOffscreen = -94;
    
    [ContextMenu("Test show - Normal")]
    public void TestShowNormal() {
        ShowNormal("Test Achievement!");
    }

    [ContextMenu("Test show - Corrupted")]
    public void TestShowCorrupted() {
        ShowCorrupted("Corrupted Achievement!");
    }
    
    public void ShowNormal(string name) {
        icon.sprite = normalIcon;
        nameText.text = name;
        StartCoroutine(Enter());
    }

    public void ShowCorrupted(string name) {
        icon.sprite = corruptedIcon;
        nameText.text = name;
        StartCoroutine(Enter());
    }

    /// <summary>
    /// Enter ends by destroying the object, so each popup instance can be shown only once.
    /// </summary>
    public IEnumerator Enter() {
        var rectTrans = icon.transform.parent.GetComponent<RectTransform>();

        // The fade lasts a fixed half second whatever entranceTime is, and it is not awaited; only
        // the slide is waited on.
        GetComponent<CanvasGroup>().DOFade(1, 0.5f).SetEase(Ease.OutSine);
        yield return DOTween
            .To(() => heightOffscreen, value => rectTrans.anchoredPosition = new Vector2(rectTrans.anchoredPosition.x, value), 0, entranceTime)
            .SetEase(Ease.Linear)
            .WaitForCompletion();
        // WaitForSeconds uses scaled time, so a stopped time scale also holds the popup on screen.
        yield return new WaitForSeconds(5);

        GetComponent<CanvasGroup>().DOFade(0, 0.5f).SetEase(Ease.InSine);
        yield return DOTween
            .To(() => 0, value => rectTrans.anchoredPosition = new Vector2(rectTrans.anchoredPosition.x, value), heightOffscreen, exitTime)
            .SetEase(Ease.Linear)
            .WaitForCompletion();

        Destroy(gameObject);
    }
}
