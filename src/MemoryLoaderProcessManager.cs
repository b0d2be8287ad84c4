/*
 * Launches an external executable as a virtual desktop window, watches its process and plays a
 * dissolve transition when a desktop character is dropped into it. OpenMemoryLoader kills earlier
 * instances, opens the window and registers drop listeners on every desktop character. A valid
 * drop runs StartTransitionOutSequence, which dissolves the window, exits desktop mode, closes the
 * process and hands the character to the caller. Update polls the process, and an exit while
 * _expectingMemoryLoaderToLive is set runs the error dialogue node.
 */
using System;
using System.Collections;
using System.Diagnostics;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zenject;
using Debug = UnityEngine.Debug;

public class MemoryLoaderProcessManager : MonoBehaviour {
	[Inject] Yarn.Unity.DialogueRunner _dialogueRunner;
	[Inject] VirtualDesktopManager _virtualDesktopManager;
	[Inject] AudioManager _audioManager;
	[Inject] ExtendedWindowController _windowController;
	[Inject] DiContainer _diContainer;

	[Header("References")] [SerializeField]
	AudioClip fileDropSFX;

	[SerializeField] Material transitionOutMaterial;
	[SerializeField] AudioClip vortexSFX;
	[SerializeField] Image _transitionInImage;

	public UnityEvent onMemoryLoaderClosed;
	/// <summary>
	/// Set when the loader opens and cleared once a drop begins; it decides whether an exit counts
	/// as an error.
	/// </summary>
	bool _expectingMemoryLoaderToLive;
	string _errorDialogueName;
	Process process;

	void Update() {
		if (process != null) {
			try {
				if (process.HasExited)
					HandleMemoryLoaderClose();
			} catch (Exception e) {
				// An exception with exactly this message also counts as the process having closed;
				// other exceptions are ignored and polling goes on next frame.
				if (e.Message == "No process is associated with this object.")
					HandleMemoryLoaderClose();
			}
		}
	}

	void HandleMemoryLoaderClose() {
		if (_expectingMemoryLoaderToLive) {
			_virtualDesktopManager.StartDialogueAtNode(_errorDialogueName, false);
			onMemoryLoaderClosed.Invoke();
		}

		// Clearing process keeps Update from handling the same exit again.
		process = null;
	}

	[ContextMenu("Open memory loader")]
	public void OpenMemoryLoader(Action<DesktopCharacter> onCharacterDroppedStarted,
		Action<DesktopCharacter> onCharacterDroppedEnded, string errorDialogueName) {
		_errorDialogueName = errorDialogueName;
		string path = Application.dataPath + "\\StreamingAssets\\MemoryLoader\\MemoryLoader.exe";
		string executableName = "MemoryLoader";
		// Any running process with this name is killed first; exceptions from processes that can't
		// be queried are swallowed.
		foreach (Process process in Process.GetProcesses()) {
			try {
				if (!process.HasExited && process.ProcessName == executableName &&
				    process.MainModule != null) {
					process.Kill();
				}
			} catch {
				
			}
		}

		_expectingMemoryLoaderToLive = true;

		_virtualDesktopManager.CreateProcessWindow(path,
			"writeThisToRunThisProgramLol " + _audioManager.SFXVolumeMultiplier,
			false, desktopWindow => {
				Debug.Log("MemoryLoader: Opened. Process handle: " + desktopWindow.process.Handle);
				process = desktopWindow.process;
				desktopWindow.acceptsCharacterDrops = true;
				Vector2 minNormalizedPos = new Vector2(0.25f, .25f);
				Vector2 maxNormalizedPos = new Vector2(.5f, .5f);
				int screenWidth = _windowController.screenInfo.mainScreen
					.realWidth;
				int screenHeight = _windowController.screenInfo.mainScreen
					.realHeight;

				VirtualDesktopManager virtualDesktopManager =
					_diContainer.Resolve<VirtualDesktopManager>();

				foreach (DesktopCharacter character in virtualDesktopManager.desktopCharacters) {
					// Every drop of this character into any window reaches this listener, which
					// decides whether it targets the loader window.
					character.onDroppedIntoWindow.AddListener((desktopWindowContainer, screenPos) => {
						try {
							Debug.Log(
								$"MemoryLoader: Drop attempt. desktopWindow: {(desktopWindow != null ? (object)desktopWindow.process.Handle : "null")}" +
								$"\ndesktopWindowContainer: {(desktopWindowContainer.process != null ? (object)desktopWindowContainer.process.Handle : "null")}");
						} catch (Exception e) {
							Debug.LogError(e);
						}

						bool fixCheckOutcome = false;
						// When no container is reported, the drop is assumed to be on the loader.
						// If the captured window is null too, the last window whose name contains
						// "Memory Loader" is used.
						if (desktopWindowContainer == null) {
							Debug.Log("FIX ATTEMPT START");
							if (desktopWindow == null) {
								Debug.Log("FIX ATTEMPT START 2");
								foreach (var window in virtualDesktopManager.desktopWindowsDictionary) {
									if (window.Value &&
									    window.Value.name != null &&
									    window.Value.name.Contains("Memory Loader")) {
										Debug.Log("FIX ATTEMPT: setting desktopWindow to " + window.Value.name);
										desktopWindow = window.Value;
									}
								}
							}

							desktopWindowContainer = desktopWindow;
							fixCheckOutcome = true;
						}

						// Otherwise the drop counts only when the container's process handle
						// equals the loader's.
						if (fixCheckOutcome ||
						    (desktopWindow != null && desktopWindowContainer.process.Handle == process.Handle)) {
							if (desktopWindow.acceptsCharacterDrops && character.canBeDroppedIntoMemoryWindow) {
								Debug.Log("MemoryLoader: Character succesfully dropped into window");
								// Cleared at once so a second drop can't start another transition.
								desktopWindow.acceptsCharacterDrops = false;

								onCharacterDroppedStarted?.Invoke(character);
								StartCoroutine(StartTransitionOutSequence(onCharacterDroppedEnded,
									desktopWindowContainer != null ? desktopWindowContainer : desktopWindow,
									character));
							}
						}
					});
				}
			});
	}

	IEnumerator StartTransitionOutSequence(Action<DesktopCharacter> onCharacterDropped,
		DesktopWindow desktopWindowContainer, DesktopCharacter droppedCharacter) {
		desktopWindowContainer.keepVirtualWindowAliveEvenAfterRealWindowClosed = true;
		// Cleared first so the loader's exit during this sequence doesn't trigger the error
		// dialogue.
		_expectingMemoryLoaderToLive = false;
		_audioManager.PlaySoundOneShot(fileDropSFX);
		((YarnDialogueUIRouter)(object)_dialogueRunner.dialogueUI).Hide(.3f);

		var characterMovementController =
			droppedCharacter.transform.parent.GetComponent<CharacterMovementController>();
		var characterRenderer =
			droppedCharacter.transform.parent.GetComponentInChildren<CharacterRenderer>();

		if (characterRenderer.trailRendererController != null)
			characterRenderer.trailRendererController.gameObject.SetActive(false);

		// Moves the character far above, to y 1000, and makes it kinematic so physics no longer
		// moves it.
		characterMovementController.rigidbody.position =
			new Vector2(characterMovementController.rigidbody.position.x, 1000);
		characterMovementController.rigidbody.isKinematic = true;

		// Timeline: renderer 0 dissolves from 0 to 1 over 2 s as the vortex fades in to 0.7. After
		// 4 s renderer 1 dissolves the same way. After another 4 s, _FinalMultiplier goes from 4
		// to 0 on both and the sound fades out. After 2 s more, desktop mode ends.
		desktopWindowContainer.AddRenderer(transitionOutMaterial);
		desktopWindowContainer.renderers[0].sharedMaterial.renderQueue = 4000;
		DOTween.To(() => 0f, newValue =>
			desktopWindowContainer.renderers[0].sharedMaterial.SetFloat("_DissolveThreshold", newValue), 1f, 2f)
			.SetLink(desktopWindowContainer.gameObject);

		AudioManager.Channel vortexChannel = _audioManager.CreateNewChannel(vortexSFX);
		vortexChannel.audioSource.volume = 0;
		vortexChannel.audioSource.loop = true;
		vortexChannel.FadeVolume(.7f, 2);

		yield return new WaitForSeconds(4);

		desktopWindowContainer.AddRenderer(transitionOutMaterial);
		desktopWindowContainer.renderers[1].transform.localScale = Vector3.one;
		desktopWindowContainer.renderers[1].sharedMaterial.renderQueue = 4000;
		DOTween.To(() => 0f, newValue =>
			desktopWindowContainer.renderers[1].sharedMaterial.SetFloat("_DissolveThreshold", newValue), 1f, 2f);

		yield return new WaitForSeconds(4);

		DOTween.To(() => 4f, newValue => {
			desktopWindowContainer.renderers[0].sharedMaterial.SetFloat("_FinalMultiplier", newValue);
			desktopWindowContainer.renderers[1].sharedMaterial.SetFloat("_FinalMultiplier", newValue);
		}, 0f, 2f);
		vortexChannel.FadeVolume(0, 2, () => vortexChannel.Destroy());

		yield return new WaitForSeconds(2);

		_virtualDesktopManager.ExitDesktopMode();
		desktopWindowContainer.CloseWindowAndProcess();
		_windowController.BringThisToFront();

		_transitionInImage.gameObject.SetActive(true);
		_transitionInImage.color = new Color(0, 0, 0, 1);
		// The image starts fully opaque with dissolve 1; HideTransitionInImage later sets it to 0.
		_transitionInImage.materialForRendering.SetFloat("_DissolveThreshold", 1);
		onCharacterDropped.Invoke(droppedCharacter);
	}

	public void HideTransitionInImage() {
		_transitionInImage.materialForRendering.SetFloat("_DissolveThreshold", 0);
	}
}
