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
        _desktop4.Set("_startDialogue", _arena.Dialogue("Desktop dialogue", "title: GiveUpPhase3\n---\nLumi: Let's go home.\n===\ntitle: GiveUpPhase4\n---\nLumi: Home.\n===\ntitle: LosePhase2\n---\nLumi: Too strong.\n===\ntitle: Phase4\n---\n<<GiveUpOnFight>>\n==="));
        _boss.Set("_firstPhase", _first);
        _desktop4.Set("_desktopBoss", _boss);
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
        Assert.DoesNotContain(Orbs, o => !o.isLocked);
        Assert.Empty(EngineHost.errors);
    }

    DesktopBossPhase3 _phase3;
    DesktopBossPhase3Cursor _cursor;
    FirewallSubphase[] _walls;
    GameObject _gameOver, _transition;

    void BuildPhase3()
    {
        Transform holder = _arena.Holder("Phase 3 scene");
        _phase3 = _arena.Add<DesktopBossPhase3>("Phase 3", holder);
        _phase3.initialHealth = 2;
        var circuit = _arena.Add<CircuitShaderController>("Circuit", holder);
        circuit.Set("_spriteRenderer", Arena.Sprite(circuit.gameObject));
        _cursor = _arena.Add<DesktopBossPhase3Cursor>("Cursor", holder);
        _cursor.gameObject.AddComponent<CircleCollider2D>();
        var glow = _arena.Add<ParticleSystem>("Cursor glow", _cursor.transform);
        glow.gameObject.AddComponent<ParticleSystemRenderer>();
        _cursor.Set("_mainParticles", new[] { glow }).Set("_deathExplosionParticles", new ParticleSystem[0]).Set("_hitBrickParticles", _arena.Add<ParticleSystem>("Brick dust", holder))
            .Set("_smallBlobPrefab", EngineHost.CreatePrefab("Blob", go => { })).Set("_bulletDestroyer", _arena.Add<DesktopPhase3BulletDestroyer>("Bullet destroyer", _cursor.transform));
        var brick = EngineHost.CreatePrefab("Brick", go => go.AddComponent<FirewallBrick>().Set("_spriteRenderer", Arena.Sprite(go))
            .Set("_glow", new GameObject("Glow").AddComponent<SpriteRenderer>()).health = 1).GetComponent<FirewallBrick>();
        Transform subphases = _arena.Point("Walls", Vector3.zero, holder);
        _walls = new[] { 0, 1 }.Select(i => _arena.Add<FirewallSubphase>("Wall " + i, subphases)).ToArray();
        foreach (FirewallSubphase wall in _walls)
        {
            _arena.Sounds(_arena.Add<FirewallGenerator>("Bricks", wall.transform).Set("_rectSize", new Vector2Int(2, 1)).Set("_brickPrefab", brick).Set("_halfBrickPrefab", brick));
        }
        _gameOver = _arena.Point("Game over", Vector3.zero, holder).gameObject;
        _arena.Add<SuperTextMesh>("Game over text", _gameOver.transform);
        _arena.Add<Phase3LoseButtons>("Retry button", _gameOver.transform);
        _gameOver.SetActive(false);
        _transition = _arena.Point("Transition", Vector3.zero, holder).gameObject;
        _phase3.Set("_glitchBackground", Arena.Sprite(_arena.Point("Glitch", Vector3.zero, holder).gameObject)).Set("_cursor", _cursor).Set("_phaseAnimator", _arena.Add<Animator>("Phase animator", holder))
            .Set("_subphasesParent", subphases.gameObject).Set("_backgroundController", circuit).Set("_gameOverGameObject", _gameOver)
            .Set("_transitionGameObject", _transition).Set("_desktop4", _desktop4).Set("_blueScreenBackground", _arena.Point("Blue screen", Vector3.zero, holder))
            .Set("_fractal3Glitch", Arena.Sprite(_arena.Point("Fractal", Vector3.zero, holder).gameObject).gameObject.AddComponent<Fractal_3>());
        _arena.Sounds(_phase3, _cursor);
        _arena.Activate(holder);
    }

    static void BreakWall(FirewallSubphase wall)
    {
        // What the cursor does to each brick its sweep crosses.
        foreach (FirewallBrick brick in wall.GetComponentsInChildren<FirewallBrick>())
        {
            brick.Hit();
        }
    }

    void HitCursor() => EngineHost.SendMessage(_arena.Add<CursorHitter>("Turret shot").gameObject, "OnTriggerEnter2D", _cursor.GetComponent<Collider2D>());

    [Fact]
    public void PhaseThreeEndsWhenTheCursorHasBrokenEveryWall()
    {
        BuildPhase3();
        _phase3.StartBattleInstant();
        Assert.True(_phase3.isRunning);
        Assert.Equal(3, _walls[0].GetComponentsInChildren<FirewallBrick>().Length);
        Assert.Empty(_walls[1].GetComponentsInChildren<FirewallBrick>());
        BreakWall(_walls[0]);
        _arena.Run(1.4f);
        Assert.Empty(_walls[1].GetComponentsInChildren<FirewallBrick>());
        _arena.Run(0.2f);
        Assert.Equal(3, _walls[1].GetComponentsInChildren<FirewallBrick>().Length);
        BreakWall(_walls[1]);
        EngineHost.Step();
        Assert.False(_phase3.isRunning);
        Assert.True(_transition.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LosingEveryCursorLifeOffersRetryFromTheSecondWallOrGivingUpBackToTheDesktop()
    {
        BuildPhase3();
        _phase3.StartBattleInstant();
        HitCursor();
        HitCursor();
        Assert.Equal(1, _cursor.health);
        Assert.False(_cursor.canDestroyBricks);
        Assert.True(_arena.RunUntil(() => _cursor.canDestroyBricks, 5));
        HitCursor();
        _arena.Run(2.6f);
        Assert.True(_gameOver.activeSelf);
        Assert.True(_gameOver.GetComponentInChildren<Phase3LoseButtons>().enabled);

        _phase3.RestartBattle();
        _arena.Run(1.1f);
        Assert.False(_gameOver.activeSelf);
        Assert.Equal(2, _cursor.health);
        Assert.Equal(3, _walls[1].GetComponentsInChildren<FirewallBrick>().Length);

        _phase3.GiveUpBattle();
        Assert.True(_arena.RunUntil(() => _arena.lines.Count > 0, 5));
        Assert.False(_phase3.gameObject.activeSelf);
        Assert.True(_arena.desktop.isDesktopModeActive);
        Assert.Equal("Lumi: Let's go home.", _arena.lines.Single());
        Assert.False(_boss.dogTransformed);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void PhaseTwoLasersNothingBlocksDrainLumisHealthAndLoseThePhase()
    {
        Transform holder = _arena.Holder("Phase 2 scene");
        var phase2 = _arena.Add<DesktopBossPhaseTwo>("Phase 2", holder);
        var bigLumi = _arena.Add<DesktopBigLumi>("Big Lumi", holder);
        bigLumi.gameObject.AddComponent<Animator>();
        bigLumi.gameObject.AddComponent<Vibrator>();
        bigLumi.gameObject.AddComponent<DesktopCharacter>();
        bigLumi.Set("_spriteAnimator", bigLumi.GetComponent<Animator>());
        Transform attacks = _arena.Point("Attacks", Vector3.zero, holder);
        var laser = _arena.Add<DesktopPhase2Laser>("Laser", _arena.Point("Attack 1", Vector3.zero, attacks));
        laser.lineRenderer = laser.gameObject.AddComponent<LineRenderer>();
        laser.lineRenderer.positionCount = 2;
        laser.lineRenderer.SetPosition(0, new Vector3(0, -3, 0));
        laser.lineRenderer.SetPosition(1, new Vector3(10, 5, 0));
        laser.marker = _arena.Add<LineRenderer>("Marker", laser.transform);
        laser.marker.positionCount = 2;
        laser.Set("_hitEffect", _arena.Add<ParticleSystem>("Hit", laser.transform));
        var health = _arena.Add<UnityEngine.UI.Image>("Health", holder);
        var breaker = _arena.Add<DesktopBreakManager>("Desktop breaker", holder);
        var hammer = _arena.Add<DesktopHammer>("Hammer", holder);
        hammer.gameObject.SetActive(false);
        bool lost = false;
        phase2.onLose.AddListener(() => lost = true);
        phase2.Set("_bigLumi", bigLumi).Set("_attacksRoot", attacks).Set("_filledHealthImage", health).Set("_dialogueStarter", _desktop4.Get("_startDialogue"))
            .Set("_desktopHammer", hammer).Set("_energyBall", _arena.Point("Energy ball", Vector3.zero, holder).gameObject).Set("_desktopBreakManager", breaker)
            .Set("_maskedScene", _arena.Point("Masked scene", Vector3.zero, holder).gameObject).Set("_maskedSpriteRenderer", _arena.Add<SpriteRenderer>("Masked", holder))
            .Set("laserMaterial", new Material(Shader.Find("Laser")));
        _arena.Sounds(phase2, bigLumi, breaker, hammer);
        _arena.Activate(holder);

        phase2.StartPhaseInstant();
        Assert.Equal(2f, _arena.variables.GetValue("$currentPhase").AsNumber);
        // Each physics step the beam reaches Lumi costs 1%.
        _arena.Run(1);
        Assert.Equal(0.5f, phase2.currentHealth, 1);
        Assert.Equal(phase2.currentHealth, health.fillAmount);
        Assert.True(_arena.RunUntil(() => lost, 2));
        Assert.Equal(0f, health.fillAmount);
        Assert.False(attacks.GetChild(0).gameObject.activeSelf);
        Assert.True(_arena.RunUntil(() => _arena.lines.Count > 0, 4));
        Assert.Equal("Lumi: Too strong.", _arena.lines.Single());
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void GivingUpInPhaseFourJumpsLumiDownAndReturnsToTheDesktop()
    {
        Transform holder = _arena.Holder("Phase 4 scene");
        var phase4 = _arena.Add<DesktopBossPhase4>("Phase 4", holder);
        phase4.transform.localPosition = new Vector3(0, -6, 0);
        phase4.spawnPoint = _arena.Add<SetSpawnPointCommand>("Phase 4 spawn", holder);
        phase4.spawnPoint.spawnPoint = _arena.Point("Cliff", new Vector3(0, 3, 0));
        phase4._dialogueStarter = (StartDialogue)_desktop4.Get("_startDialogue");
        phase4.jumpDownPoints = new[] { _arena.Point("Edge", new Vector3(4, 3, 0)), _arena.Point("Below", new Vector3(6, -2, 0)) };
        phase4.desktop4 = _desktop4;
        _arena.Sounds(phase4);
        _arena.Activate(holder);

        phase4.StartCutscene();
        Assert.Same(phase4.spawnPoint.transform, _arena.player.transform.parent);
        _arena.Run(4.9f);
        Assert.Empty(_arena.lines);
        Assert.True(_arena.RunUntil(() => _arena.lines.Count > 0, 12));
        Assert.Equal("Lumi: Home.", _arena.lines.Single());
        Assert.False(phase4.gameObject.activeSelf);
        Assert.Null(_arena.player.transform.parent);
        Assert.Equal(new Vector3(0, -6, 0), phase4.transform.localPosition);
        Assert.Empty(EngineHost.errors);
    }
}
