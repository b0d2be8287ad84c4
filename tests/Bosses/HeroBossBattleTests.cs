using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HeroBossBattleTests : EngineTestBase
{
    readonly Arena _arena;
    readonly HeroBossBattle _battle;
    readonly MonoStateRunner _ai;
    readonly Animator _hero;
    readonly VerticalLayoutGroup _bar;
    bool _started, _won;

    public HeroBossBattleTests()
    {
        _arena = new Arena();
        _battle = _arena.Add<HeroBossBattle>("Hero battle");
        _ai = _arena.Ai("Hero AI", _battle.transform, ("Punch", 1f));
        _hero = _arena.Add<Animator>("Hero");
        _hero.transform.position = new Vector3(2, 0, 0);
        _arena.Add<BoxCollider2D>("Hurtbox", _hero.transform);
        _hero.gameObject.AddComponent<LookAtPlayerDirection>().Set("direction", _hero.gameObject.AddComponent<DirectionComponent>());

        var ui = _arena.Add<RectTransform>("Health bar").gameObject;
        ui.AddComponent<ContentSizeFitter>();
        ui.AddComponent<UIFadeable>();
        _bar = _arena.Add<VerticalLayoutGroup>("Units", ui.transform);
        var unitPrefab = EngineHost.CreatePrefab("Unit", go => { go.AddComponent<RectTransform>(); go.AddComponent<Image>(); });
        var healthUI = ui.AddComponent<BossHealthUI>().Set("verticalLayoutGroup", _bar).Set("_healthUnitPrefab", unitPrefab.GetComponent<Image>());

        var dust = _arena.Add<Instantiator>("Dust");
        dust.objectPrefab = EngineHost.CreatePrefab("Dust cloud", go => { });
        var theme = _arena.Add<ChangeBackgroundMusic>("Theme");
        theme.clip = Arena.Clip("Reinbo theme");
        var ground = _arena.Point("Ground", new Vector3(0, -3, 0));
        var talk = _arena.Dialogue("After fight", "title: Hero1Won\n---\nReinbo: You got me.\n===");

        _battle.Set("_healthUnits", 2).Set("_healthUI", healthUI).Set("_heroAnimator", _hero).Set("_heroAI", _ai)
            .Set("_startDialogue", talk).Set("groundPoint", ground).Set("_heroDustSpawner", dust).Set("_reinboBattleTheme", theme);
        _battle.dialogueAfterWin = "Hero1Won";
        _battle.onBattleStart.AddListener(() => _started = true);
        _battle.onWin.AddListener(() => _won = true);
        _arena.Start();
    }

    int Units => _bar.transform.childCount;

    [Fact]
    public void HittingTheHeroAsOftenAsItsHealthWinsAndRunsTheDialogueAfterTheWin()
    {
        _battle.StartBattle();
        Assert.True(_arena.RunUntil(() => _started, 5));
        Assert.Equal(8, Units);
        Assert.Equal("Reinbo theme", _arena.audio.currentMusic.name);
        Assert.True(_ai.GetComponent<MonoState>().isRunning);

        _battle.GetHit();
        _arena.Run(1.5f);
        Assert.Equal(4, Units);
        Assert.False(_won);
        Assert.True(_ai.GetComponent<MonoState>().isRunning);

        _battle.GetHit();
        Assert.Equal(0.35f, Time.timeScale, 3);
        Assert.True(_arena.RunUntil(() => _won, 3));
        Assert.False(_ai.GetComponent<MonoState>().isRunning);
        Assert.False(_hero.GetComponentInChildren<Collider2D>(true).enabled);
        Assert.Equal(1f, Time.timeScale);
        // Kicked away from the player (at x 0): 2 units right, then a quarter unit more, onto the ground.
        Assert.Equal(new Vector3(4.25f, -3, 0), _hero.transform.position);
        Assert.Contains("Reinbo: You got me.", _arena.lines);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void HitsPastZeroDoNotWinAgain()
    {
        _battle.StartBattle();
        _arena.RunUntil(() => _started, 5);
        int wins = 0;
        _battle.onWin.AddListener(() => wins++);
        _battle.GetHit();
        _battle.GetHit();
        _battle.GetHit();
        _arena.Run(3);
        Assert.Equal(1, wins);
        Assert.Single(_arena.lines);
    }
}
