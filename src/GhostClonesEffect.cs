/*
 * Draws sprite copies that trail a reference SpriteRenderer. Each fixed update, UpdateLoop pushes
 * the reference's pose into a shared history, and each clone shows an entry framesDelay + 1 steps
 * older than the clone before it. StopClones makes the clones catch up along the frozen history
 * and hide one by one. CreateClonesOverDistance instead freezes the clones along a line and fades
 * them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GhostClonesEffect : MonoBehaviour
{
    [Serializable]
	public struct CloneInfo
	{
		public Color color;

		public Material overrideMaterial;
	}

	[Serializable]
	public struct PositionInfo
	{
		public Vector2 position;

		public Vector3 euler;

		public Sprite sprite;

		public bool flipX;
	}

	public int framesDelay;

	public Vector2 velocityPerUpdate;

	public List<CloneInfo> clonesInfo;

	private List<SpriteRenderer> _clones = new List<SpriteRenderer>();

	[SerializeField]
	private SpriteRenderer _referenceSpriteRenderer;

	private PositionInfo[] _recordedPositions;

	public bool areClonesActive { get; private set; }

	public Sprite sprite => _referenceSpriteRenderer.sprite;

	public Material spriteMaterial => _referenceSpriteRenderer.sharedMaterial;

	public void CreateClones()
	{
		CreateClones(_referenceSpriteRenderer);
	}

	public void CreateClones(SpriteRenderer referenceSpriteRenderer)
	{
		_referenceSpriteRenderer = referenceSpriteRenderer;
		// The history holds framesDelay + 1 slots per clone. With framesDelay 3 and 3 clones it
		// has 12 slots, and the clones read slots 0, 4 and 8.
		_recordedPositions = new PositionInfo[(framesDelay + 1) * clonesInfo.Count];
		// Every slot starts at the current pose, so the clones first sit on the reference and
		// spread out as real history arrives.
		for (int i = 0; i < _recordedPositions.Length; i++)
		{
			_recordedPositions[i].position = _referenceSpriteRenderer.transform.position;
			_recordedPositions[i].euler = _referenceSpriteRenderer.transform.eulerAngles;
			_recordedPositions[i].sprite = _referenceSpriteRenderer.sprite;
			_recordedPositions[i].flipX = _referenceSpriteRenderer.flipX;
		}
		CreateClonesInternal();
		areClonesActive = true;
		StartCoroutine(UpdateLoop());
	}

	public void CreateClonesOverDistance(Vector3 startPoint, Vector3 endPoint)
	{
		CreateClonesOverDistance(_referenceSpriteRenderer, null, startPoint, endPoint);
	}

	public void CreateClonesOverDistance(Dasher dasher, Vector3 startPoint, Vector3 endPoint)
	{
		CreateClonesOverDistance(_referenceSpriteRenderer, dasher.spriteOnDash, startPoint, endPoint);
	}

	public void CreateClonesOverDistance(SpriteRenderer referenceSpriteRenderer, Sprite sprite, Vector3 startPoint, Vector3 endPoint)
	{
		_referenceSpriteRenderer = referenceSpriteRenderer;
		_recordedPositions = new PositionInfo[(framesDelay + 1) * clonesInfo.Count];
		for (int i = 0; i < clonesInfo.Count; i++)
		{
			// Clone 0 sits at endPoint and the last clone at startPoint; with 3 clones, t is 0,
			// 0.5 and 1.
			float t = i / (clonesInfo.Count - 1f);
			Vector3 clonePosition = Vector3.Lerp(endPoint, startPoint, t);
			for (int j = 0; j < framesDelay; j++)
			{
				int slot = (framesDelay + 1) * i + j;
				_recordedPositions[slot].position = clonePosition;
				_recordedPositions[slot].euler = _referenceSpriteRenderer.transform.eulerAngles;
				_recordedPositions[slot].sprite = ((sprite == null) ? _referenceSpriteRenderer.sprite : sprite);
				_recordedPositions[slot].flipX = _referenceSpriteRenderer.flipX;
			}
		}
		CreateClonesInternal();
		for (int k = 0; k < _clones.Count; k++)
		{
			_clones[k].transform.eulerAngles = _referenceSpriteRenderer.transform.eulerAngles;
		}
		for (int l = 0; l < _clones.Count; l++)
		{
			UpdateClone(l, (framesDelay + 1) * l);
		}
		// No UpdateLoop runs here and areClonesActive stays false, so the clones hold these poses
		// while they fade, and StopClones does nothing for them.
		StartCoroutine(FadeOutClones());
	}

	public void StopClones()
	{
		if (!areClonesActive)
		{
			return;
		}
		areClonesActive = false;
		StopAllCoroutines();
		// Coroutines cannot start on an inactive object, so in that case the clones are hidden at
		// once instead of catching up.
		if (base.gameObject.activeInHierarchy)
		{
			StartCoroutine(FinishLoop());
		}
		else
		{
			ClearClones();
		}
	}

	public void ClearClones()
	{
		// Unity's equality makes a destroyed first clone compare equal to null, which ends the
		// method early.
		if (_clones.Count == 0 || !(_clones[0] != null))
		{
			return;
		}
		for (int i = 0; i < _clones.Count; i++)
		{
			_clones[i]?.gameObject.SetActive(value: false);
		}
	}

	private void CreateClonesInternal()
	{
		// On first use, creates one renderer per clonesInfo entry, each on a new root object.
		// Later calls only reactivate them, so clonesInfo must not grow after that.
		if (_clones.Count == 0)
		{
			for (int i = 0; i < clonesInfo.Count; i++)
			{
				SpriteRenderer spriteRenderer = new GameObject("Clone " + i).AddComponent<SpriteRenderer>();
				spriteRenderer.sprite = _referenceSpriteRenderer.sprite;
				if (clonesInfo[i].overrideMaterial != null)
				{
					spriteRenderer.sharedMaterial = clonesInfo[i].overrideMaterial;
				}
				_clones.Add(spriteRenderer);
			}
			return;
		}
		for (int j = 0; j < clonesInfo.Count; j++)
		{
			_clones[j].gameObject.SetActive(value: true);
		}
	}

	public void PlaceAllClonesAtPosition(Vector3 pos)
	{
		for (int i = 0; i < _clones.Count; i++)
		{
			_clones[i].transform.position = pos;
		}
		if (_recordedPositions != null)
		{
			for (int j = 0; j < _recordedPositions.Length; j++)
			{
				// Moving the whole history as well keeps the trail from stretching back across the
				// jump.
				_recordedPositions[j].position = pos;
			}
		}
	}

	private IEnumerator UpdateLoop()
	{
		WaitForFixedUpdate wait = new WaitForFixedUpdate();
		while (areClonesActive)
		{
			ShiftArrayRight(_recordedPositions);
			_recordedPositions[0].position = _referenceSpriteRenderer.transform.position;
			_recordedPositions[0].sprite = _referenceSpriteRenderer.sprite;
			_recordedPositions[0].euler = _referenceSpriteRenderer.transform.eulerAngles;
			_recordedPositions[0].flipX = _referenceSpriteRenderer.flipX;
			for (int i = 0; i < _clones.Count; i++)
			{
				UpdateClone(i, (framesDelay + 1) * i);
			}
			yield return wait;
		}
	}

	private IEnumerator FinishLoop()
	{
		WaitForFixedUpdate wait = new WaitForFixedUpdate();
		int startIndex = 0;
		// Each step raises offset by one, so every clone reads one slot newer in the frozen
		// history and slides toward the reference's last pose. Clone i is hidden when (framesDelay
		// + 1) * i - offset reaches 0, which happens in index order, so startIndex counts the
		// hidden clones. With framesDelay 3, clone 2 is hidden when offset reaches 8.
		for (int offset = 0; startIndex < _clones.Count; offset++)
		{
			yield return wait;
			for (int i = startIndex; i < _clones.Count; i++)
			{
				int slot = (framesDelay + 1) * i - offset;
				if (slot > 0)
				{
					UpdateClone(i, slot);
					continue;
				}
				_clones[i].gameObject.SetActive(value: false);
				startIndex++;
			}
		}
	}

	private IEnumerator FadeOutClones()
	{
		WaitForFixedUpdate wait = new WaitForFixedUpdate();
		for (int i = 0; i < framesDelay; i++)
		{
			yield return wait;
			for (int j = 0; j < _clones.Count; j++)
			{
				SpriteRenderer spriteRenderer = _clones[j];
				Color color = clonesInfo[j].color;
				// Alpha falls linearly to zero on the last step; with framesDelay 4 it is scaled
				// by 0.75, 0.5, 0.25, then 0.
				color.a *= 1f - (float)(i + 1) / framesDelay;
				spriteRenderer.color = color;
			}
		}
	}

	private void UpdateClone(int cloneIndex, int posIndex)
	{
		SpriteRenderer spriteRenderer = _clones[cloneIndex];
		PositionInfo positionInfo = _recordedPositions[posIndex];
		spriteRenderer.sprite = positionInfo.sprite;
		// The clone drifts by velocityPerUpdate once per slot of age, so older clones drift
		// further.
		spriteRenderer.transform.position = positionInfo.position + velocityPerUpdate * posIndex;
		spriteRenderer.transform.eulerAngles = positionInfo.euler;
		spriteRenderer.color = clonesInfo[cloneIndex].color;
		spriteRenderer.flipX = positionInfo.flipX;
	}

	public static void ShiftArrayRight<T>(T[] arr, int shifts = 1)
	{
		// Moves every element shifts slots toward the end, dropping the last shifts and setting
		// the first shifts to default. shifts must not exceed the array length.
		Array.Copy(arr, 0, arr, shifts, arr.Length - shifts);
		Array.Clear(arr, 0, shifts);
	}
}
