/*
 * Unlocks the configured achievement through the injected store service, passing the negation of
 * useCreepyAchievement as the second argument.
 */
using UnityEngine;
using Zenject;

public class AchievementGranter : MonoBehaviour
{
    public string achievementID;
    public bool useCreepyAchievement;
    [Inject] IGameStoreService _gameStoreService;

    public void GrantAchievement() {
        _gameStoreService.UnlockAchievement(achievementID, !useCreepyAchievement);
    }
}
