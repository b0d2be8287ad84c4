/*
 * Exposes show, hide and touched events for one gift, and the collision handler passes this gift
 * through onPlayerTouched so a listener knows which one was picked.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class LaifuBoss_Gift : MonoBehaviour
{
    public string onCollectDialogueNode;
    
    public UnityEvent onShow;
    public UnityEvent onHide;

    public UnityEvent<LaifuBoss_Gift> onPlayerTouched;
    
    public void Show()
    {
        onShow.Invoke();
    }

    public void Hide()
    {
        onHide.Invoke();
    }
    
    public void OnPlayerCollision()
    {
        onPlayerTouched.Invoke(this);
    }
}
