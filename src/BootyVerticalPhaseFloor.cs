using DG.Tweening;
using UnityEngine;
using Zenject;

/// <summary>
/// A single floor that knows the data it was spawned from. It can move one of its lace spawners to
/// a height and fire it, place two bounds at x ±10.5 at its own height, and fade its sprites in
/// from transparent.
/// </summary>
public class BootyVerticalPhaseFloor : MonoBehaviour
{
    [SerializeField] private Transform[] bounds;

    [SerializeField] LaceSpawner[] laceSpawners;

    public BootyVerticalFloorSet.FloorSpawnData spawnData { get; set; }
    public void SpawnLace(int index, float height)
    {
        laceSpawners[index].transform.position = new Vector2(laceSpawners[index].transform.position.x, height);
        laceSpawners[index].SpawnUsingLocalData();
    }

    public void SetBoundsPosition()
    {
        // Reads the floor's current y, so it must run after the floor is positioned, as Spawn
        // does.
        bounds[0].transform.position = new Vector2(-10.5f, transform.position.y);
        bounds[1].transform.position = new Vector2(10.5f, transform.position.y);
    }

    public void EnterAnimation()
    {
        SpriteRenderer[] renderers = GetComponentsInChildren<SpriteRenderer>();
        Color targetColor = new Color(0, 0, 0, 0);

        foreach (var renderer in renderers)
        {
            // Read before the From tween overwrites the color, so the second tween can restore it
            // after the 0.25 s flash to black.
            var finalColor = renderer.color;
            renderer.DOColor(Color.black, 0.25f).From(targetColor).OnComplete(() => renderer.DOColor(finalColor, 0.5f));
        }
    }
}
