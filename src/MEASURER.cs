/*
 * Measures a jump: a coroutine records a 2D rigidbody's position each frame while it rises, then
 * logs the climb as a fraction of screen height.
 */
using System.Collections;
using UnityEngine;

public class MEASURER : MonoBehaviour {
    public void StartMeasuringJump(Rigidbody2D player) {
        StartCoroutine(_Jump(player));
    }

    IEnumerator _Jump(Rigidbody2D player) {
        Vector2 startHeight = player.position;
        Vector2 endHeight = Vector2.zero;

        while (player.velocity.y >= 1) {
            endHeight = player.position;
            yield return new WaitForEndOfFrame();
        }
        // Copying x keeps only the vertical distance.
        endHeight.x = startHeight.x;

        startHeight = Camera.main.WorldToScreenPoint(startHeight);
        endHeight = Camera.main.WorldToScreenPoint(endHeight);

        Debug.LogError(Vector2.Distance(endHeight, startHeight) / Screen.height);
    }
}
