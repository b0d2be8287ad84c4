/*
 * Holds the targetable state of something a star can hit. A hit turns it off and fires
 * onHitByStar. ResetTarget turns it back on, either when called directly or when the hitter next
 * lands on a platform.
 */
using UnityEngine;
using UnityEngine.Events;

public class StarTarget : MonoBehaviour
{
	public bool isTargetable { get; private set; } = true;
	public UnityEvent onHitByStar;
	public UnityEvent onPlayerReachedStar;
	public UnityEvent onReset;

	public void GetHitByStar(PlatformAttachable hitterPlatformAttachable)
    {
		isTargetable = false;
		onHitByStar.Invoke();

		// The Unity object test treats a destroyed hitter like null. Without a hitter the target
		// stays untargetable until ResetTarget is called from elsewhere.
		if (hitterPlatformAttachable)
		{
			hitterPlatformAttachable.AddOnLandCallbackSingleUse((Platform platform) => {
				ResetTarget();
			});
		}
	}

	public void NotifyPlayerReached()
    {
		onPlayerReachedStar.Invoke();
    }

	public void ResetTarget()
    {
		isTargetable = true;
		onReset.Invoke();
    }
}
