/*
 * Collects boss words that touch this trigger, using the battle passed to Initialize.
 */
using UnityEngine;

public class WordCollector : MonoBehaviour
{
    LaifuBossBattle _laifuBossBattle;
    
    public void Initialize(LaifuBossBattle laifuBossBattle)
    {
        _laifuBossBattle = laifuBossBattle;
    }
    
    /// <summary>
    /// Initialize must run before any contact, because the battle reference is only set there.
    /// </summary>
    void OnTriggerEnter2D(Collider2D collision)
    {
        // The parent lookup lets a hit on any child collider of a word count.
        var laifuBoss_word = collision.GetComponentInParent<LaifuBoss_Word>();
        if (laifuBoss_word != null && _laifuBossBattle.CanCollectWord(laifuBoss_word))
        {
            _laifuBossBattle.CollectWord(laifuBoss_word);
            laifuBoss_word.DestroyWord();
        }
    }
}
