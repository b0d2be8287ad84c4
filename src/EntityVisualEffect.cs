/*
 * Forwards a run request to one of two UnityEvents, depending on whether the caller supplies a
 * sprite renderer or a pair of entities.
 */
using UnityEngine;
using UnityEngine.Events;

public class EntityVisualEffect : MonoBehaviour
{
    public UnityEvent<Entity, Entity> runEffectWithEntities;
    public UnityEvent<SpriteRenderer> onEffectRun;

    public Entity originEntity { get; set; }
    public Entity targetEntity { get; set; }

    public void RunEffect(Entity applierEntity, Entity targetEntity)
    {
        runEffectWithEntities.Invoke(applierEntity, targetEntity);
    }

    public void RunEffect(SpriteRenderer targetSpriteRenderer)
    {
        // Unlike the entity overload, this tolerates an unset event.
        onEffectRun?.Invoke(targetSpriteRenderer);
    }
}
