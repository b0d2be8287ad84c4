using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// When recyclebin icons are matched with the corresponding bins, it invokes the event. This handles destroying the icons as well.
/// </summary>

public class RecycleBin : MonoBehaviour
{
    public UnityEvent onInitialize, onCorrect, onIncorrect;

    int _index;
    public void Initialize(int index)
    {
        _index = index;
        onInitialize.Invoke();
    }

    private void OnTriggerEnter2D(Collider2D collision)
    {
        // Other trigger colliders are ignored, so only an icon's solid collider counts.
        if (collision.isTrigger) return;

        var icon = collision.GetComponent<RecycleBinIcon>();
        if (icon != null)
        {
            if (icon.index == _index)
                onCorrect.Invoke();
            else
                onIncorrect.Invoke();

            // The icon is destroyed whether or not it matched this bin.
            Destroy(icon.gameObject);
        }
    }
}
