/*
 * Puts the Steam client behind the game store interface. Initialize starts the client and caches
 * achievements by identifier. UnlockAchievement may show the game's own popup, then triggers the
 * achievement on Steam, and IsDLCEnabled checks ownership. Both check isInitialized before
 * touching Steam.
 */
using System.Collections.Generic;
using UnityEngine;
using Steamworks;
using Steamworks.Data;

public class SteamGameStoreService : MonoBehaviour, IGameStoreService
{
	[Header("Components")]
	[SerializeField]
	private AchievementUnlockedUI _achievementUnlockedUI;

	private Dictionary<string, Achievement> achievementsByID = new Dictionary<string, Achievement>();

	public bool isInitialized { get; private set; }
	public bool dontInitializeInEditor = true;

	public void Initialize()
    {
        // In the editor, with the flag set, the method returns early, so isInitialized stays
        // false.
        if (Application.isEditor && dontInitializeInEditor)
        {
			return;
		}

		// Any exception leaves isInitialized false and the dictionary unfilled, so the other
		// methods take their not-initialized paths.
		try
        {
			// Steam app id goes here
			uint appId = 0;
			SteamClient.Init(appId, true);

			PopulateAchievementDictionary();

			isInitialized = true;
		}
		catch
        {

        }
    }

	private void PopulateAchievementDictionary()
    {
		achievementsByID.Clear();

		foreach (var achievement in SteamUserStats.Achievements)
		{
			// Add throws if two achievements share an identifier.
			achievementsByID.Add(achievement.Identifier, achievement);
		}
	}

	public void ClearAchievementsAndStats()
    {
		SteamUserStats.ResetAll(true);
		SteamUserStats.StoreStats();
		SteamUserStats.RequestCurrentStats();

		PopulateAchievementDictionary();
	}

	private void OnDestroy()
    {
		SteamClient.Shutdown();
    }

	public void UnlockAchievement(string achievementID, bool showUnlockPopup = true)
    {
		// The popup shows only for an achievement found in the dictionary and not yet unlocked.
		// The dictionary is filled only after a successful start, so no popup appears before
		// initialization.
		if (showUnlockPopup && achievementsByID.ContainsKey(achievementID))
        {
			if (!achievementsByID[achievementID].State)
			{
				_achievementUnlockedUI.ShowNormalPopup(achievementsByID[achievementID].Name);
			}
		}

		if (!isInitialized)
		{
			return;
		}

		Achievement newAchievement = new Achievement(achievementID);
		newAchievement.Trigger();
	}

    public bool IsDLCEnabled(uint dlcAppID)
    {
        if (!isInitialized)
        {
            return false;
        }

		// Returns false whenever the client is not initialized.
		return SteamApps.IsDlcInstalled(new AppId { Value = dlcAppID });
    }
}
