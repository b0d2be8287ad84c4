/*
 * Tests the game's Steam achievement store in a StoryServices game whose fake Steam state is set
 * through SteamTestHooks before Start. Achievements are unlocked from a Yarn script command, from
 * AchievementGranter components, from the Stage boss check and straight through the store. Each
 * test reads the result back from Steamworks' Achievement state and from the
 * AchievementUnlockedPopup objects under the game's achievementUI.
 */
using System.IO;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.Achievements
{
    /// <summary>Jobs J: initialise the store, unlock achievements (with the popup), boss master, reset achievements.</summary>
    public class AchievementTests : StoryTestBase
    {
        /// <summary>
        /// Each tuple is an achievement's id, display name and whether it is already earned; the
        /// hooks are set before Start so the store sees the running client and these achievements
        /// when it starts.
        /// </summary>
        static StoryServices SteamGame(params (string id, string name, bool achieved)[] achievements)
        {
            SteamTestHooks.SetClientRunning(true);
            foreach (var a in achievements) SteamTestHooks.AddAchievement(a.id, a.name, a.achieved);
            var game = new StoryServices().Start();
            game.LoadGameSave();
            return game;
        }

        /// <summary>
        /// Only popups that still exist under achievementUI are counted, so a popup drops out of
        /// this array once it has gone.
        /// </summary>
        static AchievementUnlockedPopup[] Popups(StoryServices game) => game.achievementUI.GetComponentsInChildren<AchievementUnlockedPopup>();

        static void RunScript(StoryServices game, string body)
        {
            // Wraps the body in a single Yarn node titled Script, so each test's command runs as
            // that node's only content.
            game.runner.Add(Program("Script", "title: Script\n---\n" + body + "\n==="));
            game.runner.StartDialogue("Script");
        }

        [Fact]
        public void WithoutSteamTheStoreStaysOffOwnsNoDlcAndUnlocksNothing()
        {
            // The client is never marked running, so Steam counts as absent even though an
            // achievement and DLC 1001 are registered.
            SteamTestHooks.AddAchievement("HighStriker", "Strong arm");
            SteamTestHooks.SetDlcInstalled(1001, true);
            var game = new StoryServices().Start();

            game.store.UnlockAchievement("HighStriker");

            Assert.False(game.store.isInitialized);
            Assert.False(game.store.IsDLCEnabled(1001));
            Assert.False(new Achievement("HighStriker").State);
            Assert.Empty(Popups(game));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void WithSteamRunningTheStoreStartsAndReadsTheDlcOwned()
        {
            SteamTestHooks.SetDlcInstalled(1001, true);
            var game = SteamGame();

            Assert.True(game.store.isInitialized);
            Assert.True(game.store.IsDLCEnabled(1001));
            // DLC 1002 was never installed, so only 1001 reads as owned.
            Assert.False(game.store.IsDLCEnabled(1002));
        }

        [Fact]
        public void AScriptUnlocksAnAchievementWithAPopupThatSlidesInStaysAndGoes()
        {
            var game = SteamGame(("HighStriker", "Strong arm", false));
            game.router.shouldWaitForInput = false;

            RunScript(game, "<<UnlockAchievement HighStriker>>");

            Assert.True(new Achievement("HighStriker").State);
            var popup = Assert.Single(Popups(game));
            // The popup's first child is the frame that carries the text and icon and slides into
            // place.
            var frame = (RectTransform)popup.transform.GetChild(0);
            Assert.Equal("Strong arm", frame.GetComponentInChildren<SuperTextMesh>().text);
            Assert.Same(popup.normalIcon, frame.GetComponentInChildren<Image>().sprite);
            // The popup is fully shown by frame 40, still there at frame 340 (40 + 300) and gone
            // by frame 370, so its life ends between those last two counts.
            EngineHost.Run(40);
            Assert.Equal(1f, popup.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(0f, frame.anchoredPosition.y);
            EngineHost.Run(300);
            Assert.Single(Popups(game));
            EngineHost.Run(30);

            Assert.Empty(Popups(game));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void AnAchievementAlreadyEarnedOrNotInSteamShowsNoPopup()
        {
            // Beaten is already earned and NoSuchAchievement is not registered in Steam, so
            // neither call may raise a popup.
            var game = SteamGame(("Beaten", "Beaten", true));

            game.store.UnlockAchievement("Beaten");
            game.store.UnlockAchievement("NoSuchAchievement");

            Assert.Empty(Popups(game));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void ACreepyGranterUnlocksSilentlyAndANormalOneWithThePopup()
        {
            var game = SteamGame(("MurderLumi", "...", false), ("Friends", "Friends", false));
            var creepy = game.Spawn<AchievementGranter>("Creepy", g => { g.achievementID = "MurderLumi"; g.useCreepyAchievement = true; });
            var normal = game.Spawn<AchievementGranter>("Normal", g => g.achievementID = "Friends");

            creepy.GrantAchievement();
            Assert.True(new Achievement("MurderLumi").State);
            // This is checked before the second grant, so the single popup that follows belongs to
            // Friends.
            Assert.Empty(Popups(game));
            normal.GrantAchievement();

            Assert.True(new Achievement("Friends").State);
            Assert.Single(Popups(game));
        }

        /// <summary>
        /// Only the row with health 5 and eligibility unlocks; 4 health, or no eligibility, leaves
        /// the achievement locked.
        /// </summary>
        [Theory]
        [InlineData(5, true, true)]
        [InlineData(4, true, false)]
        [InlineData(5, false, false)]
        public void TheBossMasterAchievementNeedsFullLivesAndEligibility(int health, bool eligible, bool unlocked)
        {
            // The save is written before the game starts so LoadGameSave reads stage 5 with 2
            // bonus lives.
            File.WriteAllText(saveFile, "{\"stageIndex\":5,\"entryIndex\":0,\"bonusLives\":2}");
            var game = SteamGame(("BootyMaster", "Booty master", false));
            game.AddPlayer(health);
            var stage = game.Spawn<Stage>("Stage");
            stage.isEligibleForMasterAchievement = eligible;

            stage.GrantBossMasterAchievementIfEligible("BootyMaster");

            Assert.Equal(unlocked, new Achievement("BootyMaster").State);
        }

        [Fact]
        public void ClearingTheStatsMakesEveryAchievementUnlockableAgain()
        {
            var game = SteamGame(("HighStriker", "Strong arm", true), ("Friends", "Friends", true));

            game.store.ClearAchievementsAndStats();

            Assert.False(new Achievement("HighStriker").State);
            Assert.False(new Achievement("Friends").State);
            game.store.UnlockAchievement("Friends");
            Assert.True(new Achievement("Friends").State);
            // The cleared achievement counts as unearned again, so unlocking it shows a popup once
            // more.
            Assert.Single(Popups(game));
        }
    }
}
