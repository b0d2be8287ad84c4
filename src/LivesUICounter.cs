/*
 * Shows a lives count: setting lives stores the value and writes it into the text label.
 */
using UnityEngine;

public class LivesUICounter : MonoBehaviour
{
    [SerializeField] TMPro.TextMeshProUGUI _text;
    public UIFadeable uiFadeable;

    int _lives;
    public int lives
    {
        get => _lives;
        set
        {
            _lives = value;
            _text.text = _lives.ToString();
        }
    }
}
