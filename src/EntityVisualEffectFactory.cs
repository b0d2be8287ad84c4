/*
 * Spawns a copy of an effect prefab under each chosen sprite renderer of a target entity and
 * starts it. Which renderers are used depends on effectTargets. Whether each copy receives its
 * renderer or the two entities depends on effectInputType. Spawned effects are tracked so that
 * DestroyAllEffects can remove them all at once.
 */
using System.Collections.Generic;
using UnityEngine;

public class EntityVisualEffectFactory : MonoBehaviour
{
    public enum EffectInputType
    {
        sprite,
        originAndTargetEntities
    }

    public enum EffectTargets
    {
        mainCharacterRenderer,
        allCharacterRenderers,
        specificRenderers,
        allRenderers
    }
    
    [SerializeField] private EffectTargets _effectTargets = EffectTargets.allCharacterRenderers;
    [SerializeField] private EffectInputType _effectInputType;
    
    [SerializeField] private EntityVisualEffect _effectPrefab;

    public EffectTargets effectTargets
    {
        get { return _effectTargets; }
        set { _effectTargets = value; }
    }

    public EffectInputType effectInputType
    {
        get { return _effectInputType; }
        set { _effectInputType = value; }
    }
    
    public EntityVisualEffect effectPrefab
    {
        get { return _effectPrefab; }
        set { _effectPrefab = value; }
    }
    
    public SpriteRenderer[] specificRenderers;
    public Vector3 localPositionOnSpawn;
    public Vector3 eulerOnSpawn;
    public Vector3 scaleOnSpawn = Vector3.one;

    private List<EntityVisualEffect> _visualEffects = new List<EntityVisualEffect>();
    
    /// <summary>
    /// The damage amount is ignored; the Entity is found among the damageable's parents, and no
    /// applier is passed.
    /// </summary>
    public void CreateAndRunEffect(Damageable damageable, float damage)
    {
        CreateAndRunEffect(null, damageable.GetComponentInParent<Entity>());
    }
    
    public void CreateAndRunEffect(Entity target)
    {
        CreateAndRunEffect(null, target);
    }

    public void CreateAndRunEffect(Entity applierEntity, Entity targetEntity)
    {
        AnimationSystem targetAnimationSystem = null;
        SpriteRenderer[] renderersToUseAsTarget = null;
        
        switch (effectTargets)
        {
            // Only the first sprite renderer of the target's AnimationSystem is used.
            case EffectTargets.mainCharacterRenderer:
                targetAnimationSystem = targetEntity.properties.GetObjectOfType<AnimationSystem>();
                renderersToUseAsTarget = new SpriteRenderer[]
                {
                    targetAnimationSystem.spriteRenderers[0]
                };
                break;
            
            case EffectTargets.allCharacterRenderers:
                targetAnimationSystem = targetEntity.properties.GetObjectOfType<AnimationSystem>();
                renderersToUseAsTarget = targetAnimationSystem.spriteRenderers;
                break;
            
            // Uses the inspector-assigned array, so the target entity plays no part in choosing
            // renderers here.
            case EffectTargets.specificRenderers:
                renderersToUseAsTarget = specificRenderers;
                break;
            
            case EffectTargets.allRenderers:
                renderersToUseAsTarget = targetEntity.GetComponentsInChildren<SpriteRenderer>();
                break;
        }

        foreach (var renderer in renderersToUseAsTarget)
        {
            // Inactive renderers get no effect, so the number spawned can be smaller than the
            // array length.
            if (!renderer.gameObject.activeInHierarchy)
                continue;
            
            // The effect is parented to the renderer so it follows it; the spawn position,
            // rotation and scale are all local to that renderer.
            var effect = Instantiate(effectPrefab, renderer.transform);
            effect.transform.localPosition = localPositionOnSpawn;
            effect.transform.localEulerAngles = eulerOnSpawn;
            effect.transform.localScale = scaleOnSpawn;

            if (_effectInputType is EffectInputType.sprite)
            {
                effect.RunEffect(renderer);
            }
            else
            {
                effect.RunEffect(applierEntity, targetEntity);
            }
            
            _visualEffects.Add(effect);
        }
    }

    public void DestroyAllEffects()
    {
        foreach (var effect in _visualEffects)
        {
            // Effects that were already destroyed elsewhere compare equal to null in Unity and are
            // skipped.
            if (effect != null)
            {
                Destroy(effect.gameObject);
            }
        }

        _visualEffects.Clear();
    }
}
