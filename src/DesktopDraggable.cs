/*
 * Holds a dragging flag and raises start and stop events around it, with empty virtual DragUpdate
 * and HandleClick hooks for subclasses to fill.
 */
using UnityEngine;
using UnityEngine.Events;

public class DesktopDraggable : MonoBehaviour
{
    public UnityEvent onDragStart;
    public UnityEvent onDragStop;
    public bool isDragging { get; private set; }
    
    public void StartDragging()
    {
        isDragging = true;
        onDragStart.Invoke();
    }

    public virtual void DragUpdate()
    {
        
    }

    public virtual void HandleClick()
    {
        
    }

    public void StopDragging()
    {
        isDragging = false;
        onDragStop.Invoke();
    }
}
