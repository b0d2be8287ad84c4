using UnityEngine;
using Xunit;

public class DifficultyTests : EngineTestBase
{
    [Fact]
    public void EachSetterChangesTheLevelAndRaisesTheEvent()
    {
        var service = new GameObject("Difficulty").AddComponent<DifficultyService>();
        int raised = 0;
        service.onDifficultyChanged.AddListener(() => raised++);

        Assert.Equal(DifficultyService.DifficultyLevel.normal, service.diffucultyLevel);
        service.SetDifficultyToHard();
        Assert.Equal(DifficultyService.DifficultyLevel.hard, service.diffucultyLevel);
        service.SetDifficultyToHard();
        service.SetDifficultyToEasy();
        Assert.Equal(DifficultyService.DifficultyLevel.easy, service.diffucultyLevel);
        Assert.Equal(3, raised);
    }
}
