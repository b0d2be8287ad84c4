/*
 * Creates a fresh popup from the prefab under this object for each achievement. Making it the last
 * sibling draws it above any earlier popups that are still showing.
 */
using UnityEngine;

public class AchievementUnlockedUI : MonoBehaviour
{
    [SerializeField] AchievementUnlockedPopup _popupPrefab;
    
    [ContextMenu("Test show - Normal")]
    public void TestShowNormal() {
        ShowNormalPopup("Test Achievement!");
    }
    
    public void ShowNormalPopup(string achievementName) {
        var popup = Instantiate(_popupPrefab, transform);
        popup.transform.SetAsLastSibling();
        popup.ShowNormal(achievementName);
    }
}
