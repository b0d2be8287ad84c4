using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Stage 10's final boss through the start, from its last save point: phase 1's antivirus popups, energy orbs and an
/// icon's minigame, then each later phase as the one before hands over to it, with its retry and give-up branches,
/// and the space shooter's win into stage 11. Physics is not simulated: where a hit rests on a collision the test
/// makes the call the physics engine would.
/// </summary>
public class Desktop4BossTests : DesktopStageTestBase
{
    public Desktop4BossTests(HelperProgramsFixture helpers) : base(helpers) { }

    readonly List<string> _nodes = new List<string>();

    Desktop4 Fight()
    {
        var functions = Start<Desktop4>(10, 6);
        Runner.onNodeStart.AddListener(_nodes.Add);
        RunNode("<<StartFinalBossFight>>");
        Skip(4.1);
        return functions;
    }

    /// <summary>Skips game time until the condition holds; whether it holds.</summary>
    static bool SkipUntil(double seconds, Func<bool> condition)
    {
        Skip(seconds, condition);
        return condition();
    }

    static T Scene<T>() where T : Object => Object.FindObjectOfType<T>(true);

    /// <summary>The player the stage was given (phase 5 turns her object off).</summary>
    static PlayerInputController Player => StoryMode.currentStage.context.Container.ResolveId<PlayerInputController>(0);

    static DesktopBossFirstPhase PhaseOne => Scene<DesktopBossFirstPhase>();

    /// <summary>A left click at a point of the world, as the player's mouse makes it.</summary>
    static void Click(Vector3 world)
    {
        Mouse.current.position.Set(Camera.main.WorldToScreenPoint(world));
        Mouse.current.leftButton.Set(1f);
        EngineHost.Step();
        Mouse.current.leftButton.Set(0f);
        EngineHost.Step();
    }

    /// <summary>Clicks the orbs Lumi's dog throws until phase 1 has the energy it wants.</summary>
    static void GatherEnergy()
    {
        while (PhaseOne.energyCollected < PhaseOne.currentEnergyTarget)
        {
            Assert.True(SkipUntil(6, () => Object.FindObjectsOfType<EnergyOrb>().Any(o => !o.isLocked)));
            // The orb's throw to its spot.
            Skip(0.6);
            EnergyOrb orb = Object.FindObjectsOfType<EnergyOrb>().First(o => !o.isLocked);
            while (!orb.isLocked && PhaseOne.energyCollected < PhaseOne.currentEnergyTarget) Click(orb.transform.position);
        }
    }

    /// <summary>The popup the game has open: its process and the settings it was started with.</summary>
    static (Process process, JObject settings) OpenPopup()
    {
        var popup = Find<AntivirusPopupController>();
        var process = (Process)popup.Get("_process");
        return (process, JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(process.StartInfo.Arguments))));
    }

    /// <summary>
    /// Starts the fight with a file of that name on the desktop, lets <paramref name="tutorial"/> play the first
    /// attack's start, gathers its energy and waits for the minigame the file's icon starts after its marker.
    /// </summary>
    T IconGame<T>(string file, Action tutorial = null) where T : MonoBehaviour
    {
        File.WriteAllText(Path.Combine(Install.DesktopFolder, file), "");
        Fight();
        tutorial?.Invoke();
        GatherEnergy();
        Skip(2.1);
        Assert.True(RunUntil(() => Object.FindObjectOfType<FileMarker>() != null, 20));
        Skip(5.1);
        var game = Find<T>();
        Assert.NotNull(game);
        return game;
    }

    [Fact]
    public void PhaseOnePopupsHurtOnAWrongAnswerAndADesktopIconStartsItsMinigameBeforePhaseTwo()
    {
        var piano = IconGame<AudioDesktopGame>("song.mp3", () =>
        {
            Assert.Equal(5, PhaseOne.lives);
            // The tutorial's first popup asks its question with a right and a wrong answer.
            Skip(8.1, () => Find<AntivirusPopupController>() != null);
            Assert.True(HelperRuns("AntivirusPopup"));
            var (process, settings) = OpenPopup();
            Assert.Equal("Antivirus popup 1", (string)settings["descriptionText"]);
            Assert.Equal(new[] { ("No", true), ("Yes", false) }, settings["buttons"].Select(b => ((string)b["text"], (bool)b["isCorrect"])).OrderBy(b => b.Item1));
            string guid = (string)settings["guid"];
            var popupWindow = OpenPeer(guid + "ToOutcore", "OutcoreTo" + guid);
            popupWindow.SendMessage<string, string>(1, "Yes");
            Assert.True(RunUntil(() =>
            {
                popupWindow.Tick();
                return PhaseOne.lives == 4;
            }));
            // The right answer closes the popup; the game hears it close and Lumi keeps her lives.
            process.Kill();
            Assert.True(RunUntil(() => ((System.Collections.IEnumerable)PhaseOne.Get("_activePopups")).Cast<object>().Count() == 0));
            Assert.Equal(4, PhaseOne.lives);
        });
        var phase = PhaseOne;

        // The song's notes fall onto the piano's keys; the first missed note after three seconds hurts.
        Assert.True(SkipUntil(3, () => _nodes.Contains("AudioGameTutorial")));
        var bars = ((Transform)piano.Get("_notesRoot")).GetComponentsInChildren<SpriteRenderer>();
        Assert.Equal(new[] { -1.5f, -1f, -0.5f, 0f, 0.5f, 0f, -0.5f, -1f }, bars.Select(b => b.transform.localPosition.x));
        Assert.All(bars, b => Assert.Equal(2.5f, b.size.y, 3));
        Assert.True(SkipUntil(10, () => !piano.gameObject.activeInHierarchy));
        Assert.Equal(3, phase.lives);
        Assert.True(Variables.GetValue("$playedAudioGame").AsBool);

        // No other icon matches: the last attack is the popups' again, until the energy is gathered.
        Assert.True(RunUntil(() => phase.currentEnergyTarget == 30, 20));
        GatherEnergy();
        Assert.True(SkipUntil(25, () => Runner.CurrentNodeName == "Phase2"));
        Assert.False(phase.gameObject.activeSelf);
        Assert.Equal(2, Variables.GetValue("$currentPhase").AsNumber);
        Assert.True(Find<DesktopBigLumi>().gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AtMostTwoOrbsAreOutAndTheFifthWrongAnswerFellsLumiWhoseLossIsCountedAndSaved()
    {
        Fight();
        var phase = PhaseOne;
        Skip(15);
        Assert.Equal(2, Object.FindObjectsOfType<EnergyOrb>().Length);
        Assert.All(Object.FindObjectsOfType<EnergyOrb>(), orb => Assert.Equal(new Vector3(3, 1, 0), orb.transform.position));

        // What wrong answers do; a sixth after the last life changes nothing.
        for (int i = 0; i < 6; i++) phase.FirstPhaseHitLumi();
        Assert.Equal(0, phase.lives);
        Assert.True(SkipUntil(8, () => Runner.CurrentNodeName == "LosePhase1"));
        var desktop = Find<VirtualDesktopManager>();
        Assert.Same(desktop.bottomCollider.transform, Player.transform.parent);
        Assert.Equal(desktop.pointAboveBottomCollider, Player.transform.position.y, 3);
        Assert.Equal("kneelLost", Player.animationSystem.currentAnimation);
        Assert.Equal(1f, (float)SavedGame()["floatYarnVariables"]["$numberOfLoses"]);
        Assert.All(Object.FindObjectsOfType<EnergyOrb>(), orb => Assert.True(orb.isLocked));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void PhaseTwosLasersDrainBigLumiToALossThatIsRetriedAndItsWinStartsPhaseThree()
    {
        Fight();
        PhaseOne.ForceWin();
        Assert.True(SkipUntil(25, () => Runner.CurrentNodeName == "Phase2"));
        Assert.Equal(2, Variables.GetValue("$currentPhase").AsNumber);
        var phase = Scene<DesktopBossPhaseTwo>();
        var health = (UnityEngine.UI.Image)phase.Get("_filledHealthImage");
        // Big Lumi's menu is closed during the fight unless the talk allows it.
        var bigLumi = Find<DesktopBigLumi>().GetComponent<DesktopCharacter>();
        Assert.False(bigLumi.canOpenMenu);
        RunNode("<<AllowBigLumiToOpenMenu true>>");
        Skip(0.1);
        Assert.True(bigLumi.canOpenMenu && bigLumi.enabled);
        Assert.True(SkipUntil(2.1, () => phase.isRunning));
        // The attack's defender window is a helper program; no window of its appears here to block the laser.
        Assert.True(HelperRuns("DesktopPhase2Window"));
        // Each physics step the laser reaches big Lumi costs 1%.
        Skip(1);
        Assert.Equal(0.5f, phase.currentHealth, 1);
        Assert.Equal(phase.currentHealth, health.fillAmount);
        Assert.True(SkipUntil(5, () => Runner.CurrentNodeName == "LosePhase2"));
        Assert.Equal(0f, health.fillAmount);
        Assert.False(Named("Attack1").activeSelf);

        RunNode("<<StartSecondPhaseInstant>>");
        Skip(0.1);
        Assert.True(phase.isRunning);
        Assert.True(Named("Attack1").activeSelf);
        Assert.True(phase.currentHealth > 0.9f);

        // Its win (no window can block a laser here, so the phase's own "Force win"): the desktop breaks and phase 3 starts.
        phase.ForceTransition();
        Assert.True(SkipUntil(20, () => Scene<DesktopBossPhase3>().isRunning));
        Assert.False(phase.gameObject.activeSelf);
        Assert.False(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.Empty(EngineHost.errors);
    }

    DesktopBossPhase3 PhaseThree()
    {
        Start<Desktop4>(10, 6);
        Runner.onNodeStart.AddListener(_nodes.Add);
        var phase = Scene<DesktopBossPhase3>();
        phase.StartBattle();
        Assert.True(SkipUntil(10.1, () => phase.isRunning));
        return phase;
    }

    /// <summary>What the cursor's sweep does to the bricks it crosses (at most one hit a brick a frame), until the wall is down.</summary>
    static void BreakWall(string wall)
    {
        for (FirewallBrick[] bricks; (bricks = Named(wall).GetComponentsInChildren<FirewallBrick>()).Length > 0; EngineHost.Step())
        {
            foreach (FirewallBrick brick in bricks) brick.Hit();
        }
    }

    /// <summary>A shot of the turrets meeting the cursor (the physics engine's call).</summary>
    static void Shoot(DesktopBossPhase3Cursor cursor) =>
        EngineHost.SendMessage(Object.FindObjectOfType<ProjectileObject>().gameObject, "OnTriggerEnter2D", cursor.GetComponent<Collider2D>());

    static void LoseCursor(DesktopBossPhase3Cursor cursor)
    {
        while (cursor.health > 0)
        {
            Assert.True(SkipUntil(5, () => cursor.canDestroyBricks && Object.FindObjectOfType<ProjectileObject>() != null));
            Shoot(cursor);
        }
    }

    [Fact]
    public void PhaseThreesTurretShootsTheCursorOutOfLivesAndTheGameOverButtonsRetryFromTheSecondWallOrGiveUp()
    {
        Mouse.current.position.Set(new Vector2(1300, 300));
        var phase = PhaseThree();
        var cursor = Scene<DesktopBossPhase3Cursor>();
        Assert.Equal(6, cursor.health);
        Assert.Equal(7, Named("Wall1").GetComponentsInChildren<FirewallBrick>().Length);
        // The wall's turret pops in, moves over the cursor, and the first shot of its spin flies at it.
        var turret = Named("Wall1").GetComponentInChildren<FirewallTurret>();
        Assert.True(SkipUntil(1.1, () => Object.FindObjectOfType<ProjectileObject>() != null));
        Assert.Equal(Vector3.one, turret.transform.localScale);
        Assert.Equal(cursor.transform.position.x, turret.transform.position.x, 3);
        Assert.Equal(Vector2.down * 6f, Object.FindObjectOfType<ProjectileObject>().velocity);
        // A shot takes a life, and the cursor is out of reach until it has blinked back.
        Shoot(cursor);
        Shoot(cursor);
        Assert.Equal(5, cursor.health);
        LoseCursor(cursor);
        GameObject gameOver = Named("GameOver");
        Assert.True(SkipUntil(2.6, () => gameOver.activeSelf));
        Assert.Equal(Vector3.zero, turret.transform.localScale);

        Click(Named("Retry").transform.position);
        Assert.True(SkipUntil(1.1, () => cursor.health == 6));
        Assert.False(gameOver.activeSelf);
        Assert.Equal(7, Named("Wall2").GetComponentsInChildren<FirewallBrick>().Length);

        LoseCursor(cursor);
        Assert.True(SkipUntil(2.6, () => gameOver.activeSelf));
        Click(Named("GiveUp").transform.position);
        Assert.True(SkipUntil(5, () => Runner.CurrentNodeName == "GiveUpPhase3"));
        Assert.False(phase.gameObject.activeSelf);
        Assert.True(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.False(Find<DesktopBoss>().dogTransformed);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void PhaseThreesBrokenWallsLeadToPhaseFoursCliffWhoseFightStartsThePrebattleOfPhaseFive()
    {
        var phase = PhaseThree();
        BreakWall("Wall1");
        Skip(1.4);
        Assert.Empty(Named("Wall2").GetComponentsInChildren<FirewallBrick>());
        Skip(0.2);
        BreakWall("Wall2");
        Assert.False(phase.isRunning);
        Assert.True(Named("Transition").activeSelf);

        // The end's transition hands over to phase 4: Lumi kneels on the cliff as it slides up, then it talks.
        var phase4 = Scene<DesktopBossPhase4>();
        Assert.True(SkipUntil(6.1, () => phase4.gameObject.activeSelf));
        Assert.False(phase.gameObject.activeSelf);
        Assert.Same(phase4.spawnPoint.transform, Player.transform.parent);
        Assert.True(SkipUntil(5.1, () => Runner.CurrentNodeName == "Phase4"));

        RunNode("<<PrepareToStartFinalBossFinalPhase>>");
        Skip(5);
        var phase5 = Scene<DesktopBossPhase5>();
        Assert.True(phase5.gameObject.activeSelf);
        Assert.False(phase4.gameObject.activeSelf);
        Assert.Null(Player.transform.parent);
        Assert.True(phase5.player.gameObject.activeSelf);
        Assert.False(StoryMode.currentStage.isDesktopStage);
        Assert.True(SkipUntil(5, () => Runner.CurrentNodeName == "FinalBossFinalPhase"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void GivingUpOnPhaseFoursCliffJumpsLumiDownAndReturnsToTheDesktop()
    {
        Start<Desktop4>(10, 6);
        var phase = Scene<DesktopBossPhase4>();
        phase.gameObject.SetActive(true);
        phase.StartCutscene();
        Assert.True(SkipUntil(5.1, () => Runner.CurrentNodeName == "Phase4"));

        RunNode("<<GiveUpOnFight>>");
        Assert.True(SkipUntil(12, () => Runner.CurrentNodeName == "GiveUpPhase4"));
        Assert.False(phase.gameObject.activeSelf);
        Assert.Null(Player.transform.parent);
        Assert.Equal(new Vector3(0, -6, 0), phase.transform.localPosition);
        Assert.True(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.Empty(EngineHost.errors);
    }

    DesktopBossPhase5 PhaseFive(Action onDesktop = null)
    {
        var functions = Start<Desktop4>(10, 6);
        onDesktop?.Invoke();
        Runner.onNodeStart.AddListener(_nodes.Add);
        // Off the desktop, as phase 3 leaves it.
        functions.ToggleDesktop(false);
        var phase = Scene<DesktopBossPhase5>();
        phase.gameObject.SetActive(true);
        phase.Prebattle();
        Assert.True(SkipUntil(5, () => Runner.CurrentNodeName == "FinalBossFinalPhase"));
        RunNode("<<PreBattleToBattle>>");
        Assert.True(SkipUntil(2.1, () => phase.player.inputEnabled));
        return phase;
    }

    /// <summary>The bullets of the core's attacks meeting the space player (the physics engine's call), once a life, until the lose talk.</summary>
    void LoseAllLives(DesktopBossPhase5 phase)
    {
        var damageable = phase.player.entity.properties.GetObjectOfType<Damageable>();
        var hurtbox = phase.player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>();
        while (damageable.healthStat.finalValue > 0)
        {
            Assert.True(SkipUntil(15, () => !damageable.isInvincible && Object.FindObjectOfType<ProjectileObject>() != null));
            EngineHost.SendMessage(Object.FindObjectOfType<ProjectileObject>().gameObject, "OnTriggerEnter2D", hurtbox);
        }
        Assert.True(SkipUntil(15, () => Runner.CurrentNodeName == "LosePhase5"));
    }

    [Fact]
    public void PhaseFivesSpaceShooterLosesItsLivesRetriesAndItsStarHitsDefeatTheCoreIntoStageEleven()
    {
        var phase = PhaseFive();
        var player = phase.player;
        var lives = Find<LivesUICounter>();
        Assert.Equal(StoryMode.GetMaximumPlayerLives(), lives.lives);
        Assert.Equal(new Vector3(0, 300, 0), Player.transform.position);
        Assert.True(Player.rigidbody.isKinematic);
        Assert.True(((MonoStateRunner)phase.Get("_ai")).GetComponent<MonoState>().isRunning);

        LoseAllLives(phase);
        Assert.Equal(0, lives.lives);
        Assert.Equal(0.25f, Time.timeScale);
        RunNode("<<TryAgainPhase5>>");
        Assert.True(SkipUntil(4, () => player.inputEnabled));
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(StoryMode.GetMaximumPlayerLives(), lives.lives);

        // The star's hits on the core (the call the physics engine makes as the thrown star meets it) end its rounds;
        // the third is the pinch, and when it ends the core is defeated.
        var core = ((OutcoreController)phase.Get("_outcore")).GetComponent<Hittable>();
        void Hit()
        {
            Assert.True(SkipUntil(1, () => core.canBeHit));
            core.GetAttacked();
            Skip(0.1);
        }
        Hit();
        Hit();
        Assert.True(phase.isInPinchMode);
        Hit();
        Assert.False(player.inputEnabled);
        Assert.True(((GameObject)phase.Get("_winEffect")).activeSelf);
        Assert.True(SkipUntil(15, () => StoryMode.isLoadingStage));
        Assert.True(RunUntil(StageRunning<EndingScene>, 30));
        Assert.Equal(11, StoryMode.currentStageData.stageIndex);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void GodModeReachesTheWaitingSpacePlayerAndGivingUpPhaseFiveAfterItsLossReturnsToTheDesktop()
    {
        var phase = PhaseFive(() =>
        {
            var debug = Find<DebugMenu>();
            debug.ToggleGodMode(true);
            Assert.True(Scene<SpacePlayerInputController>().entity.properties.GetObjectOfType<Damageable>().isGodmode);
            debug.ToggleGodMode(false);
        });
        LoseAllLives(phase);

        RunNode("<<GiveUpPhase5>>");
        Assert.True(SkipUntil(5, () => Runner.CurrentNodeName == "GiveUpPhase5"));
        Assert.False(phase.gameObject.activeSelf);
        Assert.True(((Camera)phase.Get("_desktopCamera")).gameObject.activeSelf);
        Assert.True(Player.gameObject.activeSelf);
        Assert.True(StoryMode.currentStage.isDesktopStage);
        Assert.True(Find<VirtualDesktopManager>().isDesktopModeActive);
        Assert.Equal(1f, Time.timeScale);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void InPhaseFiveLumiFliesDashesAndThrowsHerStarWithHerOwnInputWhichThePauseTakesOver()
    {
        var player = PhaseFive().player;
        var actions = player.entity.properties.GetObjectOfType<PlayerInput>().actions;
        InputAction move = actions.FindAction("Move"), dash = actions.FindAction("Dash"), star = actions.FindAction("StarAbility");
        void Press(InputAction action, bool down = true)
        {
            action.Trigger(down ? 1f : 0f);
            EngineHost.Step();
        }
        var body = player.entity.properties.GetObjectOfType<Rigidbody2D>();
        var dasher = player._dasher;
        var ability = player._shadowStarAbility;

        // No dash without a direction; each axis with input accelerates on its own up to the maximum, speed over it
        // decays, and an axis without input brakes.
        Press(dash);
        Assert.False(dasher.isDashing);
        Press(dash, false);
        body.velocity = new Vector2(15f, -0.3f);
        move.Trigger(Vector2.right);
        Skip(0.05, () => body.velocity.x < 15f);
        Assert.Equal(13f, body.velocity.x, 3);
        Assert.Equal(0f, body.velocity.y);
        move.Trigger(new Vector2(-0.3f, 1f).normalized);
        Skip(0.5);
        Assert.Equal(new Vector2(-10f, 10f), body.velocity);
        move.Trigger(Vector2.up);
        Skip(0.5);
        Assert.Equal(new Vector2(0f, 10f), body.velocity);
        Assert.Equal("flightNormal", player.characterRenderer.animationSystem.currentAnimation);
        move.Trigger(Vector2.left);
        Skip(0.5);
        Assert.Equal("flightSide", player.characterRenderer.animationSystem.currentAnimation);

        float startX = player.transform.position.x;
        Press(dash);
        Assert.True(dasher.isDashing);
        Skip(0.5, () => !dasher.isDashing);
        Assert.Equal(startX - dasher.settings.dashDistance, player.transform.position.x, 3);
        Press(dash, false);

        Press(star);
        Assert.Equal(SpaceShadowStarAbility.AbilityState.preparingShot, ability.abilityState);
        Assert.Equal(Vector2.zero, player._movementController.speedMultiplier);
        Press(star, false);
        Press(star);
        Assert.Equal(SpaceShadowStarAbility.AbilityState.afterShot, ability.abilityState);
        Assert.Equal(Vector2.one, player._movementController.speedMultiplier);

        // Released input brakes to a stop; with input off no dash goes, and the held direction waits for it.
        move.Trigger(Vector2.zero);
        Skip(1);
        Assert.Equal(Vector2.zero, body.velocity);
        Skip(2, () => dasher.numberOfDashesLeft > 0);
        player.inputEnabled = false;
        move.Trigger(Vector2.up);
        Press(dash);
        Assert.False(dasher.isDashing);
        Assert.Equal(Vector2.zero, player._movementController.inputDirection);
        player.inputEnabled = true;
        Assert.Equal(Vector2.up, player._movementController.inputDirection);

        // The pause takes this stage's space player's input over, and gives it back.
        StoryMode.PauseGame();
        Assert.Equal("UI", player.entity.properties.GetObjectOfType<PlayerInput>().currentActionMap.name);
        StoryMode.UnpauseGame();
        Assert.Equal("Player", player.entity.properties.GetObjectOfType<PlayerInput>().currentActionMap.name);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void DiggingFromTheTopOfTheTerrainFreesTheEnergyThatEndsTheGame()
    {
        var game = IconGame<DiggingGame>("Minecraft");
        Assert.True(SkipUntil(3, () => _nodes.Contains("DiggingGameTutorial")));
        Skip(1);
        var tiles = (DiggingTile[])game.Get("_diggingTiles");
        float floor = Find<VirtualDesktopManager>().pointAboveBottomCollider;
        DiggingTile Cell(int row) => tiles.Single(t => t.gameObject.activeSelf && (Vector2)t.transform.position == new Vector2(0.25f, floor + 0.25f + row * 0.5f));
        DiggingTile top = Cell(7), energy = Cell(6);
        Assert.Equal((0, 3), (top.tileType, energy.tileType));
        Assert.True(top.IsDiggable(ref tiles));
        Assert.False(energy.IsDiggable(ref tiles));

        while (!top.isHollow) Click(top.transform.position);
        Assert.True(energy.IsDiggable(ref tiles));
        bool complete = false;
        game.onDiggingGameComplete.AddListener(() => complete = true);
        while (!energy.isHollow) Click(energy.transform.position);
        Assert.True(SkipUntil(1.1, () => complete));
        Skip(0.7);
        Assert.Empty(Object.FindObjectsOfType<DiggingTile>());
        Assert.False(game.gameObject.activeInHierarchy);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheRecycleBinGamesFilesSortedIntoTheirBinsGiveItsEnergyAndAWrongBinOrADropHurts()
    {
        var game = IconGame<RecycleBinIconGame>("Recycle Bin");
        var bins = (RecycleBin[])game.Get("recycleBins");
        RecycleBinIcon Next() => SkipUntil(10, () => Object.FindObjectOfType<RecycleBinIcon>() != null) ? Object.FindObjectOfType<RecycleBinIcon>() : null;
        // The physics engine's call as a dropped file falls into a bin.
        void Drop(RecycleBin bin, RecycleBinIcon icon) => EngineHost.SendMessage(bin.gameObject, "OnTriggerEnter2D", icon.GetComponent<Collider2D>());
        bool finished = false;
        game.onFinish.AddListener(() => finished = true);

        RecycleBinIcon first = Next();
        Assert.Matches(@"^(cat|holiday)\.png$", ((SuperTextMesh)first.Get("nameText")).text);
        Assert.Equal(Named("ConveyorBelt").transform.position.y + 1, first.transform.position.y);
        Drop(bins[1], first);
        Assert.Equal(4, PhaseOne.lives);
        // A file that falls off the belt is a mistake too.
        Next().transform.position = new Vector3(0, -11, 0);
        Skip(0.1);
        Assert.Equal(3, PhaseOne.lives);
        for (int sorted = 0; sorted < 4; sorted++)
        {
            RecycleBinIcon icon = Next();
            Drop(bins[icon.index], icon);
        }
        Assert.True(SkipUntil(1.1, () => finished));
        Assert.Equal(3, PhaseOne.lives);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheCursorGunsBulletsTakeDownTheMissilesAMissileOnLumisShieldHurtsOnceAndTheOrbsEnergyEndsTheGame()
    {
        var game = IconGame<DesktopShootingGame>("doom.exe");
        Assert.True(SkipUntil(6, () => game.projectiles.Count == 4));
        Assert.True(Named("CursorGun").activeSelf);
        Assert.Equal(15, PhaseOne.currentEnergyTarget);
        // The physics engine's calls: gun bullets meeting a missile (three take it down), missiles reaching Lumi's shield.
        DesktopMissile target = game.projectiles.First().GetComponent<DesktopMissile>();
        for (int i = 0; i < 3; i++)
        {
            Assert.True(SkipUntil(1, () => Object.FindObjectsOfType<DesktopGunBullet>().Length > 0));
            EngineHost.SendMessage(Object.FindObjectsOfType<DesktopGunBullet>()[0].gameObject, "OnTriggerEnter2D", target.GetComponent<Collider2D>());
        }
        Assert.DoesNotContain(target.projectileObject, game.projectiles);
        var shield = Named("LumiShield").GetComponent<Collider2D>();
        foreach (var missile in game.projectiles.Take(2).ToArray()) EngineHost.SendMessage(missile.gameObject, "OnTriggerEnter2D", shield);
        Assert.Equal(4, PhaseOne.lives);
        Assert.False(game.canTakeDamage);

        bool finished = false;
        game.onFinish.AddListener(() => finished = true);
        GatherEnergy();
        Assert.True(SkipUntil(2, () => finished));
        Assert.Empty(game.projectiles);
        Assert.False(game.gameObject.activeInHierarchy);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheBrushPaintsItsThreeTrailsBetweenRefillsThenLeaves()
    {
        var game = IconGame<IconBrushGame>("paint.exe");
        var trails = (LineRenderer[])game.Get("_brushTrails");
        // The player keeps the cursor away from the brush, which paints toward it.
        Mouse.current.position.Set(new Vector2(1300, 700));
        Assert.True(SkipUntil(8, () => _nodes.Contains("BrushGameTutorial")));
        // Nothing hits the cursor here (it finds the trails through a physics query): each round ends when its trail is full.
        var longest = new int[3];
        bool finished = false;
        game.onFinish.AddListener(() => finished = true);
        Assert.True(SkipUntil(60, () =>
        {
            for (int i = 0; i < 3; i++) longest[i] = Math.Max(longest[i], trails[i].positionCount);
            return finished;
        }));
        Assert.Equal(new[] { 513, 257, 257 }, longest);
        Assert.All(trails, t => Assert.Equal(1, t.positionCount));
        Assert.False(game.gameObject.activeInHierarchy);
        Assert.Empty(EngineHost.errors);
    }
}
