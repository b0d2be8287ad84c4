/*
 * Attack that strikes along an angle. Activate rotates it and shows a warning for the given
 * distance; when the warning completes, the lace is sized to reach the target, the camera shakes
 * and impact effects play. Colliders stay on for 20% of timeToStay and the lace lingers for the
 * other 80%, then it slides away and destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cinemachine;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

public class Lace : MonoBehaviour {
    
    [SerializeField] private WarningIndicator _warningIndicator;
    [SerializeField] private SpriteRenderer _laceSpriteRenderer;
    [SerializeField] private SpriteRenderer _lacePlastic;
    [SerializeField] private Collider2D playerHitterTrigger;
    [SerializeField] private ParticleSystem hitParticles;
    
    public float xSize;
    public UnityEvent onImpact;

    [Serializable]
    public class Data
    {
        public float distance;
        public float angle;
        public GameObject hitTarget;
        public float timeToStay = 2;
    }
    
    public void Activate(Data data) {
        transform.eulerAngles = new Vector3(0, 0, data.angle);
        _warningIndicator.ActivateWarning(data.distance);

        _warningIndicator.onComplete.AddListener(delegate
        {
            StartCoroutine(OnWarningComplete());

            IEnumerator OnWarningComplete() {
                float warningHeight = data.distance;
            
            
                float safeHeight = 2;
            
                // Stops 2 units short of the warning distance; for example, a distance of 10 gives
                // a length of 8, with the plastic tip moved to -8.
                float adjustedLength = warningHeight - safeHeight;
            
                _laceSpriteRenderer.size = new Vector2(xSize, adjustedLength);
                _lacePlastic.transform.localPosition = new Vector3(0, -adjustedLength);
                
                Camera.main.GetComponent<CameraController>().ShakeScreenWeak();
                hitParticles.gameObject.SetActive(true);
                onImpact.Invoke();

                if (data.hitTarget != null) {
                    SpriteRenderer temp =  data.hitTarget.GetComponent<SpriteRenderer>();
                    if (temp != null) {
                        var main = hitParticles.main;
                        // Tints the hit particles between the target's color and 70% of it.
                        main.startColor = new ParticleSystem.MinMaxGradient(temp.color, temp.color * 0.7f);
                    }
                }

                yield return new WaitForSeconds(data.timeToStay * 0.2f);
                
                // Disables all child colliders after 20% of timeToStay, which is 0.4 s for the
                // default of 2.
                foreach (var c in GetComponentsInChildren<Collider2D>()) {
                    c.enabled = false;
                }

                yield return new WaitForSeconds(data.timeToStay * 0.8f);

                playerHitterTrigger.enabled = false;

                float time = 0.8f;
            
                _lacePlastic.transform.parent.DOScaleX(0, time); //Fade lace plastic
                // Shrinks the plastic and slides the lace up 15 units relative over 0.8 s, then
                // destroys the whole object.
                _laceSpriteRenderer.transform.parent.DOLocalMoveY(15, time).SetRelative().OnComplete(delegate { Destroy(gameObject); });
            }
        });
    }

    void ChangeSize(SpriteRenderer spriteRenderer, float x, float y) {
        var size = spriteRenderer.size;
        size.x = x;
        size.y = y;
        spriteRenderer.size = size;
    }
    
}
