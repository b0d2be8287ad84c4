/*
 * Represents one word in the boss fight that is shown, hidden and destroyed through a
 * ToggelableObject's entrance and exit animations. isVisible and isBeingDestroyed track its state,
 * so destruction waits for the exit animation when the word is still visible.
 */
using UnityEngine;

public class LaifuBoss_Word : MonoBehaviour
{
    public SuperTextMesh textMesh;
    public SuperTextMesh shadowTextMesh;
    public int wordIndex;
    public BoxCollider2D _collider;
    public AnimationCurve _appearEase;
    public bool isVisible { get; private set; } = true;
    public bool isBeingDestroyed { get; private set; }

    [SerializeField] private ToggelableObject _toggelableObject;

    // "isLocked" means you can't interactuate with the word
    public void Initialize(int index, string text, Vector3 targetScale, bool isLocked)
    {
        wordIndex = index;
        textMesh.text = text;
        shadowTextMesh.text = text;
        // A locked word loses its collider and shows grey "???" text. An unlocked word sizes its
        // collider to the bounds of the rendered text.
        if (isLocked)
        {
            _collider.enabled = false;
            textMesh.color = Color.gray;
            shadowTextMesh.color = Color.black;
            textMesh.text = "???";
            shadowTextMesh.text = "???";
        }
        else
        {
            _collider.size = textMesh.textMesh.bounds.size;
        }
        
        Show();
    }
    
    public void Show()
    {
        _toggelableObject.StartEntranceAnimation();
    }

    public void Hide()
    {
        isVisible = false;
        _toggelableObject.StartExitAnimation();
    }

    public void DestroyWord()
    {
        // Repeated calls return early here, so only one exit listener is ever added. A visible
        // word is destroyed when its exit animation reports that it is complete, while a word that
        // is already hidden is destroyed at once.
        if (isBeingDestroyed) return;
        isBeingDestroyed = true;

        _collider.enabled = false;
        
        if (isVisible)
        {
            isVisible = false;
            _toggelableObject.onHideComplete.AddListener(() =>
            {
                Destroy(gameObject);
            });
            _toggelableObject.StartExitAnimation();
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
