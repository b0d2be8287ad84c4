/*
 * Spawned text that rises two units and fades out over two seconds, then destroys its own object.
 */
using DG.Tweening;
using UnityEngine;

public class ScoreGainText : MonoBehaviour
{
    public void Initialize(int scoreAmount)
    {
        SuperTextMesh text = GetComponent<SuperTextMesh>();
        text.text = "<w>" + scoreAmount.ToString();
        transform.DOLocalMoveY(2, 2).SetRelative().SetEase(Ease.OutSine);

        // Color is a struct, so alpha is changed on a copy and assigned back.
        DOTween.To(() => 1f, (value) =>
        {
            Color color = text.color;
            color.a = value;
            text.color = color;
        },
        0f,
        2).OnComplete(() =>
        {
            Destroy(gameObject);
        });
    }
}
