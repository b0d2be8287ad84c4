// Stand-in for Zenject's GameObjectContext: once run, injects its object's components and children from a sub-container of the container that injected it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    public class GameObjectContext : MonoBehaviour
    {
        [NonSerialized]
        private DiContainer _parentContainer;

        [field: NonSerialized]
        public DiContainer Container { get; private set; }

        [Inject]
        private void Construct(DiContainer parentContainer)
        {
            _parentContainer = parentContainer;
        }

        public void Run()
        {
            if (_parentContainer == null) throw new ZenjectException($"GameObjectContext on '{name}' was run before a container injected it");
            Container = _parentContainer.CreateSubContainer();
            var behaviours = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                if (behaviour != this) behaviours.Add(behaviour);
            }
            DiContainer.CollectChildren(gameObject, behaviours);
            // Unlike Zenject's GameObjectContext, which first runs its installers, this stub
            // installs nothing before injecting the collected behaviours.
            Container.BindAndInject(behaviours);
        }
    }
}
