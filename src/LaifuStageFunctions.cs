/*
 * Stage setup: InitializeStage calls Initialize on _introClassroom, _treasureAndStore and
 * _starTutorialRoom in that order, then ends without waiting a frame.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Assertions;

public class LaifuStageFunctions : StageFunctions
{
    [SerializeField] LaifuStage_IntroClassroom _introClassroom;
    [SerializeField] LaifuStage_TreasureAndStore _treasureAndStore;
    [SerializeField] LaifuStage_StarTutorialRoom _starTutorialRoom;

    public override IEnumerator InitializeStage(int entryIndex)
    {
        _introClassroom.Initialize();
        _treasureAndStore.Initialize();
        _starTutorialRoom.Initialize();
        yield break;
    }
}
