/*
 * Checks score granting, the score label's localization, lives and the difficulty relay. The first
 * four tests build their game through Game(), which adds French and the label's text in both
 * languages before starting. Tests that read the score or lives call LoadGameSave first, since the
 * label stays empty until a save is loaded. The relay test builds its own Zenject container
 * instead.
 */
using System.Collections.Generic;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

namespace Tests.Score
{
    /// <summary>Jobs K: score (ScoreGranter, ScoreService, ScoreGainText), lives, difficulty relay.</summary>
    public class ScoreLivesDifficultyTests : StoryTestBase
    {
        /// <summary>
        /// Returns a started game whose ScoreColon key reads "Score:" in en-us and "Score :" in
        /// fr-fr, with fr-fr added to the languages so tests can switch to it.
        /// </summary>
        static StoryServices Game()
        {
            var game = new StoryServices();
            game.localization.languages.Add(Language("fr-fr"));
            game.uiTexts.localizations = new[] { Translation("en-us", ("ScoreColon", "Score:")), Translation("fr-fr", ("ScoreColon", "Score :")) };
            return game.Start();
        }

        /// <summary>
        /// Builds a prefab with a SuperTextMesh and a ScoreGainText; the test later reads a
        /// floating gain's text from that SuperTextMesh. The callback hands the component out
        /// through the captured local.
        /// </summary>
        static ScoreGainText GainTextPrefab()
        {
            ScoreGainText prefab = null;
            EngineHost.CreatePrefab("Score gain", go =>
            {
                go.AddComponent<SuperTextMesh>();
                prefab = go.AddComponent<ScoreGainText>();
            });
            return prefab;
        }

        [Fact]
        public void GrantingScoreAddsToTheSaveRelabelsAndFloatsAGainThatFades()
        {
            var game = Game();
            game.LoadGameSave();
            // Sets the granter's private gain-text prefab field by name; each grant is worth 50.
            var granter = game.Spawn<ScoreGranter>("Coin", g => { g.scoreToGrant = 50; g.Set("_scoreGainTextPrefab", GainTextPrefab()); });
            granter.transform.position = new Vector3(3f, 1f, 0f);
            var reported = new List<int>();
            // Collects each total that onScoreSet reports, so the order can be checked.
            game.score.onScoreSet.AddListener(reported.Add);

            // Two grants: 0 + 50 = 50, then 50 + 50 = 100, so the save and the label end on 100
            // and the reports read 50, 100.
            granter.GrantScore();
            granter.GrantScore();

            Assert.Equal(100, game.saveManager.currentGameSave.score);
            Assert.Equal("Score: 100", game.scoreText.text);
            Assert.Equal(new[] { 50, 100 }, reported);
            // One gain text spawns per grant, showing its amount after the <w> tag.
            var gains = Object.FindObjectsOfType<ScoreGainText>();
            Assert.Equal(2, gains.Length);
            Assert.Equal("<w>50", gains[0].GetComponent<SuperTextMesh>().text);
            // After Run(110) the gain keeps the granter's x of 3 and has risen from y 1 to between
            // 2.9 and 3; 15 more runs and both gains are gone.
            EngineHost.Run(110);
            Assert.Equal(3f, gains[0].transform.position.x);
            Assert.InRange(gains[0].transform.position.y, 2.9f, 3f);
            EngineHost.Run(15);
            Assert.Empty(Object.FindObjectsOfType<ScoreGainText>());
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void TheScoreLabelFollowsTheLanguageOnceASaveIsLoaded()
        {
            var game = Game();
            game.localization.SetLanguage("fr-fr");
            // Before a save is loaded, a language switch leaves the label empty.
            Assert.Equal("", game.scoreText.text);
            game.localization.SetLanguage("en-us");
            game.LoadGameSave();
            // The score set after loading is what the next switch rebuilds, with fr-fr's spacing:
            // "Score : 70".
            game.score.score = 70;

            game.localization.SetLanguage("fr-fr");

            Assert.Equal("Score : 70", game.scoreText.text);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void LivesAreTheBaseLivesPlusTheBonusForThePlayerAndTheCounter()
        {
            // The save starts at stage 4 with 2 bonus lives.
            File.WriteAllText(saveFile, "{\"stageIndex\":4,\"entryIndex\":0,\"bonusLives\":2}");
            var game = Game();
            game.LoadGameSave();
            var player = game.AddPlayer(1);
            var health = player.entity.properties.GetObjectOfType<Damageable>().healthStat;

            // Raises the player's health and the counter to the maximum; with 2 bonus lives, the
            // expected 5 leaves 3 as the base.
            game.storyMode.RefreshPlayerLives();

            Assert.Equal(5, game.storyMode.GetMaximumPlayerLives());
            Assert.Equal(5, health.baseValue);
            Assert.Equal(5, game.livesCounter.lives);
            Assert.Equal("5", game.livesCounter.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        }

        [Fact]
        public void LivesAreLostOnlyWhileTheCounterIsShown()
        {
            var game = Game();
            game.LoadGameSave();
            var damageable = game.AddPlayer(3).entity.properties.GetObjectOfType<Damageable>();

            // While the counter is hidden, a hit leaves health at 3 and keeps the counter hidden;
            // once it is shown, the next hit takes 3 to 2.
            game.playerCommands.TogglePlayerUILives(false);
            damageable.ReceiveDamage(new DamageData());
            Assert.Equal(3, damageable.healthStat.baseValue);
            Assert.False(game.livesCounter.uiFadeable.isVisible);
            game.playerCommands.TogglePlayerUILives(true);
            damageable.ReceiveDamage(new DamageData());

            Assert.Equal(2, damageable.healthStat.baseValue);
            Assert.True(game.livesCounter.uiFadeable.isVisible);
        }

        [Fact]
        public void TheDifficultyRelayFiresTheEventOfTheLevelJustSet()
        {
            var container = new Zenject.DiContainer();
            var service = new GameObject("Difficulty").AddComponent<DifficultyService>();
            container.Bind<DifficultyService>().FromInstance(service);
            var relayObject = new GameObject("Boss difficulty");
            // The object is inactive while the relay is added and injected, so Unity holds the
            // relay's Awake and OnEnable until activation, after the service is injected.
            relayObject.SetActive(false);
            var relay = relayObject.AddComponent<DifficultyEventRelay>();
            container.InjectGameObject(relayObject);
            relayObject.SetActive(true);
            var fired = new List<string>();
            relay.onEasyMode.AddListener(() => fired.Add("easy"));
            relay.onNormalMode.AddListener(() => fired.Add("normal"));
            relay.onHardMode.AddListener(() => fired.Add("hard"));
            service.onDifficultyChanged.AddListener(relay.RelayEvent);

            // A direct call fires the current level, expected to be normal; each Set call then
            // fires through onDifficultyChanged, giving normal, hard, easy, normal.
            relay.RelayEvent();
            service.SetDifficultyToHard();
            service.SetDifficultyToEasy();
            service.SetDifficultyToNormal();

            Assert.Equal(new[] { "normal", "hard", "easy", "normal" }, fired);
        }
    }
}
