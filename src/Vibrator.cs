/*
 * Shakes a transform around a stored rest position by setting a random local offset every few
 * frames. With createParentToVibrate, Start wraps the object in a new parent and shakes that
 * parent, leaving the object's own local position free for other code.
 */
using DG.Tweening;
using UnityEngine;

public class Vibrator : MonoBehaviour
{
    [Tooltip("How many frames will it take for the vibration to update")]
    public int framesPerUpdate = 1;

    public Vector2 vibrationStrengh;
    public bool createParentToVibrate = false;
    private Vector3 _localPosition;
    private Vector2 offset;
    int frameCounter;
    private Transform _transformToVibrate;

    void Start()
    {
        if(createParentToVibrate)
        {
            GameObject parentObject = new GameObject(gameObject.name + "Vibrator parent");
            parentObject.transform.SetParent(gameObject.transform.parent);
            parentObject.transform.localPosition = Vector3.zero;
            parentObject.transform.localScale = Vector3.one;

            // SetParent keeps the object's world position here, so only the new parent moves when
            // the shake is applied.
            transform.SetParent(parentObject.transform);
            _transformToVibrate = parentObject.transform;
        }
        else
        {
            _transformToVibrate = transform;
        }

        _localPosition = _transformToVibrate.localPosition;
    }

    /// <summary>
    /// On the first enable OnEnable runs before Start, so the null check skips it and Start records
    /// the rest point. Later enables capture the current position as the new rest point.
    /// </summary>
    void OnEnable()
    {
        if(_transformToVibrate != null)
        {
            _localPosition = _transformToVibrate.localPosition;
        }
    }

    void Update()
    {
        // While paused, the last offset stays in place.
        if (Time.timeScale == 0)
        {
            return;
        }

        // With framesPerUpdate 3, a new offset is chosen on every third unpaused frame; a value of
        // 1 or less changes it every frame.
        if(++frameCounter >= framesPerUpdate)
        {
            // Each axis is drawn within plus or minus its strength, so a strength of (0.1, 0)
            // shakes only horizontally.
            offset.x = Random.Range(-vibrationStrengh.x, vibrationStrengh.x);
            offset.y = Random.Range(-vibrationStrengh.y, vibrationStrengh.y);

            _transformToVibrate.localPosition = _localPosition + (Vector3)(offset);
            frameCounter = 0;
        }
    }
}
