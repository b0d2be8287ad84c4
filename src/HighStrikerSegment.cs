/*
 * Sizes one tower segment vertically, tints it and labels it with its coin value.
 */
using UnityEngine;

public class HighStrikerSegment : MonoBehaviour
{
    [SerializeField]
    private SuperTextMesh coinsText;
    [SerializeField]
    private Transform graphicScaler;
    [SerializeField]
    private SpriteRenderer graphic;
    public void Initialize(float length, int coins, int largeCoins, Color color, bool showScoreText)
    {
        // Small coins count 10 and large ones 100, so 5 and 1 show 150.
        coinsText.text = showScoreText ? ((coins * 10) + (largeCoins * 100)).ToString() : "";
        graphicScaler.localScale = new Vector3(1, length, 1);
        graphic.color = color;
    }
}
