/*
 * Builds the language menu at Start with one button per entry of LocalizationService.languages,
 * labelled with its localized name. Choosing a button stores that language through SettingsManager
 * and asks the parent UI to close this screen.
 */
using UnityEngine;
using Zenject;

public class LanguageSelectionScreen : MonoBehaviour
{
    [SerializeField] MenuListButtonItem _itemPrefab;
    [SerializeField] MenuList _languagesMenuList;

#pragma warning disable 0649

    [Inject] LocalizationService _localizationManager;
    [Inject] SettingsManager _settingsManager;

#pragma warning restore 0649

    void Start()
    {
        for (int i = 0; i < _localizationManager.languages.Count; i++)
        {
            LocalizationService.Language language = _localizationManager.languages[i];
            MenuListButtonItem newItem = Instantiate(_itemPrefab, _languagesMenuList.transform);

            _languagesMenuList.AddItem(newItem);

            newItem.gameObject.SetActive(true);
            newItem.GetComponent<SuperTextMesh>().text = language.localizedName;
            // The lambda captures the local declared inside the loop, so each button applies its
            // own language code.
            newItem.onActivate.AddListener(() =>
            {
                _settingsManager.SetLanguageByCode(language.languageCode);
                GetComponent<UIScreen>().RequestParentToCloseThis();
            });
        }

        // Selects the first item and redraws the list once every button is added.
        _languagesMenuList.listIndex = 0;
        _languagesMenuList.RefreshItems();
    }
}
