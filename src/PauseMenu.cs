/*
 * Drives the pause menu. It raises open and close events, and adds or removes entries in a
 * MenuList as the mode changes, stages load, lives run out, or a boss fight begins and ends. The
 * boss entry indices stored by EnableResetBossButton are later written into the current stage data
 * when the player resets or skips that fight, and the stage is then reloaded from that entry.
 */
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class PauseMenu : MonoBehaviour
{
    [SerializeField] private MenuList _pauseMenuList;
    [SerializeField] private MenuListItemBase _continueButton;
    [SerializeField] private MenuListItemBase _retryButton;
    [SerializeField] private MenuListItemBase _skipButton;
    [SerializeField] private MenuListItemBase _resetBossButton;

    public UnityEvent onOpen;
    public UnityEvent onClose;

    public UIScreenGroup screenGroup;
    [SerializeField] private UIScreen _languageSelectionScreen;

    [Inject] private StoryModeManager _storyModeManager;
    [Inject] private AudioManager _audioManager;
    
    /// <summary>
    /// Entry indices supplied by EnableResetBossButton; both stay 0 until it is called.
    /// </summary>
    private int _bossResetEntryIndex;
    private int _bossSkipEntryIndex;

    public void Open()
    {
        onOpen.Invoke();
    }

    public void Close()
    {
        onClose.Invoke();
    }

    public void OpenDiscordServer()
    {
        Application.OpenURL("https://community.example/invite");
    }

    public void OpenLanguageSelectionScreen()
    {
        screenGroup.Open(_languageSelectionScreen);
    }

    public void SetMenuAsGameplayMode()
    {
        // Retry goes to the fixed index 1, while OnStageLoaded puts Continue at 0.
        _pauseMenuList.AddItem(_retryButton, 1);
    }
    
    public void SetMenuAsStoryMode()
    {
        _pauseMenuList.RemoveItem(_retryButton);
    }

    public void EnableResetBossButton(int resetEntryIndex, int skipEntryIndex)
    {
        AddItem(_resetBossButton);
        AddItem(_skipButton);
        _bossResetEntryIndex = resetEntryIndex;
        _bossSkipEntryIndex = skipEntryIndex;
    }

    /// <summary>
    /// Finds the insertion index by counting the active siblings that come before the item in the
    /// hierarchy, so it lands in its authored order among the visible entries. Example: with
    /// children Continue (active), Retry (inactive), ResetBoss, the result for ResetBoss is 1. If
    /// the item is not a child of the list, every active child is counted.
    /// </summary>
    private void AddItem(MenuListItemBase item)
    {
        int index = 0;
        for (int i = 0; i < _pauseMenuList.transform.childCount; i++)
        {
            Transform child = _pauseMenuList.transform.GetChild(i);
            // activeInHierarchy is false for every child while the list itself is inactive, and in
            // that case the result is 0.
            if (child != item.transform && child.gameObject.activeInHierarchy)
            {
                index++;
            }

            if (child == item.transform)
            {
                break;
            }
        }
        
        _pauseMenuList.AddItem(item, index);
    }

    public void DisableResetBossButton()
    {
        _pauseMenuList.RemoveItem(_resetBossButton);
        _pauseMenuList.RemoveItem(_skipButton);
    }

    public void SkipBossBattle()
    {
        // Skipping gives up master achievement eligibility for this stage; resetting does not.
        _storyModeManager.currentStage.isEligibleForMasterAchievement = false;
        DisableResetBossButton();
        _audioManager.ClearAllSoundsAndMusic();
        StoryModeManager.StoryModeData data = _storyModeManager.currentStageData;
        data.entryIndex = _bossSkipEntryIndex;
        data.sessionEntryIndex = _bossSkipEntryIndex;
        _storyModeManager.LoadStage(data, true, null);
    }

    public void ResetBossBattle()
    {
        StoryModeManager.StoryModeData data = _storyModeManager.currentStageData;
        data.entryIndex = _bossResetEntryIndex;
        data.sessionEntryIndex = _bossResetEntryIndex;
        _storyModeManager.LoadStage(data, true, null);
    }
    
    public void OnOutOfLives()
    {
        _pauseMenuList.RemoveItem(_continueButton);
    }

    public void OnStageLoaded()
    {
        _pauseMenuList.AddItem(_continueButton, 0);
    }

}
