/*
 * Decides whether a list of desktop icons contains one that triggers this attack, and runs that
 * attack. MatchingIcon first compares lower-cased item names with iconNames, then with trimmed
 * localized names, and returns the first hit or default. RunAttack records the achievement
 * variable, activates the object and passes the file marker to onAttackStart listeners. It then
 * yields each frame until FinishAttack clears isRunning. ForceStop only raises onForceStop and
 * leaves isRunning unchanged.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using Yarn.Unity;

public class IconsAttackCondition : MonoBehaviour
{
    public UnityEvent<FileMarker> onAttackStart;

    public UnityEvent onForceStop;
    public bool isRunning { get; private set; }
    public string[] iconNames, localizedIconNameKeys;
    public string iconAchievementName;

    private HashSet<string> _iconNamesHashset;

    [Inject] private LocalizationService _localizationManager;
    [Inject] private VariableStorageBehaviour _variableStorage;

    public void Initialize()
    {
        _iconNamesHashset = new HashSet<string>();

        foreach (var item in _iconNamesHashset)
        {
            _iconNamesHashset.Add(item);
        }
    }

    public bool HasIconGameBeenPlayedBefore() => _variableStorage.GetValue(iconAchievementName).AsBool;

    public ExtendedWindowController.DesktopItem MatchingIcon(List<ExtendedWindowController.DesktopItem> culledIcons)
    {
        foreach (ExtendedWindowController.DesktopItem culledIcon in culledIcons)
        {
            foreach (string iconName in iconNames)
            {
                // Only the item name is lower-cased, so entries in iconNames must themselves be
                // lowercase to ever match.
                if (culledIcon.name.ToLower().Contains(iconName))
                {
                    return culledIcon;
                }
            }
        }

        // if icon is named using localized dictionary, check if desktop item contains the key associated with the value. also trim the value in case it had any trailing whitespaces.
        foreach (ExtendedWindowController.DesktopItem culledIcon in culledIcons)
        {
            foreach (string iconNameKey in localizedIconNameKeys)
            {
                // This second pass runs only when no plain name matched; it compares
                // case-sensitively against the trimmed translation.
                string localizedIconName = _localizationManager.GetTranslation(iconNameKey).Trim();
                if (culledIcon.name.Contains(localizedIconName))
                {
                    return culledIcon;
                }
            }
        }

        return default;
    }

    public virtual IEnumerator RunAttack(FileMarker fileMarker)
    {
        // The flag remains set until FinishAttack is called, and the coroutine blocks until then.
        isRunning = true;

        // Set before the attack runs, so HasIconGameBeenPlayedBefore returns true even if the
        // attack is later force-stopped.
        _variableStorage.SetValue(iconAchievementName, true);
        gameObject.SetActive(true);
        onAttackStart.Invoke(fileMarker);

        while (isRunning) yield return null;
    }

    public void FinishAttack()
    {
        isRunning = false;
    }

    public void ForceStop()
    {
        onForceStop.Invoke();
    }


}
