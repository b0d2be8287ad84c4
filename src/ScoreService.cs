/*
 * Exposes the score stored in the save manager's current game save. Every assignment refreshes the
 * label and raises onScoreSet, and the label is translated again after each language refresh.
 */
using UnityEngine;
using Zenject;
using UnityEngine.Events;

public class ScoreService : MonoBehaviour
{
    [SerializeField] SuperTextMesh _scoreText;

    public UnityEvent<int> onScoreSet;

    [Inject]
    LocalizationService _localizationService;
    [Inject]
    SaveManager _saveManager;

    public int score
    {
        get
        {
            return _saveManager.currentGameSave.score;
        }
        set
        {
            _saveManager.currentGameSave.score = value;
            _scoreText.text = GetScoreAsText();
            onScoreSet.Invoke(_saveManager.currentGameSave.score);
        }
    }
    string GetScoreAsText()
    {
        return _localizationService.GetTranslation("ScoreColon") + " " + _saveManager.currentGameSave.score.ToString();
    }

    void Start()
    {
        _localizationService.onLocalizationRefreshLate.AddListener((languageCode) =>
        {
            // A language refresh can arrive before any save is loaded, and GetScoreAsText would
            // then read score from a null save.
            if(_saveManager.currentGameSave != null)
            {
                _scoreText.text = GetScoreAsText();
            }
            
        });
    }
}
