using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using Yarn;
using Yarn.Unity;

public class LaifuBossBattleTests : EngineTestBase
{
    const string Nodes = @"
title: Start
---
<<StartLaifuBattle>>
===
title: LaifuBossRoot
---
<<SetPhase 0>>
I ___ you, I ___ you|love|hate|adore
===
title: Options
---
1 + 2
2 + 1
0
===
title: LoveRoute
---
<<SetRouteTo Love>>
<<ShowRouteUnlockedText>>
<<FinishBossBattle>>
===
title: WrongAnswer
---
That makes no sense
<<StartWrongAnswerPhase>>
===
title: Retry
---
Try again
===";

    readonly Arena _arena;
    readonly LaifuStage_Vortex _vortex;
    readonly LaifuBossBattle _battle;
    readonly LaifuBattleDialogueUI _box;
    readonly MonoStateRunner _ai;
    readonly MonoState _fight, _phase, _hardPhase, _wrongAnswer;
    readonly UnityEvent _wordsFilled = new UnityEvent();
    int? _chosen;

    public LaifuBossBattleTests()
    {
        _arena = new Arena(("LoveRouteUnlocked", "Love route unlocked"), ("HateRouteUnlocked", "Hate route unlocked"));
        _vortex = _arena.Add<LaifuStage_Vortex>("Vortex");
        var bossScene = _arena.Point("Boss scene", Vector3.zero, _vortex.transform).gameObject;
        _vortex.Set("_vortexScene", _arena.Point("Vortex scene", Vector3.zero, _vortex.transform).gameObject).Set("_bossScene", bossScene);
        _battle = _arena.Add<LaifuBossBattle>("Laifu battle", _vortex.transform);
        _vortex.Set("_laifuBossBattle", _battle);

        _ai = _arena.Ai("Laifu AI", _battle.transform, ("Fight", 0));
        _fight = Arena.State(_ai, 0);
        _phase = _arena.Add<MonoState>("Sentence attack", _fight.transform);
        _hardPhase = _arena.Add<MonoState>("Sentence attack, hard", _fight.transform);
        _wrongAnswer = _arena.Add<MonoState>("Wrong answer attack", _fight.transform);
        _phase.duration = _hardPhase.duration = _wrongAnswer.duration = 1;
        var containers = Enumerable.Range(0, 3).Select(i => _arena.Point("Word slot " + i, new Vector3(i * 3, 2, 0), _battle.transform)).ToArray();

        var word = EngineHost.CreatePrefab("Word", go =>
        {
            var w = go.AddComponent<LaifuBoss_Word>();
            w.textMesh = go.AddComponent<SuperTextMesh>();
            w.shadowTextMesh = new GameObject("Shadow").AddComponent<SuperTextMesh>();
            w.shadowTextMesh.transform.SetParent(go.transform);
            w._collider = go.AddComponent<BoxCollider2D>();
            var toggle = go.AddComponent<ToggelableObject>();
            toggle.data.entranceSize = Vector3.one;
            toggle.data.enterTime = toggle.data.exitTime = 0.2f;
            w.Set("_toggelableObject", toggle);
        });
        _box = _arena.Add<LaifuBattleDialogueUI>("Battle box");
        _box.dialogueContainer = _arena.Fadeable("Battle box container", _box.transform);
        _box.mainText = _arena.Add<SuperTextMesh>("Battle text", _box.transform);
        _box.Set("_laifuBossBattle", _battle);
        var routeText = _arena.Add<SuperTextMesh>("Route text");
        _arena.Add<SuperTextMesh>("Route text outline", routeText.transform);
        routeText.gameObject.SetActive(false);
        var lower = _arena.Add<SetSpawnPointCommand>("Lower spawn");
        lower.spawnPoint = lower.transform;
        var dialogue = _arena.Dialogue("Laifu dialogue", Nodes.Trim());

        _battle.Set("_phasesData", new[] { new LaifuBossBattle.PhaseData
            {
                name = "Sentence", phaseMonoState = _phase, hardModePhaseMonoState = _hardPhase, wordsContainer = containers,
                hideWordsOnCollect = true, onWordsFilled = _wordsFilled, lockedWordsIndices = new[] { 2 }
            } })
            .Set("_aiRunner", _ai).Set("_rootMonoState", _ai.GetComponent<MonoState>()).Set("_wrongAnswerState", _wrongAnswer)
            .Set("_laifuBattleDialogueUI", _box).Set("_wordPrefab", word.GetComponent<LaifuBoss_Word>())
            .Set("_wordCollectorPrefab", EngineHost.CreatePrefab("Word collector", go => go.AddComponent<WordCollector>()).GetComponent<WordCollector>())
            .Set("_bossDialogue", dialogue).Set("_startDialogue", dialogue).Set("_routeChangedText", routeText)
            .Set("_danceAnimator", _arena.Add<Animator>("Dancer")).Set("_admirerFollowTarget", _arena.Add<FollowTarget>("Admirer"))
            .Set("_lowerSpawnPoint", lower).Set("_laifuBossMusic", _arena.Add<ChangeBackgroundMusic>("Laifu theme"));
        _arena.Start();
        dialogue.LoadYarnProgram();
        _vortex.Initialize();
    }

    LaifuBoss_Word[] Words => Object.FindObjectsOfType<LaifuBoss_Word>();

    void StartBattle()
    {
        _arena.runner.StartDialogue("Start");
        Assert.True(_arena.RunUntil(() => Words.Length == 3, 1));
        Assert.True(_arena.RunUntil(() => !_arena.runner.IsDialogueRunning, 1));
    }

    /// <summary>What Yarn does with the node's options: hands them to the dialogue box, whose callback picks one.</summary>
    void OfferOptions(params int[] lines)
    {
        var options = lines.Select(i => new OptionSet.Option { Line = new Line("line:Options-" + i) }).ToArray();
        _box.RunOptions(new OptionSet { Options = options }, _arena.runner, i => _chosen = i);
        EngineHost.Step();
    }

    void Collect(int slot)
    {
        // The physics engine's call when the collector on the player touches the word.
        var word = Words.Single(w => w.wordIndex == slot);
        EngineHost.SendMessage(_arena.player.GetComponentInChildren<WordCollector>().gameObject, "OnTriggerEnter2D", word._collider);
    }

    void Land()
    {
        _arena.player.platformAttachable.AttachToPlatform(_arena.Add<Platform>("Floor"));
    }

    [Fact]
    public void FillingTheBlanksWithTheWordsOfAnOptionChoosesIt()
    {
        StartBattle();
        Assert.Same(_box, _arena.runner.dialogueUI);
        Assert.Equal("I <c=#FF00A5>[___]</c> you, I <c=#FF00A5>[___]</c> you", _box.mainText.text);
        Assert.Equal(new[] { "love", "hate", "???" }, Words.OrderBy(w => w.wordIndex).Select(w => w.textMesh.text));
        Assert.False(Words.Single(w => w.wordIndex == 2)._collider.enabled);
        Assert.True(_phase.isRunning);
        Assert.True(_arena.resetBossButton.gameObject.activeSelf);
        OfferOptions(0, 1, 2);

        bool filled = false;
        _wordsFilled.AddListener(() => filled = true);
        Collect(0);
        _arena.Run(0.3f);
        Assert.Contains("<c=#FF00A5>love</c>", _box.mainText.text);
        Assert.False(filled);
        Collect(1);
        Assert.True(filled);
        Assert.False(_phase.isRunning);
        Land();
        Assert.True(_arena.RunUntil(() => _chosen != null, 4));
        Assert.Equal(0, _chosen);
        Assert.Empty(Words);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ASentenceNoOptionMatchesFallsBackToTheWrongAnswerOption()
    {
        StartBattle();
        OfferOptions(0, 2);
        Collect(1);
        Collect(0);
        Land();
        Assert.True(_arena.RunUntil(() => _chosen != null, 4));
        Assert.Equal(1, _chosen);
    }

    [Fact]
    public void ChoosingARouteUnlocksItAndTheEndOfTheFightHandsTheDialogueBack()
    {
        StartBattle();
        bool over = false;
        _battle.onFightOver.AddListener(() => over = true);
        _arena.runner.StartDialogue("LoveRoute");
        Assert.False(_battle.isHardMode);
        Assert.True(_arena.RunUntil(() => over, 12));
        Assert.Equal("Love", _arena.variables.GetValue("$route").AsString);
        Assert.Equal("Love route unlocked", ((SuperTextMesh)_battle.Get("_routeChangedText")).text);
        Assert.Equal(new[] { "LaifuRouteLove", "CompletedChapter3" }, _arena.store.achievements);
        Assert.Equal(25.2f, _arena.player.transform.position.x, 3);
        Assert.Same(_arena.router, _arena.runner.dialogueUI);
        Assert.False(_arena.resetBossButton.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void OnTheHateRouteEachPhaseRunsItsHardAttackAndPaysTheMasterAchievement()
    {
        StartBattle();
        _arena.variables.SetValue("$route", "Hate");
        _arena.runner.Add(YarnProgram.FromSource("Hate", "title: Hate\n---\n<<SetPhase 0>>\n<<SetRouteTo Hate>>\n<<ShowRouteUnlockedText>>\n==="));
        _arena.runner.StartDialogue("Hate");
        Assert.True(_battle.isHardMode);
        Assert.True(_hardPhase.isRunning);
        Assert.False(_phase.isRunning);
        Assert.True(_arena.stage.isEligibleForMasterAchievement);
        _arena.Run(2.5f);
        Assert.Equal(new[] { "LaifuRouteHate", "CompletedChapter3", "LoveMaster" }, _arena.store.achievements);
    }

    [Fact]
    public void TheWrongAnswerAttackHoldsItsNodeUntilRestoredThenTheFightResumesWhereItLeft()
    {
        StartBattle();
        // What <<WrongAnswer Retry>> records before it runs the WrongAnswer node.
        _battle.Set("_nodeToReturnTo", "Retry");
        _arena.runner.StartDialogue("WrongAnswer");
        Assert.True(_arena.RunUntil(() => _wrongAnswer.isRunning, 1));
        Assert.False(_phase.isRunning);
        _arena.Run(1);
        Assert.Equal("That makes no sense", _box.mainText.text);
        Assert.True(_arena.runner.IsDialogueRunning);

        _battle.RestoreLastPhase();
        Assert.True(_arena.RunUntil(() => _box.mainText.text == "Try again", 1));
        Assert.Equal("Retry", _arena.nodes.Last());
    }

    [Fact]
    public void TheChosenGiftLeadsToItsDialogueAndItsAttackEndsAtTheSecondBrokenHeart()
    {
        var phase = _arena.Add<LaifuBoss_GiftPhase>("Gift phase", _battle.transform);
        var gifts = new[] { "Flowers", "Teddy" }.Select(name =>
        {
            var gift = _arena.Add<LaifuBoss_Gift>(name, phase.transform);
            gift.gameObject.AddComponent<BoxCollider2D>();
            gift.onCollectDialogueNode = name + "Gift";
            return gift;
        }).ToArray();
        int hidden = 0;
        gifts[0].onHide.AddListener(() => hidden++);
        var giftAi = _arena.Ai("Gift AI", phase.transform, ("Rain", 1), ("Hearts", 1));
        var heartAis = Enumerable.Range(0, 4).Select(i => _arena.Ai("Big heart AI " + i, phase.transform, ("Chase", 1))).ToArray();
        var hearts = Enumerable.Range(0, 4).Select(i => _arena.Add<SpriteRenderer>("Big heart", _arena.Point("Big heart holder " + i, new Vector3(i, 5, 0), phase.transform))).ToArray();
        var talk = _arena.Dialogue("Gift dialogue", "title: Gifts\n---\n<<ShowGifts>>\n===\ntitle: TeddyGift\n---\nA teddy!\n<<GiftAttack 1>>\n<<PlushieSelfDestruct>>\n===");
        phase.Set("_laifuBossBattle", _battle).Set("_startDialogue", talk).Set("_gifts", gifts).Set("_ai", giftAi)
            .Set("_subphases", new[] { Arena.State(giftAi, 0), Arena.State(giftAi, 1) }).Set("_explosion", EngineHost.CreatePrefab("Explosion", go => { }))
            .Set("_bigHeartsAI", heartAis).Set("_bigHeartsSpriteRenderers", hearts);
        _arena.container.InjectGameObject(phase.gameObject);
        _arena.container.InjectGameObject(talk.gameObject);
        talk.LoadYarnProgram();
        phase.Initialize();
        giftAi.Run();

        _arena.runner.StartDialogue("Gifts");
        Assert.True(_arena.runner.IsDialogueRunning);
        hearts[1].transform.parent.position = Vector3.zero;
        gifts[1].OnPlayerCollision();
        Assert.Same(gifts[1], phase.selectedGift);
        Assert.Equal(1, hidden);
        Assert.All(gifts, g => Assert.False(g.GetComponent<Collider2D>().enabled));
        Assert.Equal(new[] { "A teddy!" }, _arena.lines);
        // The attack starts at the subphase the command names, with the big hearts back where they began.
        Assert.True(Arena.State(giftAi, 1).isRunning);
        Assert.Equal(new Vector3(1, 5, 0), hearts[1].transform.parent.position);

        phase.OnHeartDestroyed(2);
        Assert.True(heartAis[2].GetComponent<MonoState>().isRunning);
        Assert.True(_arena.runner.IsDialogueRunning);
        phase.OnHeartDestroyed(3);
        Assert.False(heartAis[3].GetComponent<MonoState>().isRunning);
        Assert.False(_arena.runner.IsDialogueRunning);
        EngineHost.Step();
        Assert.Null(Object.FindObjectsOfType<LaifuBoss_Gift>().FirstOrDefault(g => g.name == "Teddy"));
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void TheLetterFloodRaisesTheSeaWhileThePlayerIsHeldAndItsFinishEndsTheFight()
    {
        StartBattle();
        var phase = _arena.Add<LaifuBoss_LoveLettersPhase>("Love letters phase", _battle.transform);
        var laifu = _arena.Add<DialogueCharacter>("Laifu boss", _arena.Point("Laifu holder", Vector3.zero, phase.transform));
        laifu.setName = "LaifuBoss";
        laifu.characterAnimationSystem = laifu.gameObject.AddComponent<AnimationSystem>().Set("_animator", laifu.gameObject.AddComponent<Animator>());
        var easy = _arena.Add<MonoState>("Letters", _fight.transform);
        var easyStart = _arena.Add<MonoState>("Letters opening", easy.transform);
        var hard = _arena.Add<MonoState>("Letters, hard", _fight.transform);
        var hardStart = _arena.Add<MonoState>("Letters opening, hard", hard.transform);
        easyStart.duration = hardStart.duration = 1;
        var sea = _arena.Point("Sea of letters", new Vector3(0, -20, 0), phase.transform);
        var floors = _arena.Point("Floor colliders", Vector3.zero, phase.transform).gameObject;
        phase.Set("_laifuBossBattle", _battle).Set("_laifuBoss", laifu).Set("_lockerAnimator", _arena.Add<Animator>("Locker", phase.transform))
            .Set("_lockerEntrancePos", _arena.Point("Locker entrance", new Vector3(6, 0, 0))).Set("_lockerSidePos", _arena.Point("Locker side", new Vector3(9, 0, 0)))
            .Set("_lettersStreamParticles", _arena.Add<ParticleSystem>("Letters stream", phase.transform))
            .Set("_fightVcam", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Fight camera")).Set("_shakeVcam", _arena.Add<Cinemachine.CinemachineVirtualCamera>("Shake camera"))
            .Set("_seaOfLetters", sea).Set("_seaOfLettersPos", _arena.Point("Sea top", new Vector3(0, -8, 0))).Set("_centerPos", _arena.Point("Centre", new Vector3(3, 0, 0)))
            .Set("_floorColliderParent", floors).Set("_aiRunner", _ai).Set("_loveLettersEasyState", easy).Set("_loveLettersInitialEasySubstate", easyStart)
            .Set("_loveLettersHardState", hard).Set("_loveLettersInitialHardSubstate", hardStart).Set("_laifuBossPinchMusic", _arena.Add<ChangeBackgroundMusic>("Pinch theme", phase.transform));
        _arena.container.InjectGameObject(phase.gameObject);
        phase.Initialize();
        _arena.runner.Add(YarnProgram.FromSource("Letters", "title: Letters\n---\n<<StartPhaseAttack>>\n<<LettersFlood>>\n===\ntitle: LettersEnd\n---\n<<PreFinishLoveLettersPhase>>\n<<FinishLoveLettersPhase>>\n==="));
        bool rising = false, over = false;
        phase.onSeaRaiseStart.AddListener(() => rising = true);
        _battle.onFightOver.AddListener(() => over = true);
        Land();

        _arena.runner.StartDialogue("Letters");
        Assert.True(easyStart.isRunning);
        Assert.False(hard.isRunning);
        Assert.True(_arena.RunUntil(() => rising, 3));
        Assert.False(_arena.player.inputEnabled);
        Assert.False(_arena.player.characterMovementController.enabled);
        _arena.Run(3.05f);
        Assert.Equal(-8f, sea.position.y, 3);
        Assert.False(floors.activeSelf);
        Assert.True(_arena.player.inputEnabled);
        Assert.Equal(3f, _arena.player.transform.position.x, 3);
        Assert.False(_arena.runner.IsDialogueRunning);

        _arena.runner.StartDialogue("LettersEnd");
        Assert.True(_arena.RunUntil(() => over, 12));
        Assert.True(floors.activeSelf);
        Assert.Equal(-13.75f, sea.localPosition.y, 3);
        Assert.Same(phase.transform, laifu.transform.parent);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void OptionDataMatchesOnlyTheWordsItListsInOrder()
    {
        var option = new LaifuBossBattle.OptionData { wordIndices = new List<int> { 2, 1 } };
        Assert.True(option.Validate(new List<int> { 2, 1 }));
        Assert.True(option.Validate(new List<int> { 2, 1, 3 }));
        Assert.False(option.Validate(new List<int> { 1, 2 }));
        Assert.True(new LaifuBossBattle.OptionData().Validate(new List<int> { 3 }));
    }
}
