/*
 * Adds a fixed amount to the shared score and spawns a floating text at this object's position
 * showing the gain.
 */
using UnityEngine;
using Zenject;

public class ScoreGranter : MonoBehaviour
{
    public int scoreToGrant;
    [SerializeField] ScoreGainText _scoreGainTextPrefab;

    [Inject]
    ScoreService scoreService;

    public void GrantScore()
    {
        scoreService.score += scoreToGrant;
        var scoreText = Instantiate(_scoreGainTextPrefab);
        scoreText.transform.position = transform.position;
        scoreText.Initialize(scoreToGrant);
    }
}
