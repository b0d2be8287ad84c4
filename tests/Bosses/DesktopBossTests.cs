using System.Linq;
using Example;
using UnityEngine;
using Xunit;

/// <summary>The final boss on the desktop: phase 1 (energy orbs, antivirus hits) and phases 3 to 5.</summary>
public class DesktopBossTests : EngineTestBase
{
    readonly Arena _arena;
    readonly Desktop4 _desktop4;
    readonly Entity _dog;
    readonly DesktopBoss _boss;
    readonly DesktopBossFirstPhase _first;
    readonly Transform _lumiSpot;

    public DesktopBossTests()
    {
        _arena = new Arena();
        _desktop4 = _arena.Add<Desktop4>("Desktop 4");
        _desktop4.Set("_sonarGame", _arena.Add<SonarGame>("Sonar"));
        _dog = _arena.Character("Dog", _arena.stage.transform).GetComponent<Entity>();
        _dog.transform.position = new Vector3(-1, -4, 0);
        _desktop4.dog = _dog;
        _desktop4.Set("shine", _arena.Add<SpriteRenderer>("Shine")).Set("transformParticleSystem", _arena.Add<ParticleSystem>("Transform particles"));

        _boss = _arena.Add<DesktopBoss>("Desktop boss");
        _first = _arena.Add<DesktopBossFirstPhase>("Phase 1");
        _boss._desktop4 = _desktop4;
        _lumiSpot = _arena.Point("Lumi's spot", new Vector3(0, 2, 0));
        var orb = EngineHost.CreatePrefab("Energy orb", go =>
        {
            var o = go.AddComponent<EnergyOrb>();
            o.Set("_spriteRenderers", new[] { go.AddComponent<SpriteRenderer>() });
            o.Set("_trailparticle", new GameObject("Trail").AddComponent<ParticleSystem>()).Set("_yellowGlowParticles", new GameObject("Glow").AddComponent<ParticleSystem>());
        });
        _first.attacks = new[] { new DesktopBossFirstPhase.AttackData { energyRequired = 3, popupsData = new[] { new DesktopBossFirstPhase.AttackData.PopupData { delay = 1000 } } } };
        _first.Set("_desktopBoss", _boss).Set("_iconAttacks", new IconsAttackCondition[0]).Set("_playerInitialPosition", _lumiSpot)
            .Set("_orbSpawnPoints", new[] { _arena.Point("Orb spot A", new Vector3(-3, 1, 0)), _arena.Point("Orb spot B", new Vector3(3, 1, 0)) })
            .Set("_energyOrbPrefab", orb.GetComponent<EnergyOrb>()).Set("_damageEffectPrefab", EngineHost.CreatePrefab("Damage", go => { }))
            .Set("_dustPrefab", EngineHost.CreatePrefab("Dust", go => { }))
            .Set("_dialogueStarter", _arena.Dialogue("Lose dialogue", "title: LosePhase1\n---\nLumi: Not yet...\n==="));
        _boss.Set("_firstPhase", _first);
        _arena.Sounds(_boss, _first, _desktop4);
        _arena.Start();
        _arena.ScreenColliders();
    }

    EnergyOrb[] Orbs => Object.FindObjectsOfType<EnergyOrb>();

    [Fact]
    public void PhaseOneThrowsOrbsUntilClickingThemGathersTheEnergyNeeded()
    {
        bool reached = false, arrived = false;
        _first.subPhaseEnergyReached.AddListener(() => reached = true);
        _first.lastSubOrbReachedLumi.AddListener(() => arrived = true);
        _boss.StartBossFight(true);
        Assert.Equal(_lumiSpot.position, _arena.player.transform.position);
        Assert.Equal(5, _first.lives);
        Assert.Equal(1f, _arena.variables.GetValue("$currentPhase").AsNumber);

        Assert.True(_arena.RunUntil(() => Orbs.Length == 1, 1));
        _arena.Run(0.6f);
        EnergyOrb orb = Orbs[0];
        Assert.Contains(orb.transform.position, new[] { new Vector3(-3, 1, 0), new Vector3(3, 1, 0) });
        // What a click on the orb does (the click finds it through a physics query).
        orb.OnClick();
        orb.OnClick();
        Assert.False(reached);
        orb.OnClick();
        Assert.True(reached);
        Assert.Equal(3, _first.energyCollected);
        Assert.True(orb.isLocked);
        Assert.True(_arena.RunUntil(() => arrived, 1.1f));
        _arena.Run(3.5f);
        Assert.Empty(Orbs);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void NoMoreThanTwoOrbsAreOutAtOnce()
    {
        _boss.StartBossFight(true);
        _arena.Run(15);
        Assert.Equal(2, Orbs.Length);
    }

    [Fact]
    public void TheFifthWrongAnswerFellsLumiAndTheLossIsCountedAndSaved()
    {
        _boss.StartBossFight(true);
        for (int i = 0; i < 6; i++)
        {
            _first.FirstPhaseHitLumi();
        }
        Assert.Equal(0, _first.lives);
        Assert.True(_arena.RunUntil(() => _arena.lines.Count > 0, 6));
        Assert.Equal("Lumi: Not yet...", _arena.lines.Single());
        Assert.Same(_arena.desktop.bottomCollider.transform, _arena.player.transform.parent);
        Assert.Equal(_arena.desktop.pointAboveBottomCollider, _arena.player.transform.position.y, 3);
        Assert.Equal(1f, _arena.variables.GetValue("$numberOfLoses").AsNumber);
        Assert.Equal(1f, _arena.save.currentGameSave.floatYarnVariables["$numberOfLoses"]);
        Assert.Empty(Orbs.Where(o => !o.isLocked));
        Assert.Empty(EngineHost.errors);
    }
}
