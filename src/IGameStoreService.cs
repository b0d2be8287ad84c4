/// <summary>
/// The store the game is sold through: achievements and DLC ownership. SteamGameStoreService
/// implements it.
/// </summary>
public interface IGameStoreService
{
    void Initialize();

    bool IsDLCEnabled(uint dlcAppID);

    /// <summary>
    /// With showUnlockPopup false the achievement unlocks without the in-game popup.
    /// </summary>
    void UnlockAchievement(string achievementID, bool showUnlockPopup = true);
}
