/*
 * Runs the gift part of the boss fight from dialogue commands. Initialize subscribes to each
 * gift's touch event and registers the command handlers. ShowGifts reveals the gifts and keeps its
 * callback until one is touched, and OnGiftSelected then hides the others, lifts the chosen gift
 * and starts its dialogue node. GiftAttack resets the big hearts, points the AI at a subphase and
 * holds its callback until a second heart is destroyed. The chosen gift is shared state that the
 * self-destruct and destroy commands read, so those commands must run after a gift has been
 * chosen.
 */
using DG.Tweening;
using System;
using System.Collections;
using UnityEngine;
using Zenject;

public class LaifuBoss_GiftPhase : MonoBehaviour
{
    [SerializeField] private LaifuBossBattle _laifuBossBattle;
    [SerializeField] private StartDialogue _startDialogue;
    [SerializeField] private LaifuBoss_Gift[] _gifts;
    [SerializeField] private MonoStateRunner _ai;
    [SerializeField] private MonoState[] _subphases;
    [SerializeField] private GameObject _explosion;
    [SerializeField] private MonoStateRunner[] _bigHeartsAI;
    [SerializeField] private SpriteRenderer[] _bigHeartsSpriteRenderers;
    [SerializeField] private Vector3[] _bigHeartsInitialPos;
    
    [Header("SFX")]
    [SerializeField] private AudioClip _explosionSFX;
    [SerializeField] private AudioClip _giftDestroySFX;
    
    public bool isInitialized { get; set; }
    
    [Inject] private AudioManager _audioManager;
    
    public LaifuBoss_Gift selectedGift { get; private set; }
    
    private Action giftSelectedCallback;
    private int _heartsDestroyed;
    private Action giftAttackCallback;
    
    public void Initialize()
    {
        // This guard stops repeat calls, which would add duplicate listeners to each gift and
        // register the commands again.
        if(isInitialized) return;
        foreach (var gift in _gifts)
        {
            gift.onPlayerTouched.AddListener(OnGiftSelected);
        }

        var stage = GetComponentInParent<Stage>();
        stage.AddYarnCommand("ShowGifts", ShowGifts);
        stage.AddYarnCommand("GiftAttack", GiftAttack);
        stage.AddYarnCommand("PlushieSelfDestruct", PlushieSelfDestruct);
        stage.AddYarnCommand("DestroyCurrentGift", DestroyCurrentGift);
        
        // Positions are captured once from the hearts' parent transforms, so that each GiftAttack
        // can put the hearts back where they started.
        _bigHeartsInitialPos = new Vector3[_bigHeartsSpriteRenderers.Length];
        for (int i = 0; i < _bigHeartsInitialPos.Length; i++)
        {
            _bigHeartsInitialPos[i] = _bigHeartsSpriteRenderers[i].transform.parent.position;
        }
        
        isInitialized = true;
    }
    
    public void ShowGifts(Action complete)
    {
        giftSelectedCallback = complete;
        
        foreach (var gift in _gifts)
        {
            gift.Show();
        }
    }

    private void OnGiftSelected(LaifuBoss_Gift gift)
    {
        foreach (var otherGift in _gifts)
        {
            // Every gift's collider is disabled, including the chosen one, so a second touch
            // cannot select a gift again.
            otherGift.GetComponent<Collider2D>().enabled = false;
            if (otherGift != gift)
            {
                otherGift.Hide();
            }
            else
            {
                selectedGift = otherGift;

                // SetLink ties the tween to the gift object, so destroying the gift later also
                // kills the tween.
                otherGift.transform.DOLocalMove(new Vector3(0, 2f, 0), 0.5f)
                    .SetEase(Ease.InOutSine)
                    .SetLink(otherGift.gameObject);
            }
        }

        // The ShowGifts command is completed before the chosen gift's own dialogue node starts.
        giftSelectedCallback.Invoke();
        _startDialogue.RunDialogueFromNode(gift.onCollectDialogueNode);
    }
    public void GiftAttack(string[] parameters, Action complete)
    {
        giftAttackCallback = complete;
        // The counter read by OnHeartDestroyed is reset here. Each big heart is then made
        // invisible by zeroing its alpha, and its parent's position and scale are restored.
        _heartsDestroyed = 0;

        for (int i = 0; i < _bigHeartsSpriteRenderers.Length; i++)
        {
            var bigHeart = _bigHeartsSpriteRenderers[i];
            bigHeart.color = new Color(bigHeart.color.r, bigHeart.color.g, bigHeart.color.b, 0);
            bigHeart.transform.parent.position = _bigHeartsInitialPos[i];
            bigHeart.transform.parent.localScale = Vector3.one;
        }

        // parameters[0] is parsed as an index into _subphases. For example, "1" makes the AI
        // sequence start at the second subphase.
        _ai.GetComponent<MonoState>().currentSequenceStartingPoint = _subphases[int.Parse(parameters[0])];
    }

    public void GiftAttackEnd()
    {
        giftAttackCallback.Invoke();
    }

    private void PlushieSelfDestruct()
    {
        var explosion = Instantiate(_explosion);
        // The explosion is placed 4.23 units closer on z than the gift, and then the gift itself
        // is destroyed.
        explosion.transform.position = selectedGift.transform.position + new Vector3(0, 0, -4.23f);
        Destroy(selectedGift.gameObject);
        
        _audioManager.PlaySoundOneShot(_explosionSFX, 0.7f);
    }
    
    private void DestroyCurrentGift()
    {
        StartCoroutine(_DestroySelectedGift());
    }

    private IEnumerator _DestroySelectedGift()
    {
        // Hide fires the gift's onHide event, and the gift is given half a second before the sound
        // plays and the gift is destroyed.
        selectedGift.Hide();
        yield return new WaitForSeconds(0.5f);
        
        _audioManager.PlaySoundOneShot(_giftDestroySFX, 0.7f);
        
        Destroy(selectedGift.gameObject);
    }
    
    public void OnHeartDestroyed(int index)
    {
        // The first destroyed heart starts a big-heart AI. In hard mode the index shifts by two,
        // so heart 0 runs entry 2. Every later call ends the attack.
        if (_heartsDestroyed == 0)
        {
            _bigHeartsAI[index + (_laifuBossBattle.isHardMode ? 2 : 0)].Run();
        }
        else
        {
            GiftAttackEnd();
        }

        _heartsDestroyed++;
    }
}
