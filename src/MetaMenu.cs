/*
 * An in-game options overlay for desktop stages, toggled by Escape or the ToggleMetaMenu event.
 * Its music and SFX sliders stay in sync with AudioManager, and its language dropdown is filled
 * from LocalizationService. Settings are saved on close, on exit and on quit while open. On each
 * stageInitialized event it resolves player 0 again, follows it on screen and closes if open.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zenject;

public class MetaMenu : MonoBehaviour {
	[Inject] DiContainer _diContainer;
	[Inject] EventMessenger _eventMessenger;
	[Inject] AudioManager _audioManager;
	[Inject] StoryModeManager _storyModeManager;
	[Inject] SaveManager _saveManager;
	[Inject] LocalizationService _localizationManager;
	[Inject] SettingsManager settingsManager;
	[Inject] IGameStoreService _gameStore;

	[SerializeField] UIFadeable _uiFadeable;
	[SerializeField] Slider _musicVolumeSlider;
	[SerializeField] Slider _sfxVolumeSlider;
	[SerializeField] UIScreenSpaceClamp _uiScreenSpaceClamp;
	[SerializeField] Dropdown _languagesDropdown;

	public UnityEvent onShow;
	public UnityEvent onHide;

	public bool isOpen {
		get;
		private set;
	}

	PlayerInputController _player;

	void Start() {
		_eventMessenger.RegisterEvent("ToggleMetaMenu", ToggleMenu);

		_eventMessenger.RegisterEvent("stageInitialized",
			() => {
				_player = _diContainer.ResolveId<PlayerInputController>(0);
				_uiScreenSpaceClamp.transformToFollow = _player.transform;

				if (isOpen)
					CloseMenu();
			});

		// Updates the sliders without firing their onValueChanged events.
		_audioManager.onMusicVolumeMultiplierChanged.AddListener((value) => _musicVolumeSlider.SetValueWithoutNotify(value));
		_audioManager.onSFXVolumeMultiplierChanged.AddListener((value) => _sfxVolumeSlider.SetValueWithoutNotify(value));

		foreach (var item in _localizationManager.languages) {
			// Options are added in the same order as languages, so a dropdown index maps straight
			// to languages[index].
			_languagesDropdown.options.Add(new Dropdown.OptionData(item.localizedName));
		}

		_languagesDropdown.onValueChanged.AddListener((index) => {
			settingsManager.SetLanguageByCode(_localizationManager.languages[index].languageCode);
			// Rebuilds the layout, then turns the object off and on again, which reruns its
			// OnDisable and OnEnable handlers.
			LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
			gameObject.SetActive(false);
			gameObject.SetActive(true);
		});
	}

	public void SetLanguage(string languageCode) {
		int index = _localizationManager.GetLanguageIndexByCode(languageCode);
		// Set without notify, so the onValueChanged listener, which calls SetLanguageByCode, does
		// not run.
		_languagesDropdown.SetValueWithoutNotify(index);
		_languagesDropdown.captionText.text = _localizationManager.languages[index].localizedName;
	}

	void Update() {
		if (Keyboard.current.escapeKey.wasPressedThisFrame)
			ToggleMenu();
	}

	public void ToggleMenu() {
		// Ignored unless a current stage exists and it is a desktop stage.
		if (_storyModeManager.currentStage == null || !_storyModeManager.currentStage.isDesktopStage)
			return;

		if (isOpen)
			CloseMenu();
		else
			OpenMenu();
	}

	public void OpenMenu() {
		_uiFadeable.Show(.3f);
		_uiScreenSpaceClamp.Clamp();
		isOpen = true;

		Cursor.visible = true;

		_gameStore.UnlockAchievement("ImerssionBreaking", true);

		onShow.Invoke();
	}

	public void CloseMenu() {
		// This guard keeps a closed menu from saving or raising onHide again; CloseMenuInstant has
		// no guard and raises no onHide.
		if (!isOpen)
			return;

		_saveManager.SaveSettings();

		_uiFadeable.Hide(.3f);
		isOpen = false;
		onHide.Invoke();
	}

	public void CloseMenuInstant() {
		_saveManager.SaveSettings();

		_uiFadeable.Hide(0);
		isOpen = false;
	}

	void OnApplicationQuit() {
		if (isOpen)
			_saveManager.SaveSettings();
	}

	public void ExitGame() {
		_saveManager.SaveSettings();
		Application.Quit();
	}

	public void ChangeMusicVolume(float value) {
		_audioManager.musicVolumeMultiplier = value;
	}

	public void ChangeSFXVolume(float value) {
		_audioManager.SFXVolumeMultiplier = value;
	}
}
