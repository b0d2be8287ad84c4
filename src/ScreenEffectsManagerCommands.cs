/*
 * Keeps inspector-set data for a fullscreen text chain and for a fade, and passes it to the
 * injected ScreenEffectsManager through public methods. The text chain runs as a coroutine that
 * steps through the texts in array order, then invokes onComplete. FadeIn and FadeOut are single
 * calls that pass along the color, time and delay.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class ScreenEffectsManagerCommands : MonoBehaviour
{
	public enum Command
	{
		fullscreenTextChain,
		fadeIn,
		fadeOut
	}

	[Serializable]
	public class FullscreenTextChainData
	{
		[Serializable]
		public class FullscreenTextData
		{
			public string text;
			public float holdTime;
		}

		public FullscreenTextData[] fullscreenTexts;
		public UnityEvent onComplete;
	}

	[Serializable]
	public class FadeData
	{
		public Color color;
		/// <summary>
		/// Fade length defaults to 1 when the object is created. The inspector can override it.
		/// </summary>
		public float time = 1f;
		public float delay;
	}

	public Command command;

	[SerializeField]
	private FullscreenTextChainData fullscreenTextChainData;

	[SerializeField]
	private FadeData fadeData;

	[Inject]
	private ScreenEffectsManager _screenEffectsManager;

	public void RunFullscreenTextChain()
	{
		StartCoroutine(_RunFullscreenTextChain());
	}

	private IEnumerator _RunFullscreenTextChain()
	{
		FullscreenTextChainData.FullscreenTextData[] fullscreenTexts = fullscreenTextChainData.fullscreenTexts;
		foreach (FullscreenTextChainData.FullscreenTextData fullscreenTextData in fullscreenTexts)
		{
			// Each yield waits on what SetFullscreenTextFade returns, so a text starts only after
			// the previous one has been handled. Position and size are the same for every entry.
			yield return _screenEffectsManager.SetFullscreenTextFade(fullscreenTextData.text, fullscreenTextData.holdTime, Vector3.zero, 52f);
		}
		// With an empty array, this runs during the StartCoroutine call itself.
		fullscreenTextChainData.onComplete.Invoke();
	}

	public void FadeIn()
	{
		_screenEffectsManager.FadeIn(fadeData.color, fadeData.time, fadeData.delay);
	}

	public void FadeOut()
	{
		_screenEffectsManager.FadeOut(fadeData.color, fadeData.time, fadeData.delay);
	}
}
