using UnityEngine;

/// <summary>
/// The root of an actor (player, dog, character). Its parts are looked up through properties,
/// among the components on this object and on its children.
/// </summary>
public class Entity : MonoBehaviour
{
    public PropertyRegistry properties => new PropertyRegistry(this);

    /// <summary>
    /// Finds an entity's parts by type, or by type and EntityTag key. Lookups read the live
    /// hierarchy, so parts added or removed later are seen, and inactive children count too.
    /// </summary>
    public class PropertyRegistry
    {
        private readonly Entity _entity;

        public PropertyRegistry(Entity entity)
        {
            _entity = entity;
        }

        public T GetObjectOfType<T>()
        {
            return _entity.GetComponentInChildren<T>(true);
        }

        /// <summary>
        /// The first part of type T whose object carries an EntityTag with the given key, or null.
        /// </summary>
        public T GetObjectOfTypeWithTag<T>(string tag)
        {
            foreach (T part in _entity.GetComponentsInChildren<T>(true))
            {
                if (part is Component component)
                {
                    foreach (EntityTag entityTag in component.GetComponents<EntityTag>())
                    {
                        if (entityTag.key == tag)
                        {
                            return part;
                        }
                    }
                }
            }

            return default;
        }
    }
}
