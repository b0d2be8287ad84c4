/*
 * Holds a key's MIDI note number and switches its sprite between the configured regular, hover and
 * selected colors.
 */
using UnityEngine;

public class PianoKey : MonoBehaviour
{
    /// <summary>
    /// Compared against the MIDI note numbers; 72 is also the unshifted pitch in AudioDesktopGame.
    /// </summary>
    public int noteIndex = 72;
    [SerializeField] private Color selectedColor;
    [SerializeField] private Color hoverColor;
    [SerializeField] private Color regularColor;
    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();   
    }

    public void SetAsSelected()
    {
        _spriteRenderer.color = selectedColor; 
    }
    public void SetAsHover()
    {
        _spriteRenderer.color = hoverColor; 
    }

    public void SetAsRegular()
    {
        _spriteRenderer.color = regularColor; 
    }
}
