/*
 * Instantiates a WarningIndicator prefab chosen in the serialized Data, optionally parented to and
 * placed at the injected player. InstantiateObject reads only the prefab, parent and location
 * fields of Data.
 */
using UnityEngine;
using Zenject;

public class WarningSpawnerCommand : MonoBehaviour
{
    public Data localData;
    [Inject] PlayerInputController _player;

    public void InstantiateObject()
    {
        // Any value other than none or player throws, including out-of-range values from
        // serialized data.
        Transform parent = localData.parentType switch
        {
            Data.ParentType.none => null,
            Data.ParentType.player => _player.transform,
            _ => throw new System.ArgumentOutOfRangeException()
        };
        
        WarningIndicator instance;
        instance = Instantiate<WarningIndicator>(localData.warningSpawner, parent);

        if (localData.locationType == Data.LocationType.playerPosition)
        {
            instance.transform.position = _player.transform.position;
        }
    }

    [System.Serializable]
    public class Data
    {
        public enum ParentType { none, player }

        [System.Serializable]
        public class ActivateData
        {
            public enum Type { fromPointToPoint, fromPointToTargetAndFollow, fromPointToDistance }

            public Type type;
            public float timeToStay = 2.0f;
        }
        public enum LocationType { playerPosition, targetPosition }
        [System.Serializable]
        public class SpawnData
        {
            public float spawnRadius;
            public float endPointOffset;
            public bool aimAtPlayer;
            public bool spawnFromInverseRaycast;
            public Vector2 aimPosition;
        }
        
        public WarningIndicator warningSpawner;
        public LocationType locationType;
        public ParentType parentType;
    }
}
