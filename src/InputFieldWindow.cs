/*
 * Fading popup around a TMP input field. Open positions it near a transform and stores the submit
 * and type callbacks. OnTypeCallback tracks the current text, and Submit cleans that text and
 * passes it on.
 */
using System;
using TMPro;
using UnityEngine;

public class InputFieldWindow : MonoBehaviour
{
	public UIFadeable uiFadeable;

	[SerializeField] private UIScreenSpaceClamp screenSpaceClamp;
	[SerializeField] private TMP_InputField _inputField;
	public string currentValue { get; private set; }

	private Action<string> _onSubmit;
	private Action<string> _onType;

	public void Open(Transform transformToFollow, Action<string> onSubmit, Action<string> onType = null)
	{
		if (transformToFollow != null)
		{
			screenSpaceClamp.transformToFollow = transformToFollow;
			// The offset is fixed and applies only when a transform to follow is given.
			screenSpaceClamp.anchorOffset = new Vector2(-160, 65);
			screenSpaceClamp.Clamp();
		}

		if (onSubmit == null)
		{
			Debug.LogError("onSubmit shouldn't be null");
		}

		_onSubmit = onSubmit;
		_onType = onType;

		uiFadeable.Show(0.3f);
	}

	public void Close()
	{
		uiFadeable.Hide(0.3f);
	}

	public void OnTypeCallback(string value)
	{
		currentValue = value;
		_onType?.Invoke(value);
	}

	public void Submit()
	{
		// Null when nothing has been typed since the last Clear; in that case null is passed to
		// the submit callback.
		if (currentValue != null)
		{
			// Square brackets become parentheses, and whitespace-only text becomes empty. For
			// example, " [a] " becomes " (a) " with its spaces kept, while "   " becomes "".
			currentValue = currentValue.Replace("[", "(");
			currentValue = currentValue.Replace("]", ")");

			if (currentValue.Trim() == "")
			{
				currentValue = "";
			}
		}

		_onSubmit(currentValue);
	}

	public void Clear()
	{
		_inputField.text = "";
		currentValue = "";
	}
}
