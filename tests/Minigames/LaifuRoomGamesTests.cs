using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>The race against the lake fairy and the escape room.</summary>
public class LaifuRoomGamesTests : EngineTestBase
{
    readonly Arena _arena;

    public LaifuRoomGamesTests()
    {
        _arena = new Arena();
        _arena.camera.gameObject.AddComponent<UnityEngine.Experimental.Rendering.Universal.PixelPerfectCamera>();
    }

    LaifuStage_Race Race(out DialogueCharacter fairy, out RaceFinishLine line)
    {
        var race = _arena.Add<LaifuStage_Race>("Race");
        race.path = new[] { new Vector2(0, 0), new Vector2(6, 0), new Vector2(6, 4) }.Select(p => new LaifuStage_Race.PathPoint { position = p }).ToArray();
        fairy = _arena.Add<DialogueCharacter>("Lake fairy");
        fairy.gameObject.AddComponent<CircleCollider2D>();
        fairy.gameObject.AddComponent<RaceContestant>();
        fairy.gameObject.AddComponent<DirectionComponent>();
        fairy.characterAnimationSystem = fairy.gameObject.AddComponent<AnimationSystem>().Set("_animator", fairy.gameObject.AddComponent<Animator>());
        var portal = _arena.Add<RoomPortal>("Out of race").Set("_currentRoom", _arena.Point("Race room", Vector3.zero).gameObject)
            .Set("_nextRoom", _arena.Point("Lake", Vector3.zero).gameObject).Set("_spawnPoint", _arena.Point("Lake spawn", new Vector3(20, 0, 0)));
        race.Set("_startDialogue", _arena.Dialogue("Race talk", "title: WinRace_1stAnd2ndTry\n---\nFairy: You won!\n===\ntitle: WinRace_Cheated\n---\nFairy: Cheater!\n===\ntitle: LoseRace_Once\n---\nFairy: Too slow!\n==="))
            .Set("_lakeFairy", fairy).Set("_lakeFairyRigidbody", fairy.gameObject.AddComponent<Rigidbody2D>()).Set("_playerStartingPos", _arena.Point("Player start", new Vector3(1, 0, 0)))
            .Set("_fairyStartingPos", _arena.Point("Fairy start", Vector3.zero)).Set("_fairyAfterRacePos", _arena.Point("Fairy rests", new Vector3(22, 0, 0)))
            .Set("outOfRaceRoomPortal", portal).Set("_raceIntroVcam", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Intro camera"))
            .Set("_lakeVcam", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Lake camera"))
            .Set("zoomInCameras", new[] { _arena.Add<Cinemachine.CinemachineVirtualCamera>("Zoom 1"), _arena.Add<Cinemachine.CinemachineVirtualCamera>("Zoom 2") })
            .Set("_fakeFairy", _arena.Add<SpriteRenderer>("Fake fairy"))
            .Set("_raceContestantPrefab", EngineHost.CreatePrefab("Contestant", go => { go.AddComponent<RaceContestant>(); go.AddComponent<CircleCollider2D>(); }).GetComponent<RaceContestant>())
            .Set("_raceUI", _arena.Fadeable("Race UI")).Set("_lumiLapsText", _arena.Add<TMPro.TextMeshProUGUI>("Lumi laps")).Set("_fairyLapsText", _arena.Add<TMPro.TextMeshProUGUI>("Fairy laps"))
            .Set("_countdownText", _arena.Add<SuperTextMesh>("Countdown"));
        _arena.Sounds(race);
        line = _arena.Add<RaceFinishLine>("Finish line");
        line.race = race;
        _arena.Start();
        race.OnRaceEnter();
        return race;
    }

    static void Cross(RaceFinishLine line, Component contestant, bool enter = true) =>
        // The physics engine's call as a racer's collider enters or leaves the finish line.
        EngineHost.SendMessage(line.gameObject, enter ? "OnTriggerEnter2D" : "OnTriggerExit2D", contestant.GetComponent<Collider2D>());

    Component PlayerRacer => _arena.player.GetComponentInChildren<RaceContestant>();

    [Fact]
    public void ThreeLapsBeforeTheFairyWinTheRaceFairly()
    {
        var race = Race(out DialogueCharacter fairy, out RaceFinishLine line);
        Assert.Equal(new Vector3(1, 0, 0), _arena.player.transform.position);
        Assert.False(_arena.player.inputEnabled);
        // The intro, then the zooms and the 3-2-1 count.
        Assert.True(_arena.RunUntil(() => race.isRacing, 37));
        Assert.True(_arena.player.inputEnabled);
        _arena.Run(1);
        Assert.True(fairy.transform.position.x > 0.5f);
        _arena.variables.SetValue("$talkedWithHeart", true);
        // Entering the line from its left side is no lap.
        _arena.player.transform.position = new Vector3(-1, 0, 0);
        Cross(line, PlayerRacer);
        Assert.Equal(0, race.playerPositiveLaps);
        _arena.player.transform.position = new Vector3(1, 0, 0);

        Cross(line, PlayerRacer);
        Cross(line, fairy);
        Cross(line, PlayerRacer);
        Cross(line, PlayerRacer);
        Assert.False(race.isRacing);
        Assert.Equal(new[] { "NoTimeToWaste" }, _arena.store.achievements);
        Assert.True(_arena.RunUntil(() => _arena.lines.Count > 0, 3));
        Assert.Equal("Fairy: You won!", _arena.lines.Single());
        Assert.Equal(new Vector3(20, 0, 0), _arena.player.transform.position);
        Assert.Equal(new Vector3(22, 0, 0), fairy.transform.position);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void CrossingBackwardsMakesTheWinACheatAndThreeFairyLapsLose()
    {
        var race = Race(out DialogueCharacter fairy, out RaceFinishLine line);
        _arena.RunUntil(() => race.isRacing, 37);
        Cross(line, PlayerRacer, false);
        for (int i = 0; i < 3; i++)
        {
            Cross(line, PlayerRacer);
        }
        _arena.RunUntil(() => _arena.lines.Count > 0, 3);
        Assert.Equal("Fairy: Cheater!", _arena.lines.Last());

        // The second race starts at the countdown; the fairy's three laps beat the player.
        race.OnRaceEnter();
        Assert.True(_arena.RunUntil(() => race.isRacing, 7));
        Cross(line, fairy);
        Cross(line, fairy, false);
        Cross(line, fairy);
        Cross(line, fairy);
        Assert.Equal(1, race.numberOfLoses);
        _arena.RunUntil(() => _arena.lines.Count > 1, 3);
        Assert.Equal("Fairy: Too slow!", _arena.lines.Last());
    }

    [Fact]
    public void TheEscapeRoomTakesOverEscapeAndPressingItEndsTheRoom()
    {
        var room = _arena.Add<LaifuStage_EscapeRoom>("Escape room");
        var escape = new InputAction("Escape", InputActionType.Button, "<Keyboard>/escape");
        GameObject win = _arena.Point("Win", Vector3.zero).gameObject, crosshair = _arena.Point("Crosshair", Vector3.zero).gameObject;
        win.SetActive(false);
        room.Set("_startDialogue", _arena.Dialogue("Escape talk", "title: EscapeRoom_1\n---\nNPC: Find the way out.\n<<StartEscapeRoomGameplay>>\n<<CalculateScorePointsNeeded>>\n===\ntitle: EscapeRoom_Escape\n---\nNPC: You pressed escape!\n<<GrantExactAmountOfMoney>>\n<<EscapeRoomExit>>\n==="))
            .Set("_mainCamera", _arena.camera).Set("_playerVcam", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Player camera"))
            .Set("_laifuvcam", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Laifu camera")).Set("_cameraBrain", _arena.camera.GetComponent<Cinemachine.CinemachineBrain>())
            .Set("_buttonInteractor", _arena.Add<EscapeRoomButtonInteractor>("Interactor")).Set("togglePauseMenuAction", escape).Set("_winParent", win)
            .Set("_baloonsParent", _arena.Point("Balloons", Vector3.zero).gameObject).Set("_crosshair", crosshair)
            .Set("_exitPortal", _arena.Add<RoomPortal>("Exit").Set("_currentRoom", win).Set("_nextRoom", win).Set("_spawnPoint", _arena.Point("Outside", Vector3.zero)));
        _arena.save.currentGameSave.score = 12500;
        _arena.Start();
        room.Initialize();
        _arena.Run(1.1f);
        Assert.Equal(7500f, _arena.variables.GetValue("$scorePointsNeededForTreasure").AsNumber);
        Assert.True(_arena.player.rigidbody.isKinematic);
        Assert.True(escape.enabled);
        Assert.True(crosshair.activeSelf);

        escape.Trigger(1f);
        EngineHost.Step();
        Assert.True(win.activeSelf);
        Assert.False(crosshair.activeSelf);
        Assert.False(escape.enabled);
        Assert.True(_arena.RunUntil(() => _arena.lines.Count == 2, 4));
        _arena.Run(2.2f);
        Assert.Equal(20000, _arena.score.score);
        Assert.Equal(1f, _arena.variables.GetValue("$escapeRoomBeaten").AsNumber);
        Assert.False(_arena.player.rigidbody.isKinematic);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.Empty(EngineHost.errors);
    }
}
