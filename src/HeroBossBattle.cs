/*
 * Runs a boss fight's opening and victory sequence around a health counter. StartBattle fades in
 * the health bar and fills it with four bar units per health unit. Only after the fill finishes
 * does it switch the music, start the hero's state runner and raise onBattleStart. Each GetHit
 * removes one health unit and redraws the bar. Reaching zero starts a coroutine that stops the
 * music and AI, turns off the hero's collider, hides the bar, and knocks the hero away from the
 * player in two jumps. After landing, it starts the post-win dialogue node and raises onWin.
 */
using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Zenject;

public class HeroBossBattle : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private int _healthUnits;
    public string dialogueAfterWin;
    
    [Header("Components")]
    [SerializeField] private BossHealthUI _healthUI;
    [SerializeField] private Animator _heroAnimator;
    [SerializeField] private MonoStateRunner _heroAI;
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private Transform groundPoint;
    [SerializeField] private Instantiator _heroDustSpawner;
    [SerializeField] private AudioClip _winSFX;
    [SerializeField] private AudioClip _hitFloorSFX;
    [SerializeField] ChangeBackgroundMusic _reinboBattleTheme;
    public UnityEvent onBattleAboutToSart;
    public UnityEvent onBattleStart;
    public UnityEvent onWin;
    [Inject] private PlayerInputController _player;
    [Inject] private TimeManager _timeManager;
    [Inject] private AudioManager _audioManager;

    public void StartBattle()
    {
        onBattleAboutToSart.Invoke();
        // Each health unit is drawn as 4 bar units; for example, 3 health fills 12.
        FillHealth(_healthUnits * 4, () =>
        {
            _reinboBattleTheme.ChangeMusic();
            _heroAI.Run();
            onBattleStart.Invoke();
        });
    }

    private void FillHealth(int units, Action onComplete)
    {
        _healthUI.gameObject.SetActive(true);
        // Alpha is set to 0 before Show, so the fade-in starts from fully transparent.
        _healthUI.GetComponent<CanvasGroup>().alpha = 0;
        _healthUI.GetComponent<UIFadeable>().Show(0.3f);
        _healthUI.FillHealth(units, onComplete);
    }

    public void GetHit()
    {
        _healthUnits--;
        _healthUI.SetHealth(_healthUnits * 4);
        // Only an exact zero triggers the win, so hits after that make the count negative without
        // triggering it again.
        if (_healthUnits == 0)
        {
            OnPlayerWin();
        }
    }

    public void OnPlayerWin()
    {
        StartCoroutine(_OnPlayerWin());
    }

    private IEnumerator _OnPlayerWin()
    {
        _audioManager.StopMusic(0f);
        _heroAI.Stop();
        // The search includes inactive children, so the collider is found even if its object is
        // disabled.
        _heroAnimator.GetComponentInChildren<Collider2D>(true).enabled = false;
        _healthUI.GetComponent<UIFadeable>().Hide(0.3f); 
        
        _audioManager.PlaySoundOneShot(_winSFX, 0.7f);
        _heroAnimator.Play("faint");
        _timeManager.normalTimeScale = 0.35f;
        // Gives +1 when the hero is right of or level with the player, and -1 otherwise, so the
        // hero flies away from the player.
        float kickPower = Mathf.Sign(_heroAnimator.transform.position.x - _player.transform.position.x);
        // Screen edges are turned into world x and pulled in by 1 unit, so the landing points stay
        // on screen.
        float screenLeftX = Camera.main.ScreenToWorldPoint(Camera.main.pixelRect.min).x + 1;
        float screenRightX = Camera.main.ScreenToWorldPoint(Camera.main.pixelRect.max).x - 1;
        // For example, hero x 3, kick +1 and right edge 4 give clamp(5) = 4.
        Vector3 flyToPoint = new Vector3(Mathf.Clamp(_heroAnimator.transform.position.x + kickPower * 2, screenLeftX, screenRightX),
            groundPoint.position.y, _heroAnimator.transform.position.z);
        Vector3 flyPoint2 = new Vector3(Mathf.Clamp(flyToPoint.x + kickPower * 0.25f, screenLeftX, screenRightX), groundPoint.position.y,
            _heroAnimator.transform.position.z);
        _heroAnimator.GetComponent<LookAtPlayerDirection>().ForceLookAtPlayer();
        // The first jump runs under the 0.35 time scale; normal speed comes back only after it
        // lands, before the smaller second bounce.
        yield return _heroAnimator.transform.DOJump(flyToPoint, 2, 1, 0.75f).SetLink(_heroAnimator.gameObject).SetEase(Ease.Linear).WaitForCompletion();
        _heroDustSpawner.InstantiateObject();
        _audioManager.PlaySoundOneShot(_hitFloorSFX, 0.7f);
        _timeManager.normalTimeScale = 1f;
        yield return _heroAnimator.transform.DOJump(flyPoint2, 0.25f, 1, 0.25f).SetLink(_heroAnimator.gameObject).SetEase(Ease.Linear).WaitForCompletion();
        _heroDustSpawner.InstantiateObject();
        _audioManager.PlaySoundOneShot(_hitFloorSFX, 0.7f);
        _startDialogue.RunDialogueFromNode(dialogueAfterWin);
        onWin.Invoke();
    }
}
