using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class CaptainTutorialFightTests : EngineTestBase
{
    readonly Arena _arena;
    readonly CaptainTutorialFight _fight;
    readonly MonoStateRunner _ai;
    readonly Rotator _rotator;
    readonly Transform _captain, _rope, _spawn;
    readonly GameObject _ruins;
    bool _ropeDone, _whiteScreen;

    public CaptainTutorialFightTests()
    {
        _arena = new Arena();
        _fight = _arena.Add<CaptainTutorialFight>("Captain fight");
        Transform fight = _fight.transform;
        _ai = _arena.Ai("Captain AI", fight, ("Orbs", 2f));

        _rotator = _arena.Add<Rotator>("Orbs rotator", fight);
        _rotator.rotationPerFrame = new Vector3(0, 0, 1.5f);
        for (int i = 0; i < 3; i++)
        {
            var orb = _arena.Point("Orb " + i, Vector3.zero, _rotator.transform);
            orb.gameObject.SetActive(false);
            var star = _arena.Add<PlayerHitter>("Star", orb);
            star.gameObject.AddComponent<CircleCollider2D>();
            var keepUpright = star.gameObject.AddComponent<ForceTransform>();
            keepUpright.forcePosition = keepUpright.forceScale = false;
            _arena.Add<ParticleSystem>("Sparks", star.transform);
        }

        _captain = _arena.Point("Captain", new Vector3(0, 3, 0), fight);
        var captainLook = _captain.gameObject.AddComponent<AnimationSystem>();
        captainLook.Set("_animator", _captain.gameObject.AddComponent<Animator>());
        captainLook.Set("_spriteRenderers", new[] { _arena.Add<SpriteRenderer>("Captain sprite", _captain) });
        var hang = _captain.gameObject.AddComponent<ForceTransform>();
        hang.forcePosition = hang.forceScale = false;
        hang.enabled = false;
        var body = _arena.Add<BoxCollider2D>("Captain body", _captain);
        body.gameObject.AddComponent<Hittable>();
        body.gameObject.AddComponent<LookAtPlayerDirection>().Set("direction", body.gameObject.AddComponent<DirectionComponent>());

        _rope = _arena.Point("Rope", new Vector3(0, 12, 0), fight);
        _rope.gameObject.AddComponent<Animator>().enabled = false;
        var ropeController = _arena.Add<CaptainTutorialRopeController>("Rope controller", fight)
            .Set("_rope", _rope).Set("_hook", _arena.Point("Hook", new Vector3(0, 2, 0), _rope))
            .Set("_captainTutorial", _captain).Set("_captainTutorialAnimationSystem", captainLook);

        _arena.Add<CaptainTutorialBuilding>("Building", fight).Set("_spriteRenderer", _arena.Add<SpriteRenderer>("Building sprite", fight));
        _ruins = _arena.Add<CaptainTutorialBuilding>("Ruins").gameObject;
        _ruins.SetActive(false);
        var explosion = EngineHost.CreatePrefab("Fake explosion", go => go.AddComponent<BoxCollider2D>());
        var laser = _arena.Add<CaptainTutorialLaserAttack>("Lasers", fight).Set("_explosionPrefab", explosion);
        var stageFunctions = _arena.Add<CaptainTutorialStageFunctions>("Stage functions")
            .Set("lumiFinalPos", _arena.Point("Lumi final", new Vector3(-2, 0, 0))).Set("ctFinalPos", _arena.Point("Captain final", new Vector3(2, 0, 0)))
            .Set("captainTutorial", _captain).Set("ruins", _ruins.transform);
        _spawn = _arena.Point("Battle spawn", new Vector3(-4, 0, 0));
        var spawnPoint = _arena.Add<SetSpawnPointCommand>("Battle spawn point");
        spawnPoint.spawnPoint = _spawn;

        _fight.Set("_aiRunner", _ai).Set("battleSpawnPoint", spawnPoint).Set("orbsRotator", _rotator).Set("captainTutorial", _captain)
            .Set("captainTutorialMiddlePos", _arena.Point("Captain middle", new Vector3(0, 3, 0))).Set("groundPosition", _arena.Point("Ground", new Vector3(0, -3, 0)))
            .Set("rope", _rope).Set("orbChainUnitPrefab", EngineHost.CreatePrefab("Chain link", go => { }).transform)
            .Set("orbChainUnitDisappearPrefab", EngineHost.CreatePrefab("Link vanish", go => go.AddComponent<ParticleSystem>()).transform)
            .Set("passableDashGranterPrefab", EngineHost.CreatePrefab("Dash granter", go => go.AddComponent<DashAmmoPowerup>()).GetComponent<DashAmmoPowerup>())
            .Set("laserAttack", laser).Set("_postFightDialogue", _arena.Dialogue("After the fight", "title: CaptainDefeated\n---\nCaptain: Well fought.\n==="))
            .Set("_ruins", _ruins.GetComponent<CaptainTutorialBuilding>()).Set("captainTutorialAnimationSystem", captainLook)
            .Set("stageFunctions", stageFunctions).Set("_ropeController", ropeController).Set("pinchGlow", _arena.Add<SpriteRenderer>("Pinch glow"));
        _fight.onRopeSequenceDone.AddListener(() => _ropeDone = true);
        _fight.onFightFinishedAtWhiteScreen.AddListener(() => _whiteScreen = true);
        _arena.Start();
    }

    Collider2D StarCollider(int i) => _fight.stars[i].GetComponent<Collider2D>();

    [Fact]
    public void TheFightBuildsAChainPerStarStartsTheAiAndOffersTheBossResetAndSkip()
    {
        _arena.playerHealth.healthStat.baseValue = 1;
        _fight.StartFight();

        Assert.Equal(3, _fight.chains.Count);
        foreach (var (chain, i) in _fight.chains.Select((c, i) => (c, i)))
        {
            Assert.Equal(7, chain.Count);
            Assert.NotNull(chain[0].GetComponent<DashAmmoPowerup>());
            Assert.False(chain[0].gameObject.activeSelf);
            Assert.Same(_fight.stars[i].transform, chain[6]);
            Assert.All(chain, link => Assert.Same(_rotator.transform.GetChild(i), link.parent));
        }
        Assert.True(_ai.GetComponent<MonoState>().isRunning);
        Assert.Equal(3, _arena.playerHealth.healthStat.baseValue);
        Assert.Same(_spawn, _arena.player.GetComponent<Despawner>().spawnPoint);
        Assert.True(_arena.resetBossButton.gameObject.activeSelf);
        Assert.True(_arena.skipButton.gameObject.activeSelf);
    }

    [Fact]
    public void OrbsTurnOnSpreadAroundTheRotatorAndHitOnlyAfterTheirGracePeriod()
    {
        _fight.StartFight();
        _fight.TurnOnOrbs(2);

        Assert.True(_rotator.transform.GetChild(1).gameObject.activeSelf);
        Assert.False(_rotator.transform.GetChild(2).gameObject.activeSelf);
        // The star sits at the default distance, the links evenly between it and the granter.
        Assert.Equal(-1.35f, _fight.chains[1][6].localPosition.x, 4);
        Assert.Equal(-0.225f, _fight.chains[1][1].localPosition.x, 4);
        Assert.False(StarCollider(0).enabled);
        _arena.Run(0.4f);
        Assert.False(StarCollider(0).enabled);
        _arena.Run(0.5f);
        Assert.True(StarCollider(0).enabled);
        Assert.Equal(180f, _rotator.transform.GetChild(1).localEulerAngles.z, 2);

        // Three or more orbs are harmless for a whole second.
        _fight.TurnOnOrbs(3);
        _arena.Run(0.6f);
        Assert.False(StarCollider(2).enabled);
        _arena.Run(0.5f);
        Assert.True(StarCollider(2).enabled);
    }

    [Fact]
    public void AfterTheRopePhaseFinishingTheFightEndsInTheRuinsAndTheDialogue()
    {
        _fight.StartFight();
        _fight.TurnOnOrbs(3);
        _arena.stage.isEligibleForMasterAchievement = true;
        _fight.StartRopeSequence();
        var hittable = _captain.GetComponentInChildren<Hittable>();
        Assert.True(hittable.forceInvincible);
        Assert.True(_arena.RunUntil(() => _ropeDone, 12));
        Assert.False(hittable.forceInvincible);
        Assert.Equal(7.5f, _rotator.rotationPerFrame.z, 3);
        Assert.Same(_rope.GetChild(0), _captain.parent);

        _fight.FinishFight();
        Assert.True(_arena.playerHealth.isInvincible);
        Assert.True(_arena.RunUntil(() => _whiteScreen, 6));
        Assert.True(_ruins.activeSelf);
        Assert.False(_rope.gameObject.activeSelf);
        Assert.Equal(new Vector3(0, -10, 0), _captain.position);
        Assert.Equal("UI", _arena.player.GetComponent<PlayerInput>().currentActionMap.name);
        Assert.True(_fight.stars.All(star => !star.gameObject.activeSelf));

        Assert.True(_arena.RunUntil(() => _arena.lines.Count > 0, 6));
        Assert.Equal("Captain: Well fought.", _arena.lines[0]);
        Assert.Equal(new[] { "TutorialMaster" }, _arena.store.achievements);
        Assert.False(_arena.resetBossButton.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }
}
