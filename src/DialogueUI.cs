/*
 * Acts as a Yarn dialogue view that shows lines with speaker name, portrait, talk sound and
 * optional image, and shows option lists. RunLine hands the raw line to DoRunLine, which lets
 * TokenizeText split a speaker prefix off and ProcessText apply it, then waits for input before
 * calling Yarn's completion callback, since Yarn was told to stop until then. Input comes from
 * HandleInput or MarkLineComplete, or from holding the middle and left mouse buttons together; a
 * first input during typing only skips to the end. Options wait until SelectOption clears the
 * waiting flag. Characters register by setName, and a language change re-processes the current
 * line and options.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zenject;
using Yarn;
using Yarn.Unity;

public class DialogueUI : DialogueUIBehaviour {

	[Header("Settings")]
	public float textSpeed = 0.025f;
	public bool hideOnComplete = true;
	public bool shouldWaitForInput { get; set; } = true;
	public virtual bool enableDialogueInput { get; set; } = true;

	[Header("Components")]
	public UIFadeable dialogueContainer;
	public Image portraitImage;
	public Image supplementaryImage;
	public SuperTextMesh nameText;
	public SuperTextMesh mainText;
	public MenuList optionsMenu;
	public MenuListItemBase[] options;

	public AudioSource _dialogueAudioSource;
	public bool allowClownNose;

	[Inject] private LocalizationService _localizationService;
	[Inject] private StoryModeManager storyModeManager;
	[Inject] protected AudioManager _audioManager;

	/// <summary>
	/// Keyed by setName; speaker keys parsed from lines turn "__" into a space, so a setName with
	/// spaces is written with double underscores in the script.
	/// </summary>
	public Dictionary<string, DialogueCharacter> dialogueCharacters { get; set; } = new Dictionary<string, DialogueCharacter>();
	public Dictionary<string, Sprite> supplementaryImages { get; set; } = new Dictionary<string, Sprite>();
	/// <summary>
	/// Cleared at the start of each WaitForInput phase and set by MarkLineComplete or the mouse
	/// chord in Update.
	/// </summary>
	protected bool userRequestedNextLine = false;
	/// <summary>
	/// When true, each new line is appended to displayedText instead of replacing it.
	/// </summary>
	public bool appendDialogueOnNewLine { get; set; }
	public string displayedText { get; protected set; }
	public string finalTextToDisplay { get; protected set; }
	protected Action<int> currentOptionSelectionHandler;
	/// <summary>
	/// True from SetOptions until SelectOption; while true, HandleInput does not advance lines.
	/// </summary>
	protected bool waitingForOptionSelection;

	protected string _currentCharacterNameKey;
	protected bool _isDialogueActive;
	protected bool _areOptionsActive;
	protected ILineLocalisationProvider _localisationProvider;
	protected Line _currentLine;
	protected OptionSet _currentOptionSet;
	protected Coroutine _runLineCoroutine;
	private string _portraitName;
	private bool _middleButtonPressed = false;
	private bool _leftButtonPressed = false;

	public bool isReading { get; protected set; }
	public float readDelay {
		get => mainText.readDelay;
		set => mainText.readDelay = value;
	}
	
	public UnityEvent onDialogueStart;
	public UnityEvent onDialogueEnd;
	public UnityEvent onLineStart;
	public UnityEvent onLineFinishDisplaying;
	public UnityEvent<string> onLineUpdate;
	public UnityEvent onLineEnd;
	public UnityEvent onOptionsStart;
	public UnityEvent onOptionsEnd;
	public UnityEvent<string> onCommand;
	
	protected virtual void Awake() {
		StartCoroutine(_DelayedAwake());
	}
	
	/// <summary>
	/// mainText gets a one-slot clip array because SetCharacterTalkSound only ever writes slot 0
	/// for each line.
	/// </summary>
	private IEnumerator _DelayedAwake() {
		
		// Wait until the localization service has been injected
		while (_localizationService == null) {
			yield return null;
		}

		mainText.audioSource = _dialogueAudioSource;
		mainText.audioClips = new AudioClip[1];
		mainText.onPrintEvent.AddListener(DialogueContinued);
		mainText.onCompleteEvent.AddListener(_MarkLineFinishDisplaying);
		_localizationService.onLocalizationRefreshLate.AddListener(OnLanguageRefresh);
	}

	/// <summary>
	/// The chord bypasses enableDialogueInput, and while both buttons stay held the flag is set
	/// again every frame, so lines keep advancing.
	/// </summary>
	private void Update() {
		var mouse = Mouse.current;
		_middleButtonPressed = mouse.middleButton.isPressed;
		_leftButtonPressed = mouse.leftButton.isPressed;
		if (_isDialogueActive && _middleButtonPressed && _leftButtonPressed) {
			userRequestedNextLine = true;
		}
	}

	public override Yarn.Dialogue.HandlerExecutionType RunLine(Line line, ILineLocalisationProvider localisationProvider, Action onLineComplete)
	{
		// Only one DoRunLine may wait for input; a stopped one never calls its onComplete.
		if (_runLineCoroutine != null) {
			StopCoroutine(_runLineCoroutine);
			_runLineCoroutine = null;
		}

		_localisationProvider = localisationProvider;
		_currentLine = line;

		var frame = new WaitForEndOfFrame();
		// SetOptions hides mainText, so it must be shown again before a line runs.
		mainText.gameObject.SetActive(true); // Ensure this is turned on to allow wait input logic
		if (!dialogueContainer.isVisible) {
			dialogueContainer.Show(0.3f);
		}
		var text = localisationProvider.GetLocalisedTextForLine(line);
		if (text == null) {
			Debug.LogWarning($"Line {line.ID} doesn't have any localized text.");
			// Without a translation the line ID is shown, so the line still displays and can be
			// continued.
			text = line.ID;
		}
		isReading = true;
		_runLineCoroutine = StartCoroutine(DoRunLine(text, onLineComplete));
		// Yarn pauses until DoRunLine calls onLineComplete after input.
		return Yarn.Dialogue.HandlerExecutionType.StopExecution;
	}

	protected virtual IEnumerator DoRunLine(string text, Action onComplete) {
		ProcessText(text);
		onLineStart?.Invoke();
		yield return WaitForInput();
		
		// displayedText is updated only after the line is accepted, so append mode accumulates
		// finished lines only.
		displayedText = finalTextToDisplay;
		isReading = false;
		onLineEnd?.Invoke();
		onComplete();
	}

	/// <summary>
	/// If shouldWaitForInput is false, neither wait runs and the line completes after one frame
	/// even while text is still typing. Otherwise an input during typing skips to the end and a
	/// second input is needed.
	/// </summary>
	protected IEnumerator WaitForInput() {
		
		userRequestedNextLine = false;
		while (shouldWaitForInput && !userRequestedNextLine) {
			yield return null;
		}
		
		if (shouldWaitForInput && mainText.reading) {
			mainText.SkipToEnd();
			userRequestedNextLine = false; // We need one more input to actually continue from here
			while (!userRequestedNextLine) {
				yield return null;
			}
		}

		// Completion happens on the frame after the accepted input.
		yield return null;
	}

	protected void ProcessText(string text) {

		// Replace all instances of "\n" from the string with the proper escaped character
		text = text.Replace("\\n", "\n");

		// First get the name of the person who is talking, and trim that from the string
		var tokenizedText = TokenizeText(text);

		_currentCharacterNameKey = tokenizedText.characterNameKey;
		// Example: "Bob_happy: Hi" with no Bob registered displays the full "Bob_happy: Hi".
		if (_currentCharacterNameKey != null && !dialogueCharacters.ContainsKey(_currentCharacterNameKey)) {
			Debug.LogError($"No dialogue character named {_currentCharacterNameKey} exists");
			// Treat the whole line as regular text with no speaker.
			_currentCharacterNameKey = null;
			tokenizedText.text = text;
		}
		if (_currentCharacterNameKey != null) {
			var dialogueCharacter = dialogueCharacters[_currentCharacterNameKey];

			if (nameText != null) {
				// The name panel is the parent of nameText; displayName is used as a translation
				// key with spaces as "__", e.g. "Old Man" becomes "Old__Man".
				nameText.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(dialogueCharacter.displayName));
				if (nameText != null)
				{
					var name = string.IsNullOrEmpty(dialogueCharacter.displayName) ? "" : _localizationService.GetTranslation(dialogueCharacter.displayName.Replace(" ", "__"));
					nameText.text = name;
					nameText.Rebuild();
				}
			}

			if (tokenizedText.portraitName != null) {
				_portraitName = tokenizedText.portraitName;

				// "none" in any case hides the portrait; the animation runs whenever a portrait
				// token exists, and on desktop stages it also becomes the idle animation.
				if (_portraitName.ToLower() != "none") {
					if (portraitImage != null) {
						SetPortrait(_currentCharacterNameKey, _portraitName);
					}
				} else if (portraitImage != null) {
					SetPortrait(_currentCharacterNameKey, null);
				}

				if (tokenizedText.animationName != null) {
					dialogueCharacter.SetCharacterAnimation(tokenizedText.animationName, storyModeManager.currentStage.isDesktopStage);
				}
			}
			else {
				// With no portrait token, SetPortrait is not called, so the previous portrait
				// stays, and the talk sound uses the character default.
				_portraitName = null;
			}

			SetCharacterTalkSound();

			if (tokenizedText.supplementaryImageName != null) {
				// The name must have been added with AddSuplementaryImage; the indexer throws
				// otherwise. The image is sized to the texture's pixel size.
				var suppSprite = supplementaryImages[tokenizedText.supplementaryImageName];
				supplementaryImage.rectTransform.sizeDelta = new Vector2(suppSprite.texture.width, suppSprite.texture.height);
				supplementaryImage.gameObject.SetActive(true);
				supplementaryImage.sprite = suppSprite;
			}
			else {
				supplementaryImage?.gameObject.SetActive(false);
			}
		} else {
			// With no speaker, the talk sound is cleared and the portrait and name panel are
			// hidden.
			SetCharacterTalkSound();

			SetPortrait(_currentCharacterNameKey, null);
			if (nameText != null) {
				nameText.transform.parent.gameObject.SetActive(false);
			}
		}

		if (!appendDialogueOnNewLine) {
			displayedText = "";
		}

		// Example in append mode: displayedText "Hello. " and new text "World" give "Hello.
		// World".
		finalTextToDisplay = appendDialogueOnNewLine ? displayedText + tokenizedText.text : tokenizedText.text;
		
		// remove the last open dot, but only if it's a single one since ... isn't valid to remove either
		if (finalTextToDisplay.EndsWith(".")) {
			// Examples: "Hi." becomes "Hi", "Wait..." is kept since the character before the last
			// dot is a dot, and a lone "." is kept by the length check.
			if (finalTextToDisplay.Length > 1 && finalTextToDisplay[finalTextToDisplay.LastIndexOf('.') - 1] != '.') {
				finalTextToDisplay = finalTextToDisplay.Substring(0, finalTextToDisplay.LastIndexOf('.'));
			}
		}
		// remove the last Japanese full stop (maru), but only if it is single, similar to the code above
		else if (finalTextToDisplay.EndsWith("。")) {
			if (finalTextToDisplay.Length > 1 && finalTextToDisplay[finalTextToDisplay.LastIndexOf('。') - 1] != '。') {
				finalTextToDisplay = finalTextToDisplay.Substring(0, finalTextToDisplay.LastIndexOf('。'));
			}
		}

		mainText.text = finalTextToDisplay;

		if (_currentCharacterNameKey != null && !string.IsNullOrEmpty(_currentCharacterNameKey) &&
		    dialogueCharacters[_currentCharacterNameKey].characterAnimationSystem != null) {
			// Talking starts here and is stopped by _MarkLineFinishDisplaying when mainText
			// finishes.
			dialogueCharacters[_currentCharacterNameKey].characterAnimationSystem.SetTalkingState(true);
		}
	}

	/// <summary>
	/// Example: "Old__Man_happy.wave_map: Hello: there" gives key "Old Man", portrait "happy",
	/// animation "wave", image "map" and text "Hello: there". Any colon starts speaker parsing, so
	/// "Note: x" yields key "Note", which ProcessText then rejects if unregistered. Fields not
	/// found stay null.
	/// </summary>
	public TokenizedText TokenizeText(string text) {
		
		var tokenizedText = new TokenizedText();

		// If the line conatins a colon, consider it a dialogue line and proceed to obtain more information (character name and portrait),
		// if it doesn't parse it as a regular text
		if (text.Contains(":")) {

			// Obtain the colon position manually, just in case the dialogue itself actually contains a colon
			var colonPos = text.IndexOf(":");

			// Let's assume the colon is done the same way everywhere so we don't have to worry about splitting against or between a ": "
			// and we can split in the colon position because the rest of the text might include a colon
			var dialogueDetails = text.Substring(0, colonPos);
			tokenizedText.text = text.Substring(colonPos + 1).TrimStart();
            
			// Format of speaker name is: <unique_key>_<portrait_name>
			dialogueDetails = dialogueDetails.Replace("__", " ");
			var characterDetails = dialogueDetails.Split('_');
            
			tokenizedText.characterNameKey = characterDetails[0];

			// if there is more than one string included, also get the second one, which will be the portrait name
			if (characterDetails.Length > 1) {
				// if portrait name takes character animation state into account, separate this by dots.
				// Present format of the dialogue speaker: <unique_key>_<portrait_name>.<animation_path>
				if (characterDetails[1].Contains(".")) {
					var portraitDetails = characterDetails[1].Split(new string[] { "." }, StringSplitOptions.None);
					tokenizedText.portraitName = portraitDetails[0];
					// Only the first two dot parts are used; "a.b.c" gives animation "b".
					tokenizedText.animationName = portraitDetails[1];
				}
				else {
					tokenizedText.portraitName = characterDetails[1];
					// Without a dot, the animation shares the portrait's name.
					tokenizedText.animationName = tokenizedText.portraitName;
				}

				if (characterDetails.Length > 2) {
					tokenizedText.supplementaryImageName = characterDetails[2];
				}
			}
		}
		else {
			// For a regular text, just set the text to that directly.
			tokenizedText.text = text;
		}

		return tokenizedText;
	}

	public class TokenizedText {
		public string characterNameKey;
		public string portraitName;
		public string animationName;
		public string supplementaryImageName;
		public string text;
	}

	/// <summary>
	/// Picks the portrait entry's talk sound, then the character's default, then null. The "none"
	/// check here is case-sensitive, so "None" is looked up as key "none" and falls back to the
	/// default when absent.
	/// </summary>
	private void SetCharacterTalkSound() {

		if (string.IsNullOrEmpty(_currentCharacterNameKey)) {
			mainText.audioClips[0] = null;
			return;
		}

		var dialogueCharacter = dialogueCharacters[_currentCharacterNameKey];
		
		if (_portraitName != null && _portraitName != "none") {

			var portraitNameLower = _portraitName.ToLower();
			if (dialogueCharacter.spritesDictionary.ContainsKey(portraitNameLower)) {

				var dialogueCharacterData = dialogueCharacter.spritesDictionary[portraitNameLower];
				var newTalkSound = dialogueCharacterData.talkSound;
				if (newTalkSound != null) {
					mainText.audioClips[0] = newTalkSound;
				}
				else {
					_ChooseCharacterTalkSoundFromDefault(dialogueCharacter);
				}
			}
			else {
				_ChooseCharacterTalkSoundFromDefault(dialogueCharacter);
			}
		}
		else {
			_ChooseCharacterTalkSoundFromDefault(dialogueCharacter);
		}
	}
	
	private void _ChooseCharacterTalkSoundFromDefault(DialogueCharacter character)
	{
		if (character.talkSound != null) {
			mainText.audioClips[0] = character.talkSound;
		}
		else
		{
			mainText.audioClips[0] = null;
		}
	}

	/// <summary>
	/// Returns at once; Yarn proceeds when SelectOption invokes onOptionSelected. The option set is
	/// kept so a language change can rebuild it.
	/// </summary>
	public override void RunOptions(OptionSet optionSet, ILineLocalisationProvider localisationProvider, Action<int> onOptionSelected)
	{
		_localisationProvider = localisationProvider;
		_currentOptionSet = optionSet;
		_areOptionsActive = true;
		StartCoroutine(DoRunOptions(optionSet, localisationProvider, onOptionSelected));
	}

	/// <summary>
	/// SelectOption runs the handler before this coroutine resumes on a later frame to hide the
	/// menu.
	/// </summary>
	protected virtual IEnumerator DoRunOptions(OptionSet optionsCollection, ILineLocalisationProvider localisationProvider, System.Action<int> selectOption)
	{
		currentOptionSelectionHandler = selectOption;
        
		SetOptions(optionsCollection, localisationProvider);
		onOptionsStart?.Invoke();
		while (waitingForOptionSelection)
		{
			yield return null;
		}

		_areOptionsActive = false;
		optionsMenu.gameObject.SetActive(false);
		onOptionsEnd?.Invoke();
	}
	
	/// <summary>
	/// Example: 4 menu items and 2 options add items 0 and 1, remove 2 and 3, and label them "&gt;
	/// " plus the localised line; options beyond the menu item count are not shown. Also sets
	/// waitingForOptionSelection, so a rebuild on language change keeps waiting.
	/// </summary>
	protected virtual void SetOptions(OptionSet optionsCollection, ILineLocalisationProvider localisationProvider)
	{
		mainText.gameObject.SetActive(false);
		optionsMenu.gameObject.SetActive(true);
		for (int i = 0; i < options.Length; i++)
		{
			if (i < optionsCollection.Options.Length)
			{
				optionsMenu.AddItem(options[i]);
			}
			else {
				optionsMenu.RemoveItem(options[i]);
			}
		}
		
		optionsMenu.DeselectAll();

		waitingForOptionSelection = true;
		int itemCount = 0;
		foreach (var optionChoice in optionsCollection.Options)
		{
			if (itemCount == optionsMenu.itemsCount)
			{
				break;
			}

			var localisedLine = localisationProvider.GetLocalisedTextForLine(optionChoice.Line);
			optionsMenu.SetOptionText(itemCount, "> " + localisedLine);
			
			itemCount++;
		}
	}
	
	public override Yarn.Dialogue.HandlerExecutionType RunCommand(Yarn.Command command, Action onCommandComplete)
	{
		onCommand?.Invoke(command.Text);
		// Yarn runs on without waiting; listeners receive the raw command text.
		return Yarn.Dialogue.HandlerExecutionType.ContinueExecution;
	}

	public override void DialogueStarted()
	{
		_isDialogueActive = true;
		onDialogueStart?.Invoke();
	}

	public override void DialogueComplete()
	{
		// Clearing the flag stops the mouse chord and language refresh from acting.
		_isDialogueActive = false;
		onDialogueEnd?.Invoke();

		if (hideOnComplete && dialogueContainer != null) {
			dialogueContainer.Hide(0.3f);
		}
	}

	/// <summary>
	/// Hooked to mainText's print event; forwards only while a line is being read, passing the full
	/// target text rather than the printed portion.
	/// </summary>
	private void DialogueContinued() {
		if (!isReading) {
			return;
		}
		onLineUpdate?.Invoke(finalTextToDisplay);
	}

	private void _MarkLineFinishDisplaying() {
		// The key is rechecked because the character may have been removed since the line began.
		if (_currentCharacterNameKey != null && dialogueCharacters.ContainsKey(_currentCharacterNameKey) && dialogueCharacters[_currentCharacterNameKey].characterAnimationSystem != null) {
			dialogueCharacters[_currentCharacterNameKey].characterAnimationSystem.SetTalkingState(false);
		}
		onLineFinishDisplaying?.Invoke();
	}

	public virtual void MarkLineComplete() {
		// The mouse chord in Update sets the flag directly and is not gated by this check.
		if (!enableDialogueInput) {
			return;
		}

		userRequestedNextLine = true;
	}
	
	public void SetDialogueVerticalPosition(bool placeAtTop) {
		var rectTransform = GetComponent<RectTransform>();
		var anchorMin = rectTransform.anchorMin;
		var anchorMax = rectTransform.anchorMax;
		var pivot = rectTransform.pivot;
		var rectPos = rectTransform.anchoredPosition;

		// Top placement anchors and pivots at y = 1 with a 25 unit downward offset; bottom uses y
		// = 0 and no offset.
		anchorMin.y = placeAtTop ? 1 : 0;
		anchorMax.y = placeAtTop ? 1 : 0;
		pivot.y = placeAtTop ? 1 : 0;
		rectPos.y = placeAtTop ? -25 : 0;

		rectTransform.anchorMin = anchorMin;
		rectTransform.anchorMax = anchorMax;
		rectTransform.pivot = pivot;
		rectTransform.anchoredPosition = rectPos;
	}

	protected virtual void OnLanguageRefresh(string languageCode) {
		if (_isDialogueActive && _localisationProvider != null) {
			var line = _localisationProvider.GetLocalisedTextForLine(_currentLine);
			if (line != null) {
				// Re-processing resets mainText and talking state; in append mode earlier lines in
				// displayedText stay in the old language.
				ProcessText(line);
			}
			
			if (_areOptionsActive)
			{
				SetOptions(_currentOptionSet, _localisationProvider);
			}
		}
	}

	public virtual void SelectOption(int optionID) {
		// Selections arriving when none is pending are logged and ignored, so a double selection
		// is handled once.
		if (!waitingForOptionSelection)
		{
			Debug.LogError($"An option was selected, but the dialogue UI was not expecting it.");
			return;
		}

		waitingForOptionSelection = false;
		_areOptionsActive = false;

		currentOptionSelectionHandler?.Invoke(optionID);
	}

	public void HandleInput(InputAction.CallbackContext callbackContext) {
		// Only the started phase counts, and input is ignored while options are shown.
		if (callbackContext.started && !waitingForOptionSelection) {
			MarkLineComplete();
		}
	}

	public void AddDialogueCharacter(DialogueCharacter set) {
		var key = set.setName;
        // A later character with the same setName replaces the earlier one.
        if (!dialogueCharacters.ContainsKey(key)) { 
	        dialogueCharacters.Add(key, set);
        }
        else
        { // replace the current set
	        dialogueCharacters[key] = set;
        }
	}

	public void RemoveDialogueCharacter(DialogueCharacter set) {
		// Make sure it's the same object that's in memory right now, and not a diff one
		if (!dialogueCharacters.ContainsKey(set.setName) || dialogueCharacters[set.setName] != set) {
			return;
		}
		dialogueCharacters.Remove(set.setName);
	}

	public void AddSuplementaryImage(string key, Sprite image) {
		// Add throws if the key is already registered.
		supplementaryImages.Add(key, image);
	}
	
	public void RemoveSuplementaryImage(string key)
	{
		supplementaryImages.Remove(key);
	}

	public void SetPortrait(string setName, string portraitName) {
		// Sizes the RectTransform and LayoutElement to the sprite rect; the Image needs a
		// LayoutElement.
		void SetPortrait(Sprite sprite, Image image)
		{
			image.sprite = sprite;
			image.GetComponent<RectTransform>().sizeDelta = new Vector2(image.sprite.rect.width, image.sprite.rect.height);
			image.GetComponent<LayoutElement>().preferredWidth = image.sprite.rect.width;
			image.GetComponent<LayoutElement>().preferredHeight = image.sprite.rect.height;
		}

		if (!string.IsNullOrEmpty(portraitName)) {
			var portraitNameLower = portraitName.ToLower();
			// setName must be registered, or the indexer throws.
			if (dialogueCharacters[setName].spritesDictionary.ContainsKey(portraitNameLower))
			{
				var characterData = dialogueCharacters[setName].spritesDictionary[portraitNameLower];
				var newPortrait = characterData.portraitSprite;
				if (newPortrait != null)
				{
					SetPortrait(newPortrait, portraitImage);
					var newOverlay = characterData.overlaySprite;
					// The overlay is the portrait's first child, shown only when the entry has an
					// overlay and allowClownNose is set.
					var overlayImage = portraitImage.transform.GetChild(0).GetComponent<Image>();
					if (newOverlay != null && allowClownNose) {
						overlayImage.gameObject.SetActive(true);
						SetPortrait(newOverlay, overlayImage);
					}
					else
					{
						overlayImage.gameObject.SetActive(false);
					}
				}
				else
				{
					Debug.LogError("missing portrait sprite: " + portraitNameLower, this);
				}
			}
			else
			{
				Debug.LogError("missing portrait name key: " + portraitNameLower, this);
			}

			// Runs even when lookup failed, leaving the previous sprite visible.
			portraitImage.gameObject.SetActive(true);
		}
		else {
			if (portraitImage != null) {
				portraitImage.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Splits on every colon and uses only the speaker part; it also overwrites
	/// _currentCharacterNameKey, which later talk sound and talking state handling read. An
	/// unregistered key throws, unlike ProcessText; lines without a colon return null.
	/// </summary>
	public DialogueCharacter GetDialogueCharacterForLine(string text) {
		
		// Get the name of the person who is talking, and trim that from the string
		if (text.Contains(":")) {
			var textArray = text.Split(':');
			var subKey = textArray[0];
			text = textArray[1].TrimStart();
            
			subKey = subKey.Replace("__", " ");
			var tokenizedTextArray = subKey.Split('_');
			_currentCharacterNameKey = tokenizedTextArray[0];
			return dialogueCharacters[_currentCharacterNameKey];
		} else {
			return null;
		}
	}
}
