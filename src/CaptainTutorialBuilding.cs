using DG.Tweening;
using UnityEngine;

/// <summary>
/// A building in the captain tutorial fight. Each dash attack on its side knocks the next of its
/// people off it; once the fight has wrecked the city it shows its destroyed sprite.
/// </summary>
public class CaptainTutorialBuilding : MonoBehaviour
{
    [SerializeField] private Transform[] _people;
    [SerializeField] private float _fallDistance = 10f;
    [SerializeField] private float _fallTime = 1f;
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private Sprite _destroyedSprite;

    public int peopleDropped { get; private set; }

    /// <summary>
    /// The next person falls _fallDistance down and disappears; with nobody left, nothing happens.
    /// </summary>
    public void DropPerson()
    {
        if (peopleDropped >= _people.Length)
        {
            return;
        }

        Transform person = _people[peopleDropped];
        peopleDropped++;
        person.DOMoveY(-_fallDistance, _fallTime)
            .SetRelative()
            .SetEase(Ease.InQuad)
            .SetLink(person.gameObject)
            .OnComplete(() => person.gameObject.SetActive(false));
    }

    public void SetAsDestroyed()
    {
        _spriteRenderer.sprite = _destroyedSprite;
    }
}
