/*
 * Drives stage 5 by loading it at a chosen entry, firing the dialogue commands its Yarn script
 * would run, advancing game time and checking scene objects, the player, the score, the save and
 * the stage bookkeeping. Each test starts from Load or from a helper built on it (LoadWithScore,
 * StartFight). The nodesStarted list lets a test wait by name for a dialogue node with RunUntil.
 * Contacts are not produced by physics here: Touch and direct SendMessage calls deliver the
 * trigger callbacks a contact would. Most tests end by asserting that EngineHost.errors is empty,
 * so any logged error fails them.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>Stage 5, Booty: the first memory, the fall into Booty's rooms, paying Booty, the battle start, the climb, the exit.</summary>
public class BootyTests : StageTestBase
{
    public BootyTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Reads the dialogue events component's scoreText member through Get, so tests can compare the
    /// shown text with the ScoreService value.
    /// </summary>
    static TextMeshPro ScoreText => (TextMeshPro)Find<BootyDialogueEvents>().Get("scoreText");

    static int Score => Find<ScoreService>().score;

    /// <summary>
    /// Loads entry 1 of stage 5. The callback writes the wanted score into the current save and
    /// saves it, and the stage then reads that score back: 7333 is shown as is, while 0 turns into
    /// 5000.
    /// </summary>
    void LoadWithScore(int score) => Load<BootyDialogueEvents>(5, 1, () =>
    {
        Find<SaveManager>().currentGameSave.score = score;
        Find<SaveManager>().SaveGame();
    });

    /// <summary>
    /// Entry 0 opens on the childhood memory: the young look is on both the body animator and the
    /// nose sprite's animator, and the body stays kinematic until the room opens.
    /// </summary>
    [Fact]
    public void TheStageStartsTheFirstMemoryWithLumiAsAChild()
    {
        Load<BootyDialogueEvents>(5, 0);
        Assert.True(RunUntil(() => nodesStarted.Contains("LumiOfelia1st"), 2), "the memory's dialogue did not start");
        Assert.Equal("YoungLumi", Player.animationSystem.animator.runtimeAnimatorController.name);
        Assert.Equal("YoungLumiClownNose", Player.animationSystem.spriteRenderers[1].GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.True(Player.rigidbody.isKinematic);

        // The memory's own commands are the ones its dialogue runs.
        Yarn("<<TransitionToLumiRoom1>>", "<<LumiWakeUp>>");
        // The two commands take time to play out; the dialogue must have stopped within seven
        // seconds before the room is checked.
        Assert.True(RunUntil(() => !Runner.IsDialogueRunning, 7), "the first room did not open");
        Assert.True(Named("LumiRoom").activeSelf);
        Assert.Equal(Named("AboveBed").transform.position, Player.transform.position);
        Assert.Equal("wake up", Player.animationSystem.currentAnimation);

        // Zooming back out puts the camera straight onto the room's full view.
        Named("HomeZoom").transform.position = Named("AboveBed").transform.position;
        Yarn("<<LumiRoomCameraZoom true>>", "<<LumiRoomCameraZoom false>>");
        Assert.Equal(Named("HomeFull").transform.position, Camera.main.transform.position);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void FinishingTheMemoryGivesLumiBackHerLookAndStartsTheTalkInTheVortex()
    {
        Load<BootyDialogueEvents>(5, 0);
        RunUntil(() => nodesStarted.Contains("LumiOfelia1st"), 2);
        Unpaced();

        // Keeps the cutscene's young animator so that Assert.Same and then Assert.NotSame can show
        // the player's controller was swapped back.
        var youngLumi = (RuntimeAnimatorController)Named("LumiOfelia1stCutscene").GetComponent<LumiOfelia1stCutscene>().Get("_youngLumiAnimator");
        Assert.Same(youngLumi, Player.animationSystem.animator.runtimeAnimatorController);

        Yarn("<<FinishLumiOfeliaCutscene>>");

        Assert.True(RunUntil(() => !Named("LumiOfelia1stCutscene").activeSelf, 10), "the memory did not end");
        Assert.NotSame(youngLumi, Player.animationSystem.animator.runtimeAnimatorController);
        Assert.NotEmpty(Player.animationSystem.GetCurrentAnimationReferences());
        Assert.True(Named("VortexScene").activeSelf);
        Assert.Equal(new Vector3(0, -5.618f, 0), Player.transform.position);
        Assert.False(Player.inputEnabled);
        // The follow-up node must not have started at once; it only starts within the next four
        // seconds, after a delay.
        Assert.DoesNotContain("PostLumiOfelia", nodesStarted);
        Assert.True(RunUntil(() => nodesStarted.Contains("PostLumiOfelia"), 4), "the talk after the memory did not start");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheFloorBreaksAndLumiGetsUpInBootysFirstRoom()
    {
        // The stage is loaded at entry 1 with VortexScene switched on by hand, because the floor
        // commands act on that scene.
        Load<BootyDialogueEvents>(5, 1);
        Named("VortexScene").SetActive(true);
        PlayerInputController player = Player;
        Unpaced();

        Yarn("<<FloorRumble>>");
        Assert.True(Named("Crack").activeSelf);
        Yarn("<<FloorBreaks>>");
        Assert.False(Named("Crack").activeSelf);
        Assert.True(Named("CrackGradient").activeSelf);
        // While falling, the player is parented to FallProxy and kept kinematic. AfterFloorBreak
        // undoes both: parent null, physics on, feet on Room1Floor.
        Assert.Equal(Named("FallProxy").transform, player.transform.parent);
        Assert.True(player.rigidbody.isKinematic);

        Yarn("<<AfterFloorBreak>>");
        Assert.True(Named("Room1").activeSelf);
        Assert.False(Named("VortexScene").activeSelf);
        Assert.Null(Player.transform.parent);
        Assert.Equal(Named("Room1Floor").transform.position, Player.transform.position);
        Assert.False(Player.rigidbody.isKinematic);
        Assert.True(RunUntil(() => nodesStarted.Contains("BootyRoom1"), 10), "the first room's talk did not start");
        Assert.True(Player.enabled);
        Assert.True(Player.characterMovementController.enabled);
        Assert.Equal("standSerious", Player.characterRenderer.idleAnimationName);
        // Input stays off through the room's talk and only comes back with Room1DialogueEnd.
        Assert.False(Player.inputEnabled);

        Yarn("<<Room1DialogueEnd>>");
        Assert.True(Player.inputEnabled);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void LeavingTheFirstRoomFadesIntoTheSecondAndStartsItsTalk()
    {
        var events = Load<BootyDialogueEvents>(5, 1);
        Named("Room1").SetActive(true);

        // The trigger handler is called directly with the player's own collider, standing in for
        // walking into the exit.
        events.TransitionToRoom2(Player.GetComponent<Collider2D>());

        Assert.True(RunUntil(() => Named("Room2").activeSelf, 2), "the second room did not open");
        Assert.False(Named("Room1").activeSelf);
        Assert.Equal(new Vector3(0, -5.620001f, 0), Player.transform.position);
        // Room 2 is open while its node has not started yet, so the talk follows the fade after a
        // delay of up to three seconds.
        Assert.DoesNotContain("BootyRoom2", nodesStarted);
        Assert.True(RunUntil(() => nodesStarted.Contains("BootyRoom2"), 3), "the second room's talk did not start");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AnEmptyPocketIsGivenFiveThousandToPayBootyWithAndPayingCountsItDown()
    {
        // A saved score of 0 is raised to 5000 on load, and the text matches the value at once.
        LoadWithScore(0);
        Assert.Equal(5000, Score);
        Assert.Equal("5000", ScoreText.text);

        // 20% of 5000 is 1000, so both the score and the text end at 4000.
        Yarn("<<PayMoneyToBooty 20%>>");
        RunFor(0.5);
        // Half a second in, the text is counting down while the stored score still reads 5000.
        // This shows the score is only committed once the count ends, about 1.2 seconds in all.
        int shown = int.Parse(ScoreText.text);
        Assert.InRange(shown, 4001, 4999);
        Assert.Equal(5000, Score);
        RunFor(0.7);
        Assert.Equal("4000", ScoreText.text);
        Assert.Equal(4000, Score);

        // A flat payment larger than the score leaves it overdrawn; the stage starts again with 5000.
        Yarn("<<PayMoneyToBooty 6000>>");
        RunFor(1.2);
        Assert.Equal(-2000, Score);
        StoryMode.ResetStage();
        // Waits for the reloaded stage to be running and for the score to read 5000, since both
        // come after the reset's load.
        Assert.True(RunUntil(() => StageRunning<BootyDialogueEvents>() && Score == 5000, 10), "the overdrawn score was not reset");
        Assert.Equal("5000", ScoreText.text);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AScoreBroughtIntoTheStageIsKeptAndAPercentIsTakenFromIt()
    {
        LoadWithScore(7333);
        Assert.Equal("7333", ScoreText.text);

        // 10% of 7333 is 733.3; taking the truncated 733 gives 6600, which the assertion checks.
        Yarn("<<PayMoneyToBooty 10%>>");
        RunFor(1.2);
        // Ten percent of 7333, truncated once: 733.
        Assert.Equal(6600, Score);
    }

    [Fact]
    public void TheBossEntranceLeadsToThePreBattleTalkAndSkippingTheStartedBattleReloadsAtTheClimb()
    {
        Load<BootyDialogueEvents>(5, 1);
        Named("Room2").SetActive(true);
        Unpaced();

        var bootySprite = Named("BootyBoss").GetComponent<SpriteRenderer>();
        Color colour = bootySprite.color;
        // Both commands run in order before time moves on, so the rise starts with the shurikens
        // already summoned.
        Yarn("<<SummonShurikens>>", "<<StartBootyBattle>>");
        // Booty rises in silhouette and has his colours back once he is up.
        Play(1);
        // The sprite's original colour is stored before the rise: black during the rise, that
        // colour again once the pre-battle node starts.
        Assert.Equal(Color.black, bootySprite.color);
        Assert.True(RunUntil(() => nodesStarted.Contains("BootyPreBattle"), 40), "the pre-battle talk did not start");
        Assert.Equal(colour, bootySprite.color);
        Assert.True(Named("BossWorld").activeSelf);
        Assert.False(Named("Prebooty").activeSelf);

        Yarn("<<StartBattleNow>>");
        Assert.True(Player.inputEnabled);
        // StartBattleNow gives input back and starts the AI state. Face0 then gives way to Face1
        // after five seconds, so the test plays 5.1.
        Assert.True(Named("BootyAI").GetComponent<MonoState>().isRunning);
        Assert.True(Named("Face0").activeSelf);
        // The faces change every five seconds.
        Play(5.1);
        Assert.True(Named("Face1").activeSelf && !Named("Face0").activeSelf);

        // The battle start set the pause menu's skip to the climb's entry.
        Find<PauseMenu>().SkipBossBattle();
        Assert.True(RunUntil(() => StageRunning<BootyDialogueEvents>() && Named("VerticalPhase").activeSelf, 10), "the climb did not start");
        Assert.Equal(7, StoryMode.currentStageData.entryIndex);
        Assert.False(StoryMode.currentStage.isEligibleForMasterAchievement);
        Transform background = Named("VerticalBackground").transform;
        // In the climb the background is a child of the camera, 30 units in front, so it moves
        // with the camera as it rises.
        Assert.Equal(Camera.main.transform, background.parent);
        Assert.Equal(new Vector3(0, 0, 30), background.localPosition);
        float bootyY = Named("BootyBoss").transform.position.y;
        RunFor(3);
        // Three seconds must raise Booty by more than one unit.
        Assert.True(Named("BootyBoss").transform.position.y > bootyY + 1, "Booty does not rise");
        Assert.NotEmpty(Object.FindObjectsOfType<BootyVerticalPhaseFloor>());
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// The player's hurtbox: the collider on the child that carries PlayerHittable, which enemy
    /// triggers are given as "other".
    /// </summary>
    static Collider2D Hurtbox => Player.GetComponentInChildren<PlayerHittable>().GetComponent<Collider2D>();

    /// <summary>
    /// Lives are the health stat's final value on the player's Damageable. Tests read it before and
    /// after a hit and expect a drop of one.
    /// </summary>
    static int Lives => Player.entity.properties.GetObjectOfType<Damageable>().healthStat.finalValue;

    /// <summary>
    /// Delivers OnTriggerEnter2D to the trigger's object as a contact with other would.
    /// </summary>
    static void Touch(GameObject trigger, Collider2D other) => EngineHost.SendMessage(trigger, "OnTriggerEnter2D", other);

    /// <summary>Loads at the boss reset's entry and starts the fight, as the pre-battle talk ends.</summary>
    void StartFight()
    {
        // Entry 4 is the one the boss reset reloads at (see
        // ResettingTheBossReloadsAtThePreBattleTalk). StartBattleNow then does what the end of the
        // pre-battle talk does.
        Load<BootyDialogueEvents>(5, 4);
        Unpaced();
        Yarn("<<StartBattleNow>>");
    }

    [Fact]
    public void BootyBitesShootsLacesAndBringsHisEyesForwardInTurnAndBiteAndLacesHurtLumi()
    {
        StartFight();
        int lives = Lives;
        Transform body = Named("MainBody").transform;
        GameObject head = Named("Head"), bite = Named("Bite");

        // The bite: two seconds' warning, then the head drops and hurts for a tenth of a second, shakes, and rises back.
        Assert.True(PlayUntil(() => bite.activeSelf, 2.1), "Booty did not bite");
        Assert.False(head.GetComponent<MoveOnLine>().enabled);
        Touch(bite, Hurtbox);
        Assert.Equal(lives - 1, Lives);
        Play(0.15);
        Assert.False(bite.activeSelf);
        // After 0.15 seconds the bite is gone and the body sits at local y -5 with a Vibrator on
        // the head. After 4.2 more seconds it is back at 2, with movement on and the Vibrator
        // removed.
        Assert.Equal(-5f, body.localPosition.y, 2);
        Assert.NotNull(head.GetComponent<Vibrator>());
        Play(4.2);
        // Lumi is back at the fight's spawn point by then.
        Assert.False(Player.playerDeathSequence.isDying);
        Assert.Equal(Named("BattleSpawnPoint").transform.position, Player.transform.position);
        Assert.Equal(2f, body.localPosition.y, 2);
        Assert.True(head.GetComponent<MoveOnLine>().enabled);
        Assert.Null(head.GetComponent<Vibrator>());

        // The laces: three from either side, each striking once its warning is over, then hurting for a while and going.
        Assert.True(PlayUntil(() => Object.FindObjectsOfType<Lace>().Length == 6, 2), "no laces");
        Lace lace = Object.FindObjectsOfType<Lace>()[0];
        var laceSprite = (SpriteRenderer)lace.Get("_laceSpriteRenderer");
        Assert.True(PlayUntil(() => laceSprite.size.y > 0, 1.5), "the lace did not strike");
        Assert.Equal(12f, laceSprite.size.y);
        Touch(lace.GetComponentInChildren<PlayerHitter>().gameObject, Hurtbox);
        Assert.Equal(lives - 2, Lives);
        Assert.True(PlayUntil(() => Object.FindObjectsOfType<Lace>().Length == 0, 4), "the laces stayed");

        // The eyes come forward open (their irises can be struck) and go back closed.
        var eyes = Object.FindObjectsOfType<BootyEye>();
        // The eyes' local z is -2 when forward, with iris colliders on, and 0 when back, with them
        // off; then the cycle returns to the bite.
        Assert.True(PlayUntil(() => eyes.All(eye => eye.transform.localPosition.z == -2f), 2), "the eyes did not come forward");
        Assert.All(eyes, eye => Assert.True(eye.GetComponentInChildren<Hittable>().GetComponent<Collider2D>().enabled));
        Assert.True(PlayUntil(() => eyes.All(eye => eye.transform.localPosition.z == 0f), 6), "the eyes did not go back");
        Assert.All(eyes, eye => Assert.False(eye.GetComponentInChildren<Hittable>().GetComponent<Collider2D>().enabled));
        Assert.True(PlayUntil(() => bite.activeSelf, 3), "the attacks did not start over");
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void EachStrikeOnTheRecoveredHeadCostsBootyALifeAndBeatenHeFallsApartIntoTheClimb()
    {
        StartFight();
        Assert.True(StoryMode.currentStage.isEligibleForMasterAchievement);
        var head = Find<BootyHead>();
        var health = Named("BootyBoss").GetComponent<Damageable>();
        GameObject hitter = Player.GetComponentInChildren<Hitter>().gameObject;
        Collider2D headCollider = Named("HeadCollider").GetComponent<Collider2D>();
        // One strike is a hitter contact with the head collider followed by the wait for the head
        // to recover. 2.5 seconds covers the 0.5 + 2 the first strike shows.
        void Strike(double recovery)
        {
            Touch(hitter, headCollider);
            Play(recovery);
        }

        // A strike shows the hit, then static, and the head is out of reach until it recovers.
        Strike(0.5);
        // Health goes from 6 to 5 with the first strike. The fourth strike, at health 3, is the
        // half-health change: wings at full scale, boot arm out, two minions. Three more strikes
        // reach 0.
        Assert.Equal(5, health.healthStat.finalValue);
        Assert.False(head.canHeadBeHit);
        Assert.True(Named("Static").activeSelf);
        Assert.False(Named("Face0").activeSelf);
        Play(2);
        Assert.False(Named("Static").activeSelf);
        Assert.True(Named("Face0").activeSelf);
        Assert.True(head.canHeadBeHit);

        // At half health the wings spread, the boot arm comes out and minions join; a struck minion dies and goes.
        Strike(2.5);
        Assert.False(Named("BootArm").activeSelf);
        Strike(1);
        Assert.Equal(Vector3.one, Named("WingL").transform.localScale);
        Assert.True(Named("BootArm").activeSelf);
        Assert.True(PlayUntil(() => Object.FindObjectsOfType<BootyMinion>().Length == 2, 1), "no minions");
        BootyMinion minion = Object.FindObjectsOfType<BootyMinion>()[0];
        Play(1.4);
        Touch(hitter, minion.GetComponent<Collider2D>());
        Play(0.1);
        // Unity's overloaded equality makes a destroyed object compare equal to null, so this
        // checks the struck minion was destroyed.
        Assert.True(minion == null);

        // The last strike: the AI stops, the eyes and boot arm fall off, the minions go, the head stays out of reach,
        // and the climb is the session's entry and starts.
        GameObject arm = Named("BootArm");
        // The arm and eyes are taken before the final strikes, because they are detached from
        // Booty afterwards.
        var eyes = Object.FindObjectsOfType<BootyEye>();
        Strike(2.5);
        Strike(2.5);
        Strike(2.5);
        Assert.False(Named("BootyAI").GetComponent<MonoState>().isRunning);
        Assert.All(eyes, eye => Assert.True(eye.transform.parent == null && eye.GetComponent<Rigidbody2D>() != null));
        Assert.True(arm.transform.parent == null && arm.GetComponent<CarousleRotator>() == null);
        Assert.Empty(Object.FindObjectsOfType<BootyMinion>());
        Assert.False(head.canHeadBeHit);
        // The defeat sets the session entry to 7 (the climb) and the climb starts within a second.
        Assert.Equal(7, StoryMode.currentStageData.sessionEntryIndex);
        Assert.True(PlayUntil(() => Named("VerticalPhase").activeSelf, 1), "the climb did not start");
        Assert.Empty(EngineHost.errors);
    }

    /// <summary>
    /// Heights of every floor, sorted from lowest to highest.
    /// </summary>
    static float[] FloorHeights() => Object.FindObjectsOfType<BootyVerticalPhaseFloor>().Select(f => f.transform.position.y).OrderBy(y => y).ToArray();

    [Fact]
    public void TheClimbBuildsFloorsUpToBootyKillsLumiAtTheDeathFloorAndItsSetsLeadToTheTopAndItsCutscene()
    {
        // Steam is marked as running before the load, and both achievements are registered so
        // their State can be read at the end.
        Steamworks.SteamTestHooks.SetClientRunning(true);
        Load<BootyDialogueEvents>(5, 7);
        Steamworks.SteamTestHooks.AddAchievement("CompletedChapter2", "Chapter 2");
        Steamworks.SteamTestHooks.AddAchievement("BootyMaster", "Booty master");
        Unpaced();
        // Within reach of the master achievement, as after the fight.
        StoryMode.currentStage.isEligibleForMasterAchievement = true;
        var climb = Find<BootyVerticalPlatformPhase>();
        // The lava rises and Booty comes up out of it, each with its sound.
        Assert.True(Find<AudioManager>().soundPlayer.isPlaying);
        Transform booty = Named("BootyBoss").transform, deathFloor = Named("DeathFloor").transform;
        float deathFloorY = deathFloor.position.y;
        var despawner = Player.GetComponent<Despawner>();

        // Floors 2.5 apart from the bottom up to Booty; each checkpoint becomes the spawn point two floors later.
        Play(8);
        float[] heights = FloorHeights();
        Assert.Equal(-3.5f, heights[0], 3);
        // Zip pairs each height with the next one, so every gap must be 2.5, counting up from
        // -3.5.
        Assert.All(heights.Zip(heights.Skip(1)), pair => Assert.Equal(2.5f, pair.Second - pair.First, 3));
        Assert.True(heights.Last() >= booty.position.y);
        // The spawn point sits at the third-highest floor, so each checkpoint takes effect two
        // floors after it was built.
        Assert.Equal(heights[heights.Length - 3], despawner.spawnPoint.position.y, 3);
        Assert.True(deathFloor.position.y > deathFloorY + 1, "the death floor does not rise with the stage");
        Assert.Equal(0.015f, climb.currentStageSpeed, 4);

        // A floor leaving the death floor goes; Lumi touching it dies, and the stage slows down for a while.
        BootyVerticalPhaseFloor lowest = Object.FindObjectsOfType<BootyVerticalPhaseFloor>().OrderBy(f => f.transform.position.y).First();
        // The lowest floor is told it has left the death floor and is destroyed within 2.1
        // seconds, before the check.
        EngineHost.SendMessage(deathFloor.gameObject, "OnTriggerExit2D", lowest.GetComponent<Collider2D>());
        int lives = Lives;
        Touch(deathFloor.gameObject, Hurtbox);
        Assert.Equal(lives - 1, Lives);
        Assert.True(Player.playerDeathSequence.isDying);
        Play(2.1);
        Assert.True(lowest == null);
        // The death halves the stage speed from 0.015 to 0.0075, and 6.5 seconds later it is back
        // to 0.015.
        Assert.Equal(0.0075f, climb.currentStageSpeed, 4);
        Play(6.5);
        Assert.Equal(0.015f, climb.currentStageSpeed, 4);

        // Climbing through the set triggers raises the set: the second brings laces from the floors' sides, Booty
        // surges to six times its speed and a flying minion comes down from above the screen at either side.
        Touch(Named("SetTrigger1"), Hurtbox);
        Assert.Equal(1, climb.currentSetIndex);
        BootyMinion[] flyers = Object.FindObjectsOfType<BootyMinion>();
        Assert.Equal(2, flyers.Length);
        Assert.All(flyers, flyer => Assert.Equal(Camera.main.transform.position.y + 7, flyer.transform.position.y, 3));
        int jumps = 0;
        // Counts jumps through each flyer's onJumpStart, so the test can wait for both to jump at
        // Lumi.
        foreach (BootyMinion flyer in flyers) flyer.onJumpStart.AddListener(() => jumps++);
        Play(0.5);
        Assert.Equal(0.18f, climb.currentBootySpeed, 3);
        Assert.All(flyers, flyer => Assert.True(flyer.transform.position.y < Camera.main.transform.position.y + 7, "a minion did not fly"));
        Assert.True(PlayUntil(() => Object.FindObjectsOfType<Lace>().Length > 0, 10), "the floors shot no laces");

        // The last set: ten more floors, each a checkpoint at once, then the top once Lumi is on it.
        int floors = FloorHeights().Length;
        Touch(Named("SetTrigger2"), Hurtbox);
        // The last set adds at least ten floors. The spawn point then sits on the current top
        // floor rather than two floors below it.
        Assert.True(PlayUntil(() => FloorHeights().Length >= floors + 10, 5), "the last floors were not built");
        Assert.Equal(climb.currentFloorHeight, despawner.spawnPoint.position.y, 3);
        Play(1);
        Assert.False(Named("FinalCutscene").activeSelf);
        // Each flyer closes in on its aim point above Lumi and jumps at her.
        Assert.True(PlayUntil(() => jumps == 2, 10), "a flying minion never jumped");
        Assert.All(flyers, flyer => Assert.True(flyer != null));
        // Places Lumi 0.1 above the top floor at x 3. The ending moves her to x 0 and clears
        // floors, minions and the boss world.
        Player.transform.position = new Vector3(3f, climb.currentFloorHeight + 0.1f, 0f);
        Assert.True(PlayUntil(() => Named("FinalCutscene").activeSelf, 5), "the climb did not end");
        Assert.Contains("BootyDefeated", nodesStarted);
        Assert.False(Player.inputEnabled);
        Assert.Equal(0f, Player.transform.position.x);
        Assert.Empty(FloorHeights());
        Assert.Empty(Object.FindObjectsOfType<BootyMinion>());
        Assert.False(Named("BossWorld").activeSelf);
        // With a life lost on the way the chapter is done, but not mastered.
        Assert.True(new Steamworks.Data.Achievement("CompletedChapter2").State);
        Assert.False(new Steamworks.Data.Achievement("BootyMaster").State);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void AResetReloadsAtTheSessionEntryWithoutSavingItAndASkipGoesOneEntryOnButNotPastTheLast()
    {
        var entriesStarted = new List<string>();
        // Keeps every "Analytics event: Booty_" log line with its first 17 characters cut off,
        // leaving entry names such as "Booty_2".
        System.Action<string, string, LogType> onLog = (text, _, _) => { if (text.StartsWith("Analytics event: Booty_")) entriesStarted.Add(text.Substring(17)); };
        Application.logMessageReceived += onLog;
        // The finally block removes the log handler even when an assertion throws, so it cannot
        // leak into later tests.
        try
        {
            Load<BootyDialogueEvents>(5, 1);
            StoryMode.SetStageEntryForCurrentStageData(2, isSessionIndex: true);
            // With the session entry set to 2, the reset logs Booty_2 after the load's Booty_1.
            // Both current and saved entryIndex stay 1, because the session entry is not saved.
            StoryMode.ResetStage();
            Assert.True(RunUntil(() => entriesStarted.Count == 2 && StageRunning<BootyDialogueEvents>(), 10), "the reset did not reload");
            Assert.Equal((1, 1), (StoryMode.currentStageData.entryIndex, (int)SavedGame()["entryIndex"]));

            // The skip goes one entry past the session entry and reloads, logging Booty_3.
            StoryMode.SkipCurrentPhase();
            Assert.True(RunUntil(() => entriesStarted.Count == 3 && StageRunning<BootyDialogueEvents>(), 10), "the skip did not reload");
            Assert.Equal(new[] { "Booty_1", "Booty_2", "Booty_3" }, entriesStarted);

            // At the last of the stage's eight entries there is no phase to skip to.
            Stage stage = StoryMode.currentStage;
            // Index 7 is the last of eight entries (0 to 7). The skip there keeps the same Stage
            // object and logs nothing new.
            StoryMode.currentStageData.sessionEntryIndex = 7;
            StoryMode.SkipCurrentPhase();
            RunFor(0.5);
            Assert.Same(stage, StoryMode.currentStage);
            Assert.Equal(3, entriesStarted.Count);
        }
        finally
        {
            Application.logMessageReceived -= onLog;
        }
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ResettingTheBossReloadsAtThePreBattleTalk()
    {
        Load<BootyDialogueEvents>(5, 7);
        // Called directly at the climb entry so the pause menu has a boss battle to reset. The
        // reset reloads at entry 4 with the pre-battle talk.
        Find<BootyDialogueEvents>().OnBossFightBegins();

        Find<PauseMenu>().ResetBossBattle();

        Assert.True(RunUntil(() => StageRunning<BootyDialogueEvents>() && nodesStarted.Contains("BootyPreBattle"), 10), "the reset did not reach the pre-battle talk");
        Assert.Equal(4, StoryMode.currentStageData.entryIndex);
        Assert.True(Named("BossWorld").activeSelf);
        Assert.False(Named("VerticalPhase").activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void BootyDrivesOffInHisCarAndTheScreenFadesIntoDesktopThree()
    {
        StandInForStage("Desktop 3");
        Load<BootyDialogueEvents>(5, 1);
        Named("Room2").SetActive(true);
        Unpaced();

        GameObject car = Named("Car");
        Yarn("<<TurnOnPimp>>", "<<TurnOnCar>>");
        Assert.True(Named("PimpSuit").activeSelf);
        Assert.True(car.activeSelf);
        Yarn("<<DriveCarOut>>");
        Assert.Null(car.transform.parent);
        Assert.True(car.GetComponent<Animator>().enabled);

        // 3.5 seconds in, stage 5 is still running. The next stage then loads as stage 6 at entry
        // 0, and the saved stageIndex is 6.
        Yarn("<<PlayWindLoop>>", "<<TurnOnDemoEndscreen>>");
        Play(3.5);
        Assert.True(StageRunning<BootyDialogueEvents>());
        Assert.True(RunUntil(NextStageRunning, 10), "Desktop 3 did not load");
        Assert.Equal(6, StoryMode.currentStageData.stageIndex);
        Assert.Equal(0, StoryMode.currentStageData.entryIndex);
        Assert.Equal(6, (int)SavedGame()["stageIndex"]);
        Assert.Empty(EngineHost.errors);
    }
}
