/*
 * Loads this component's Yarn programs and starts dialogue from a node. Dialogue programs are
 * added to the shared DialogueRunner. Other programs are only parsed for localization keys. Every
 * loaded program is recorded in the localization service's loadedYarnPrograms, so other components
 * sharing it skip reloading. A completion listener is added per run and removes itself when
 * dialogue ends.
 */
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using Yarn.Unity;

public class StartDialogue : MonoBehaviour
{
	public YarnProgram yarnProgram;
	public YarnProgram[] additionalYarnProgramsToLoad;
	public YarnProgram[] nonDialogueYarnPrograms;
	public DialogueRunner dialogueRunner
    {
		get => _dialogueRunner;
    }
	public string startNode;
	public bool haveBeenLoaded { get; set; } = false;
	public bool clearCurrentDialogueProgram = true;

	public UnityEvent onDialogueStarted;
	public UnityEvent onDialogueComplete;

	[Inject]
	private DialogueRunner _dialogueRunner;

	[Inject]
	private SaveManager _saveManager;

	[Inject]
	private LocalizationService _localizationService;

	private void OnDestroy()
	{
		// Listener and keys were added only if this instance loaded its programs.
		if (haveBeenLoaded)
		{
			_localizationService.onLocalizationRefreshEarly.RemoveListener(RefreshYarnProgramLocalizations);

			foreach (var nonDialogueYarnProgram in nonDialogueYarnPrograms)
			{
				_localizationService.RemoveKeys(nonDialogueYarnProgram);
			}
		}
	}

	[ContextMenu("StartDialogue")]
	public void RunDialogue()
    {
		// Clearing empties both the shared runner and the shared loaded-program list, which also
		// unloads programs that other components added.
		if (clearCurrentDialogueProgram)
        {
			_localizationService.loadedYarnPrograms.Clear();
			_dialogueRunner.Clear();
			haveBeenLoaded = false;
        }

		LoadYarnProgram();

		_dialogueRunner.onDialogueComplete.AddListener(OnDialogueComplete);
		_dialogueRunner.StartDialogue(startNode);
		
		_saveManager.IncreaseNumberOfTimesNodeHasBeenRun(startNode);

		onDialogueStarted.Invoke();
	}

	public void LoadYarnProgram()
    {
		// Skips everything if this instance already loaded or the main program is listed as
		// loaded. In that case the additional programs are not checked either.
		if(haveBeenLoaded || _localizationService.loadedYarnPrograms.Contains(yarnProgram))
        {
			return;
        }

		_LoadProgram(yarnProgram, true);

        foreach (var program in additionalYarnProgramsToLoad)
        {
			_LoadProgram(program, true);
		}

		foreach (var program in nonDialogueYarnPrograms)
        {
			_LoadProgram(program, false);
		}

		_localizationService.onLocalizationRefreshEarly.AddListener(RefreshYarnProgramLocalizations);

		haveBeenLoaded = true;
	}
	
	private void _LoadProgram(YarnProgram program, bool isDialogue = true)
    {
		if(!_localizationService.loadedYarnPrograms.Contains(program))
        {
			// Dialogue programs go to the runner, non-dialogue ones only have their keys parsed;
			// both are recorded as loaded.
			if(isDialogue)
				_dialogueRunner.Add(program);
			else
            {
				_localizationService.ParseKeys(program);
			}
			_localizationService.loadedYarnPrograms.Add(program);
		}
	}

	private void RefreshYarnProgramLocalizations(string languageCode)
    {
		// Only dialogue programs get their string tables refreshed; non-dialogue programs are left
		// as they are.
		_dialogueRunner.UpdateStringTableForProgram(yarnProgram);
		foreach (var program in additionalYarnProgramsToLoad)
		{
			_dialogueRunner.UpdateStringTableForProgram(program);
		}
	}

	/// <summary>
	/// Unlike RunDialogue, this does not increase the save data's run count for the node.
	/// </summary>
	public void RunDialogueFromNode(string nodeToStart)
    {
		if (clearCurrentDialogueProgram)
		{
			_localizationService.loadedYarnPrograms.Clear();
			_dialogueRunner.Clear();
			haveBeenLoaded = false;
		}
		LoadYarnProgram();

		_dialogueRunner.onDialogueComplete.AddListener(OnDialogueComplete);
		_dialogueRunner.StartDialogue(nodeToStart);

		onDialogueStarted.Invoke();
	}

	private void OnDialogueComplete()
    {
		// Removing itself here means each run adds exactly one listener and fires this component's
		// event once.
		_dialogueRunner.onDialogueComplete.RemoveListener(OnDialogueComplete);
		onDialogueComplete.Invoke();
	}
}
