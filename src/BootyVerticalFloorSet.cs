/*
 * Builds a vertical stack of floors one call at a time. Each Spawn instantiates the current prefab
 * through the Zenject container under the root transform and places it above the given height. It
 * then advances the prefab index in order or at random, fades the floor in, and positions its
 * bounds. Every floorsPerAttack floors it spawns a lace attack near the player. lastCreatedFloor,
 * the index and the attack counter carry over between calls, and the caller supplies the random
 * source each time.
 */
using UnityEngine;
using Zenject;

public class BootyVerticalFloorSet : MonoBehaviour
{
    public FloorSpawnData[] floorsToSpawn;
    public bool randomizeIndex;
    public bool useRandomDistancing;
    public int floorsPerAttack;
    public float bootyMoveSpeedPerFixedUpdate;
    public float stageMoveSpeedPerFixedUpdate;

    private int _currentFloorIndex = 0;

    private System.Random _random;

    [Inject] private DiContainer _diContainer;
    public BootyVerticalPhaseFloor lastCreatedFloor { get; private set; }

    public int floorsUntilAttack { get; set;}
    public int currentFloorIndex
    {
        get => _currentFloorIndex;
        // Wraps the index, so with three prefabs index 2 plus one becomes 0.
        private set => _currentFloorIndex = value % (floorsToSpawn.Length);
    }

    [System.Serializable]
    public class FloorSpawnData
    {
        public BootyVerticalPhaseFloor floorPrefab;
        public float heightFromPreviousFloor;
        public float width;
        public float maximumXDistanceBetweenFloors;

        // if negative, the heightFromPreviousFloor is used
        public float maximumYDistanceBetweenFloors = -1;
    }
    public (BootyVerticalPhaseFloor floor, float height) Spawn(System.Random random, float currentFloorHeight)
    {
        _random = random;
        FloorSpawnData floorSpawnData = floorsToSpawn[currentFloorIndex];
        BootyVerticalPhaseFloor floor = _diContainer.InstantiatePrefabForComponent<BootyVerticalPhaseFloor>(floorSpawnData.floorPrefab, ShinobiUtility.GetRootTransform(transform));
        floor.spawnData = floorSpawnData;

        // The previous floor's maximumYDistanceBetweenFloors wins when it is zero or more;
        // otherwise the new floor's heightFromPreviousFloor applies, so current height 10 plus 4
        // gives 14.
        float height = currentFloorHeight + (lastCreatedFloor == null || lastCreatedFloor.spawnData.maximumYDistanceBetweenFloors < 0 ?
            floorSpawnData.heightFromPreviousFloor : lastCreatedFloor.spawnData.maximumYDistanceBetweenFloors);

        if (useRandomDistancing)
        {
            floor.transform.position = GetRandomPositionForFloor(floorSpawnData, height);
        }
        else
        {
            floor.transform.position = new Vector3(floor.transform.position.x, height);
        }

        if (randomizeIndex)
        {
            currentFloorIndex = _random.Next(floorsToSpawn.Length);
        }
        else
        {
            currentFloorIndex++;
        }

        floor.EnterAnimation();
        lastCreatedFloor = floor;

        floor.SetBoundsPosition();

        if (floorsPerAttack > 0)
        {
            // The counter starts at 0, so the first floor gets a lace; with floorsPerAttack 3,
            // floors 1, 4, 7 and so on get one.
            if (floorsUntilAttack == 0)
            {
                floorsUntilAttack = floorsPerAttack;
                // Next(0, 2) picks lace spawner 0 or 1, placed 3 units above the player.
                floor.SpawnLace(_random.Next(0, 2), _diContainer.Resolve<PlayerInputController>().transform.position.y + 3);
            }
            floorsUntilAttack--;
        }
        return (floor, floor.transform.position.y);
    }

    private Vector2 GetRandomPositionForFloor(FloorSpawnData newFloorSpawnData, float height)
    {
        // Keeps the whole floor inside x -10 to 10; width 4 gives [-8, 8].
        float min = -10f + newFloorSpawnData.width * 0.5f;
        float max = 10f - newFloorSpawnData.width * 0.5f;

        if (lastCreatedFloor != null)
        {
            float lastFloorMax = lastCreatedFloor.transform.position.x + lastCreatedFloor.spawnData.width + lastCreatedFloor.spawnData.maximumXDistanceBetweenFloors * 0.5f;
            float lastFloorMin = lastCreatedFloor.transform.position.x - lastCreatedFloor.spawnData.width - lastCreatedFloor.spawnData.maximumXDistanceBetweenFloors * 0.5f;

            // max is clamped first and then bounds min, so min never exceeds it. For example, last
            // floor at x 6 with width 4 and gap 2 gives [1, 11], clamped to [1, 8].
            max = Mathf.Clamp(lastFloorMax, min, max);
            min = Mathf.Clamp(lastFloorMin, min, max);
        }

        float random = (float)_random.NextDouble();
        return new Vector2(min + (random * (max - min)), height);
    }
}
