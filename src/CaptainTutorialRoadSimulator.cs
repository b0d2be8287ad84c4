/*
 * Fills the road with cars that drive along local X between -10 and 10, each snapping back to its
 * starting edge and driving again. Start calls PopulateRoadWithCars, which works out a start
 * position and direction for each car and passes them to CreateNewCar. CreateNewCar instantiates
 * the car, mirrors it, starts its looping squash tweens and hands it to MoveCar, which re-queues
 * itself every time a drive completes. Every car is kept in cars, and its pulse tweens use the car
 * as their id, so StopAllCarTweens can kill them.
 */
using System;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;

public class CaptainTutorialRoadSimulator : MonoBehaviour
{
    public int numberOfCarsOnTheRoad = 0;
    public float speed = 1f;
    public float verticalDistance = .25f;

    [SerializeField] private Transform[] carPrefabs;
    public List<Transform> cars = new();

    void Start()
    {
        PopulateRoadWithCars();
    }

    private void PopulateRoadWithCars()
    {
        // This works out to 2 / numberOfCarsOnTheRoad, so 4 cars gives 0.5; with 0 cars the loop
        // below never runs.
        var distanceBetweenLanes = 1.0f / numberOfCarsOnTheRoad * 2.0f;
        // The fixed seed gives the same lane offsets on every run.
        var random = new System.Random(2);

        Vector3 localPosInRoad = new Vector3(0.0f, 0.0f, 0.0f);

        float destinationX = 0f;
        int respawnPositionX = 0;
        int direction = 1;

        // Cars with i below this value drive toward +X and the rest toward -X. With 5 cars the
        // value is 2.5, so i = 0, 1 and 2 go right and i = 3 and 4 go left.
        float splitIndex = (numberOfCarsOnTheRoad) / 2.0f;
        float distanceFromHalf = 0.0f;

        for (int i = 0; i < numberOfCarsOnTheRoad; i++)
        {
            // NextDouble is in [0,1) and is scaled by 0.5, so the offset falls in [-d, -0.5d),
            // where d is distanceBetweenLanes.
            var randomOffsetFromHalf = -distanceBetweenLanes + distanceBetweenLanes * (float) (random.NextDouble()) * 2.0f * .25f;
            
            if (i < splitIndex)
            {
                distanceFromHalf = i * distanceBetweenLanes + randomOffsetFromHalf;
                direction = 1;
            }
            else
            {
                // With an odd count the index here is fractional: for 5 cars, i = 3 gives 0.5.
                distanceFromHalf = (i - splitIndex) * distanceBetweenLanes + randomOffsetFromHalf;
                direction = -1;
            }

            // This equals direction * (-10 + 20 * distanceFromHalf). For 4 cars with i = 1 and an
            // offset of -0.4, distanceFromHalf is 0.1 and x is -8.
            localPosInRoad.x = -10 * direction + distanceFromHalf * 20 * direction;
            respawnPositionX = -10 * direction;
            destinationX = 10 * direction;
            localPosInRoad.y = 0.0f;

            CreateNewCar(localPosInRoad, destinationX, respawnPositionX, speed);
        }
    }

    public void CreateNewCar(Vector3 localPosition, float localDestinationX, float localRespawnPositionX, float speed)
    {
        var newCar = Instantiate(carPrefabs[0], this.transform);
        newCar.gameObject.layer = this.gameObject.layer;
        newCar.transform.localPosition = localPosition;
        // Cars heading toward +X get their X scale negated so the sprite faces its travel
        // direction, and Z scale is forced to 1.
        newCar.transform.localScale = new Vector3(newCar.transform.localScale.x * (localDestinationX > 0 ? -1 : 1), newCar.transform.localScale.y, 1);
        cars.Add(newCar);

        // The X and Y pulses share one delay so they stay in phase. This uses Unity's unseeded
        // Random, so the delays differ from run to run.
        float delayVar = UnityEngine.Random.Range(0.0f, 0.4f);

        // Y grows 20% while X shrinks 20% and both yoyo forever; the car as id lets
        // DOTween.Kill(car) find them.
        newCar.DOScaleY(newCar.localScale.y*1.2f, .4f).SetLoops(-1, LoopType.Yoyo).SetDelay(delayVar).SetId(newCar);
        newCar.DOScaleX(newCar.localScale.x*0.8f, .4f).SetLoops(-1, LoopType.Yoyo).SetDelay(delayVar).SetId(newCar);

        MoveCar(newCar, localDestinationX, localRespawnPositionX, speed);
    }

    public void MoveCar(Transform car, float localDestinationX, float localRespawnPositionX, float speed)
    {
        // Because the tween is speed based, speed means units per second, not a duration.
        car.DOLocalMoveX(localDestinationX, speed, false).SetSpeedBased(true).SetEase(Ease.Linear)
        .OnComplete(()=>
        {
            // Only X is reset, keeping Y and Z, and the next drive starts from the completion
            // callback.
            car.transform.localPosition = new Vector3(localRespawnPositionX, car.transform.localPosition.y, car.transform.localPosition.z);
            MoveCar(car, localDestinationX, localRespawnPositionX, speed);
        });
    }

    public void StopAllCarTweens() {
        // DOTween.Kill with the car matches tweens whose id or target is that car, so this also
        // stops the drive tweens.
        foreach (Transform child in cars) {
            DOTween.Kill(child);
        }
    }
}
