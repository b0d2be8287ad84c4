/*
 * Returns an entity to its spawn point, or removes an object by deactivating or destroying it and
 * then raises onDespawnEvent.
 */
using UnityEngine;
using UnityEngine.Events;

public class Despawner : MonoBehaviour
{
    public Entity entity;

    public UnityEvent onDespawnEvent;
    
    [SerializeField] private GameObject objectToDestroy;
    [SerializeField] private bool deactivateInsteadOfDestroying;

    public Transform spawnPoint { get; set; }

    public void Respawn()
    {
        entity.transform.position = spawnPoint.position;
    }

    public void Despawn()
    {
        // Falls back to this component's own object and stores it in the field, so later calls
        // reuse it.
        if (objectToDestroy == null)
            objectToDestroy = gameObject;

        if (deactivateInsteadOfDestroying)
            objectToDestroy.SetActive(false);
        else
            Destroy(objectToDestroy);

        // Unity's Destroy takes effect at the end of the frame, so listeners still run while the
        // object exists.
        onDespawnEvent?.Invoke();
    }
}
