/*
 * Makes an object act as a hoverable button. Each frame it checks what collider is under the
 * mouse. If that collider belongs to this component, it scales up to 1.5 and raises `onClick` when
 * the left button is released. Any other result scales it back to 1. `Select` and `Deselect`
 * ignore repeat calls and kill the running scale tween first.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class Phase3LoseButtons : MonoBehaviour
{
    public UnityEvent onClick;
    
    private bool _isSelected;
    
    private void Update()
    {
        Vector3 mousePos = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
        // A ray with zero direction works as a point test at the mouse's world position.
        RaycastHit2D hit = Physics2D.Raycast(mousePos, Vector2.zero);
        if (hit.collider != null)
        {
            // Only the first collider found is checked, so an overlapping button's collider can
            // deselect this one.
            if (hit.collider.GetComponent<Phase3LoseButtons>() == this)
            {
                Select();

                if (Mouse.current.leftButton.wasReleasedThisFrame)
                {
                    onClick.Invoke();
                }
            }
            else
            {
                Deselect();
            }
        }
        else
        {
            Deselect();
        }
    }

    public void Select()
    {
        if (_isSelected) return;
        
        // Stops a half-finished shrink tween so the two scale tweens do not compete.
        DOTween.Kill(this);
        
        transform
            .DOScale(new Vector3(1.5f, 1.5f, 1.5f), 0.25f)
            .SetEase(Ease.InOutSine)
            .SetLink(gameObject)
            .SetId(this);
        
        _isSelected = true;
    }
    
    public void Deselect()
    {
        if (!_isSelected) return;
        
        DOTween.Kill(this);
        
        transform
            .DOScale(Vector3.one, 0.25f)
            .SetEase(Ease.InOutSine)
            .SetLink(gameObject)
            .SetId(this);
        
        _isSelected = false;
    }
}
