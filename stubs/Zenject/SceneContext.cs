// Stand-in for Zenject's SceneContext: on Awake makes the scene's container, binds its ZenjectBindings and injects every MonoBehaviour of its scene.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    /// <summary>
    /// Unity runs SceneContext's Awake before the other scripts of its scene; here it awakes in creation order,
    /// so a scene builder creates its object first.
    /// </summary>
    public class SceneContext : MonoBehaviour
    {
        [field: NonSerialized]
        public DiContainer Container { get; private set; }

        private void Awake()
        {
            Container = new DiContainer();
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject root in gameObject.scene.GetRootGameObjects()) DiContainer.CollectInjectables(root, behaviours);
            behaviours.Remove(this);
            Container.BindAndInject(behaviours);
        }
    }
}
