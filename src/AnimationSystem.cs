/*
 * Drives a character's Animator by state name in one of two modes. When the reference table has
 * entries, each name maps case-insensitively to a whole controller that is swapped in; otherwise
 * the name is played as a state on the current controller. A lock holds the current animation, and
 * the latest request made while locked is replayed when the lock is released. It also copies
 * facing from a direction component into animator floats and sprite flipX, and fades every sprite
 * renderer with DOTween.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class AnimationSystem : MonoBehaviour
{
    [System.Serializable]
    public class AnimationReference
    {
        public string key;
        public RuntimeAnimatorController animatorController;
    }

    public bool setAnimatorDirectionProperties;
    public Renderer[] renderers;
    [SerializeField]
    bool _setRenderersFlipX = false;

    public bool setRenderersFlipX
    {
        get
        {
            return _setRenderersFlipX;
        }
        set
        {
            _setRenderersFlipX = value;
        }
    }

    [SerializeField] DirectionComponent directionComponent;
    [SerializeField] Animator _animator;
    [SerializeField] SpriteRenderer[] _spriteRenderers;
    [SerializeField] Animator _clownNoseAnimator;
    [SerializeField] Transform _headAnchor;
    [SerializeField] PlayerDeathSequence _deathSequence;

    // Animations are stored in an array, but in case multiple animations exist of the same name
    // it is flattened into a dictionary for faster checking.
    Dictionary<string, RuntimeAnimatorController> animationsDictionary = new Dictionary<string, RuntimeAnimatorController>();

    [SerializeField] AnimationReference[] _animationReferences;

    public UnityEvent<string> onAnimationChange;

    /// <summary>
    /// Latest name requested while the animation was locked. Each new request overwrites it, so
    /// only the last one is replayed.
    /// </summary>
    string _queuedStateName;
    bool _lockCurrentAnimation;

    public bool lockCurrentAnimation
    {
        get
        {
            return _lockCurrentAnimation;
        }

        set
        {
            // Only a change from true to false replays the queue. The lock is cleared and the
            // queue is emptied before the replay, so the replayed name is applied directly and not
            // queued again.
            if (_lockCurrentAnimation == true && value == false)
            {
                _lockCurrentAnimation = false;
                string queuedStateName = _queuedStateName;
                _queuedStateName = null;
                if (queuedStateName != null)
                {
                    SetAnimationByName(queuedStateName, false);
                }
            }
            else
            {
                _lockCurrentAnimation = value;
            }
        }
    }

    public Transform headAnchor
    {
        get
        {
            return _headAnchor;
        }
    }

    /// <summary>
    /// Set by ForceSetAnimation. SetAnimationByName ignores a request that equals this value
    /// exactly, which is a case-sensitive match.
    /// </summary>
    public string currentAnimation
    {
        get;
        private set;
    }

    public Animator animator
    {
        get
        {
            return _animator;
        }
    }

    public SpriteRenderer[] spriteRenderers
    {
        get
        {
            return _spriteRenderers;
        }
    }

    void Awake()
    {
        BuildAnimationReferences();
    }


    public bool ContainsAnimation(string animationName)
    {
        // True when the lowercased name is a table key, or when layer 0 of the current animator
        // has a state with that name. The table is checked first.
        return (animationsDictionary.Count > 0 && animationsDictionary.ContainsKey(animationName.ToLower())) || _animator.HasState(0, Animator.StringToHash(animationName));
    }

    public void SetAnimationifAlive(string stateName)
    {
        // If the reference is missing, an error is logged and the request is dropped. A request is
        // also dropped while the death sequence is playing.
        if(_deathSequence == null)
        {
            Debug.LogError("missing death sequence reference", this);
            return;
        }

        if(!_deathSequence.isDying)
        {
            SetAnimationByName(stateName);
        }
    }

    public void SetAnimationByName(string stateName)
    {
        SetAnimationByName(stateName, true);
    }

    public void SetAnimationByName(string stateName, bool queueIfLocked)
    {
        // The comparison is case-sensitive, so "Idle" after "idle" is not skipped. In table mode
        // both names map to the same key, and the controller is assigned again.
        if(currentAnimation == stateName)
        {
            return;
        }

        // While locked, nothing plays. The name is stored for the lock setter to replay.
        if (lockCurrentAnimation == true)
        {
            _queuedStateName = stateName;
            return;
        }

        ForceSetAnimation(stateName);
    }

    public void ForceSetAnimation(string stateName)
    {
        currentAnimation = stateName;

        // In table mode the whole controller is replaced, and the lowercased name must be a key.
        // Otherwise the name is played as a state.
        if (animationsDictionary.Count > 0)
        {
            _animator.runtimeAnimatorController = animationsDictionary[stateName.ToLower()];

        }
        else
        {
            _animator.Play(stateName);   
        }

        // The nose animator plays the same state name, but only when it is active in the hierarchy
        // and has a controller. This holds in table mode too.
        if (_clownNoseAnimator != null && _clownNoseAnimator.gameObject.activeInHierarchy && _clownNoseAnimator.runtimeAnimatorController != null)
        {
            _clownNoseAnimator.Play(stateName);
        }
    }

    public void SetTalkingState(bool isTalking)
    {
        // The parameter list is checked first, so a controller without an isTalking parameter
        // never gets a SetBool call for one.
        foreach (var param in _animator.parameters)
        {
            if (param.name == "isTalking")
            {
                _animator.SetBool("isTalking", isTalking);
                break;
            }
        }
    }

    /// <summary>
    /// The two flags work independently: one sets the dirX and dirY floats, the other sets sprite
    /// flipX.
    /// </summary>
    public void RefreshAnimatorDirection()
    {
        if(setAnimatorDirectionProperties)
        {
            _animator.SetFloat("dirX", directionComponent.direction.x);
            _animator.SetFloat("dirY", directionComponent.direction.y);
        }

        if (setRenderersFlipX)
        {
            ForceRefreshDirection();
        }
    }

    public void ForceRefreshDirection()
    {
        foreach (var spriteRenderer in _spriteRenderers)
        {
            // A direction with x of exactly 0 leaves flipX unchanged, so the sprite keeps facing
            // its last side. Positive x faces unflipped and negative x faces flipped.
            if (directionComponent.direction.x > 0)
            {
                spriteRenderer.flipX = false;
            }
            else if (directionComponent.direction.x < 0)
            {
                spriteRenderer.flipX = true;
            }
        }
    }

    public void ForceDirection(bool lookLeft)
    {
        foreach (var spriteRenderer in _spriteRenderers)
        {
            spriteRenderer.flipX = lookLeft;
        }
    }

    public void ReplaceAnimationReferences(AnimationReference[] newAnimationReferences)
    {
        _animationReferences = newAnimationReferences;
        // Clearing comes first because BuildAnimationReferences does nothing while the dictionary
        // has entries.
        animationsDictionary.Clear();
        BuildAnimationReferences();
    }

    public void BuildAnimationReferences()
    {
        // Keys are lowercased on insertion. That is why ContainsAnimation and ForceSetAnimation
        // lowercase the names they look up.
        if (_animationReferences != null && animationsDictionary.Count == 0)
        {
            for (int i = 0; i < _animationReferences.Length; i++)
            {
                animationsDictionary.Add(_animationReferences[i].key.ToLower(), _animationReferences[i].animatorController);
            }
        }
    }

    public AnimationReference[] GetCurrentAnimationReferences()
    {
        return _animationReferences;
    }

    // Simple fade methods for sprites
    public void Fadeout(float time)
    {
        FadeToAlpha(1, 0, time, Ease.InOutSine);
    }

    public void Fadein(float time)
    {
        // Fade-in uses the default InOutSine ease, the same ease Fadeout passes explicitly.
        FadeToAlpha(0, 1, time);
    }

    public void FadeToAlpha(float fromAlpha, float toAlpha, float time, Ease ease = Ease.InOutSine)
    {
        foreach (var spriteRenderer in spriteRenderers)
        {
            // Alpha is snapped to fromAlpha first, so the tween always starts from that value.
            // SetLink ties the tween to the renderer's object, so it stops when that object is
            // destroyed.
            spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b, fromAlpha);
            spriteRenderer.DOFade(toAlpha, time).SetEase(ease).SetLink(spriteRenderer.gameObject);
        }
    }
}
