/*
 * Scrolls rows of items (coins, large coins, enemies, spikes) along conveyers every physics tick.
 * Start fills each conveyer with numberOfItemsCoexisting evenly spaced items. Each FixedUpdate
 * moves every item one step in the conveyer's direction. It removes the farthest item once that
 * item passes boundryDistance, and on spawn ticks inserts a new item at the start point. Item
 * types cycle through a per-level pattern held on each conveyer.
 */
using System.Collections.Generic;
using UnityEngine;

public class MovingTargetsMachine : MonoBehaviour
{
    public Conveyer[] conveyers;
    public float speedPerFrame;
    public int numberOfItemsCoexisting = 10;
    public int ticksPerItem;
    public float boundryDistance;

    #region Components
    [Header("Components")]
    public GameObject coinPrefab;
    public GameObject largeCoinPrefab;
    public GameObject enemyPrefab;
    public GameObject spikePrefab;
    [Zenject.Inject] Zenject.DiContainer diContainer;
    #endregion

    public int currentLevelIndex { get; private set; }
    /// <summary>
    /// Example: boundryDistance 10 and 10 items give 1 unit per item. With ticksPerItem 5, that is
    /// 0.2 units per tick.
    /// </summary>
    public float distnacePerItem => boundryDistance / numberOfItemsCoexisting;
    public float distnacePerTick => distnacePerItem / ticksPerItem;
    private int ticksSinceLastItemSpawn;

    public void Start()
    {
        CreateInitialItems();
    }

    private void FixedUpdate()
    {
        ScrollItems();
    }

    void ScrollItems()
    {
        // The counter runs 0..ticksPerItem and resets on the spawn tick. A spawn therefore happens
        // once every ticksPerItem+1 ticks, which is 6 ticks for a value of 5.
        bool spawnThisTick = ticksSinceLastItemSpawn >= ticksPerItem;
        if (spawnThisTick)
            ticksSinceLastItemSpawn = 0;
        else
            ticksSinceLastItemSpawn++;

        foreach (Conveyer conveyer in conveyers)
        {
            // Direction.left (value 0) gives +1 and right gives -1. The same mapping is used when
            // CreateItem places items.
            int directionMultiplier = (int)conveyer.direction == 0 ? 1 : -1;
            foreach (var item in conveyer.itemGameObjects)
            {
                item.transform.Translate(distnacePerTick * directionMultiplier, 0, 0);
            }

            // The last list element is the farthest item, because spawns insert at index 0 and the
            // initial fill appends. Each conveyer needs at least one item here, or the index is
            // -1. At most one item is removed per tick.
            GameObject itemAtEndOfConveyer = conveyer.itemGameObjects[conveyer.itemGameObjects.Count - 1];
            if (Mathf.Abs(conveyer.startingPoint.localPosition.x - itemAtEndOfConveyer.transform.localPosition.x) > boundryDistance)
            {
                // An item with a Despawner leaves the list through the onDespawnEvent listener
                // added in CreateItem. Any other item is removed here directly.
                Despawner itemDespawner = itemAtEndOfConveyer.GetComponentInChildren<Despawner>();
                if (itemDespawner != null)
                {
                    itemDespawner.Despawn();
                }
                else
                {
                    conveyer.itemGameObjects.RemoveAt(conveyer.itemGameObjects.Count - 1);
                    Destroy(itemAtEndOfConveyer.gameObject);
                }
            }

            // One counter serves every conveyer: it advances once per tick and every conveyer
            // spawns on the tick it reaches ticksPerItem.
            if (spawnThisTick)
            {
                CreateItem(conveyer, conveyer.currentItemIndex, 0);
            }
        }
    }

    void CreateInitialItems()
    {
        //initial items are placed in a seemingly infinite ribbon, where each conveyer is placed back to back
        //this is so when items move between conveyers, our item positioning index always keeps incrementing
        foreach (Conveyer conveyer in conveyers)
        {
            // Appending at index Count places each item one spacing further out. For example, the
            // 4th item on a right conveyer with 1-unit spacing sits at x=-3.
            for (int i = 0; i < numberOfItemsCoexisting; i++)
            {
                CreateItem(conveyer, conveyer.currentItemIndex, conveyer.itemGameObjects.Count);
            }
        }
    }

    //arrayPosition is the index where we place the item in our item gameobject array
    void CreateItem(Conveyer conveyer, int i, int arrayPosition)
    {
        GameObject itemPrefab = null;
        // The pattern entry for the current level at position i picks the prefab. A type outside
        // the four cases leaves itemPrefab null.
        switch (conveyer.items[currentLevelIndex].itemTypes[i])
        {
            case Conveyer.ItemType.coin:
                itemPrefab = coinPrefab;
                break;
            case Conveyer.ItemType.largeCoin:
                itemPrefab = largeCoinPrefab;
                break;
            case Conveyer.ItemType.enemy:
                itemPrefab = enemyPrefab;
                break;
            case Conveyer.ItemType.spike:
                itemPrefab = spikePrefab;
                break;
            default:
                break;
        }

        GameObject item = diContainer.InstantiatePrefab(itemPrefab, conveyer.startingPoint);
        // Spawned items (arrayPosition 0) start exactly at the starting point.
        item.transform.localPosition = new Vector3(arrayPosition * distnacePerItem * ((int)conveyer.direction == 0 ? 1 : -1), 0, 0);
        conveyer.itemGameObjects.Insert(arrayPosition, item);

        Despawner despawner = item.GetComponentInChildren<Despawner>();
        if (despawner != null)
        {
            // The listener captures this item and this list, so the item is removed wherever it
            // sits in the list at despawn time.
            despawner.onDespawnEvent.AddListener(() => conveyer.itemGameObjects.Remove(item));
        }

        conveyer.IncreaseCurrentItemIndex(currentLevelIndex);
    }

    [System.Serializable]
    public class Conveyer
    {
        public enum Direction
        {
            left,
            right
        }

        public enum ItemType
        {
            coin,
            largeCoin,
            enemy,
            spike
        }

        [System.Serializable]
        public class ItemTypeLevelData
        {
            public ItemType[] itemTypes;
        }

        public Transform startingPoint;

        public Direction direction;

        public ItemTypeLevelData[] items;

        public List<GameObject> itemGameObjects { get; set; } = new List<GameObject>();

        public int currentItemIndex { get; set; } //index for iterating through items for each generation

        /// <summary>
        /// Wraps at the end of the level's pattern. With 4 types the index runs 0,1,2,3,0.
        /// </summary>
        public void IncreaseCurrentItemIndex(int currentLevelIndex)
        {
            if (currentItemIndex < items[currentLevelIndex].itemTypes.Length - 1)
                currentItemIndex++;
            else
                currentItemIndex = 0;
        }
    }
}
