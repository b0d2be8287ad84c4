/*
 * Loads stage scenes additively and connects their Stage to dependency injection. InstantiateStage
 * creates a child container. It either reuses a Stage already in memory or loads the scene at the
 * given index and makes it the active scene. It then injects the Stage's GameObject and returns
 * both through the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zenject;

public class StageLoader : MonoBehaviour
{
	[SerializeField]
	private string[] _stageSceneNames;

	public string[] stageSceneNames {
		get => _stageSceneNames;
	}

	#region Stage Loading
	public void LoadStageScene(string stageName, Action onComplete)
    {
		StartCoroutine(_LoadStageScene(stageName, onComplete));
    }

	private IEnumerator _LoadStageScene(string stageName, Action onComplete)
    {
		var asyncLoad = SceneManager.LoadSceneAsync(stageName, LoadSceneMode.Additive);
		// onComplete runs only after the additive load has finished.
		yield return asyncLoad;

		if (onComplete != null)
			onComplete.Invoke();
    }

	public IEnumerator InstantiateStage(DiContainer parentContainer, int stageIndex, bool lookForExistingStage, Action<DiContainer, Stage> onComplete)
	{
		var stageContainer = parentContainer.CreateSubContainer();
		
		Stage _stage = null;

		if(lookForExistingStage)
        {
			_stage = FindObjectOfType<Stage>();
		}

		if(_stage == null)
        {
			// Index into the serialized name list; an out-of-range index throws.
			string stageName = _stageSceneNames[stageIndex];
			var asyncLoad = SceneManager.LoadSceneAsync(stageName, LoadSceneMode.Additive);
			yield return asyncLoad;

			// The newly loaded scene becomes the active scene, so objects created later are placed
			// in it.
			SceneManager.SetActiveScene(SceneManager.GetSceneByName(stageName));

			_stage = FindObjectOfType<Stage>();
		}
		
		stageContainer.InjectGameObject(_stage.gameObject);

		onComplete(stageContainer, _stage);
	}

	/// <summary>
	/// The first instance is also bound, so later resolutions of T in this container return it.
	/// </summary>
	public T InstantiateObject<T>(T prefab, DiContainer stageContainer) where T : MonoBehaviour
	{
		T _object = stageContainer.InstantiatePrefabForComponent<T>(prefab);
		// Later calls still create new instances, but the binding keeps pointing at the first one.
		if (!stageContainer.HasBinding<T>()) stageContainer.Bind<T>().FromInstance(_object);

		return _object;
	}
	#endregion
}
