/*
 * Holds one file icon's type index and label, and raises onHitFloorOrBelowIt when the icon touches
 * a collider whose name starts with "Bottom" or falls below y = -10.
 */
using UnityEngine;
using UnityEngine.Events;

public class RecycleBinIcon : MonoBehaviour
{
    public int index; //The extension index

    [SerializeField] private SuperTextMesh nameText;
    [SerializeField] private SuperTextMesh shadowText;
    [SerializeField] private GameObject _destructionEffect;
    public UnityEvent onHitFloorOrBelowIt;

    public void Initialize(int index, string name) {
        this.index = index;

        nameText.text = name;
        shadowText.text = name;
    }
    
    private void Update() {
        // This check repeats every frame while the icon is below the line, so the event keeps
        // firing until a listener removes the object.
        if(transform.position.y < -10) {
            onHitFloorOrBelowIt.Invoke();
        }
    }

    private void OnCollisionEnter2D(Collision2D collision) {
        if (collision.collider.name.StartsWith("Bottom")) {
            onHitFloorOrBelowIt.Invoke();
        }
    }

    public void SelfDestructBad() {
        Destroy(gameObject);
        // Destroy is deferred to the end of the frame, so the position is still valid when the
        // effect is placed.
        Instantiate(_destructionEffect).transform.position = transform.position;
    }
}
