/*
 * Exercises the game-save job end to end. Each test builds the story services, then reads or
 * writes save.me and the idle game's encrypted free.me under the temporary persistent folder set
 * up by StoryTestBase. It then checks the GameSaveData that SaveManager.LoadGameSave hands back,
 * the files on disk and the engine's error log. A readable free.me is always seeded through
 * WriteIdleSave, which encrypts JSON with the key and IV taken from SimpleAESEncryptor. A restart
 * is modelled by EngineHost.Reset followed by a new StoryServices, so only what reached disk
 * survives it.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests.SaveAndLoad
{
    /// <summary>Jobs G: load game save, save game, delete save (save.me and the idle game's free.me).</summary>
    public class GameSaveTests : StoryTestBase
    {
        /// <summary>
        /// Sets three dialogue variables of different Yarn types (bool, string, number) and then
        /// runs the SaveGame command, so one save captures all three for the restart checks.
        /// </summary>
        const string SavingNode = @"
title: Checkpoint
---
<<set $metLumi to true>>
<<set $playerName to ""Sam"">>
<<set $coins to 12>>
<<SaveGame>>
===";

        [Fact]
        public void AFreshGameStartsFromTheDefaultSaveAtTheRequestedStage()
        {
            var game = new StoryServices().Start();

            // With no save.me on disk the result is fresh and takes the requested stage 1 and
            // entry 2, while score and bonus lives start at zero.
            var (save, isFresh) = game.LoadGameSave(newStage: 1, newEntry: 2);

            Assert.True(isFresh);
            // Assert.Same checks that the returned object is the very instance SaveManager keeps
            // as currentGameSave.
            Assert.Same(save, game.saveManager.currentGameSave);
            Assert.Equal((1, 2, 0, 0), (save.stageIndex, save.entryIndex, save.score, save.bonusLives));
            Assert.Equal(("Free1", "FreeMenu1", true, true), (save.states.freeState.currentDialogueNodeName,
                save.states.freeState.menuDialogueNodeName, save.states.freeState.canDrag, save.states.freeState.canOpenMenu));
            Assert.Equal(("GlitchBall", false, false), (save.states.storyState.currentDialogueNodeName,
                save.states.storyState.canDrag, save.states.storyState.canOpenMenu));
            Assert.Equal(("SleepMenu", false, true), (save.states.sleepState.menuDialogueNodeName,
                save.states.sleepState.canDrag, save.states.sleepState.canOpenMenu));
            // The "Score:" prefix comes from the ScoreColon row in the en-us UI texts that
            // StoryServices loads, followed by the score of 0.
            Assert.Equal("Score: 0", game.scoreText.text);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void ASaveCommandWritesTheGameAndALaterStartResumesIt()
        {
            var game = new StoryServices().Start();
            // Loads first so SaveManager has a currentGameSave before the stage data and score are
            // set and the SaveGame command runs.
            game.LoadGameSave();
            game.SetCurrentStage(stageIndex: 4, entryIndex: 2);
            game.score.score = 70;
            game.runner.Add(Program("Checkpoint", SavingNode));
            game.runner.StartDialogue("Checkpoint");

            // No frames are run after StartDialogue, so the file must already hold the save by the
            // time it returns.
            var written = JObject.Parse(File.ReadAllText(saveFile));
            Assert.Equal(4, (int)written["stageIndex"]);
            Assert.Equal(70, (int)written["score"]);
            // The per-session node counts stay out of the written JSON.
            Assert.Null(written["numberOfTimesANodeHasBeenRunThisSession"]);

            EngineHost.Reset();
            game = new StoryServices().Start();
            // newStage 1 has no effect here because a save exists: the result is not fresh and
            // keeps stage 4, entry 2 and score 70 from the file.
            var (save, isFresh) = game.LoadGameSave(newStage: 1);

            Assert.False(isFresh);
            Assert.Equal((4, 2, 70), (save.stageIndex, save.entryIndex, save.score));
            Assert.True(game.variables.GetValue("$metLumi").AsBool);
            Assert.Equal("Sam", game.variables.GetValue("$playerName").AsString);
            // $coins comes back as a Yarn number, so it is compared as 12f.
            Assert.Equal(12f, game.variables.GetValue("$coins").AsNumber);
            Assert.Equal("Score: 70", game.scoreText.text);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void WithIgnoreSaveFileEveryLoadIsAFreshGame()
        {
            File.WriteAllText(saveFile, "{\"stageIndex\":6,\"entryIndex\":1,\"score\":5}");
            var game = new StoryServices();
            // Set before Start so the flag is in place for the first load. The file above with
            // stageIndex 6 and score 5 is then passed over, and the fresh save takes stage 2 with
            // score 0.
            game.saveManager.ignoreSaveFile = true;
            game.Start();

            var (save, isFresh) = game.LoadGameSave(newStage: 2);

            Assert.True(isFresh);
            Assert.Equal((2, 0), (save.stageIndex, save.score));
        }

        [Fact]
        public void ASaveThatReadsAsNothingStopsTheLoadAsCorrupted()
        {
            // The JSON literal null deserializes to no object, which SaveManager reports as
            // corruption instead of starting a fresh game.
            File.WriteAllText(saveFile, "null");
            var game = new StoryServices().Start();

            bool calledBack = false;
            game.saveManager.LoadGameSave((save, fresh) => calledBack = true, 0, 0);
            // Runs five frames with no stop condition, giving any deferred callback its chance;
            // the callback must still not fire.
            EngineHost.Run(5);

            Assert.False(calledBack);
            Assert.Contains(EngineHost.errors, e => e.Contains("Save file is corrupted!"));
        }

        [Fact]
        public void TheIdleGameSaveGrantsItsBonusLivesAndAchievements()
        {
            File.WriteAllText(saveFile, "{\"stageIndex\":6,\"entryIndex\":0,\"bonusLives\":0}");
            // free.me grants two extra lives and asks for the Workaholic achievement. The Steam
            // hooks below make the client report itself running and know that achievement.
            WriteIdleSave(new IdleGameSaveData { extraLives = 2, achievementsToUnlock = new List<string> { "Workaholic" } });
            SteamTestHooks.SetClientRunning(true);
            SteamTestHooks.AddAchievement("Workaholic", "Workaholic!");
            var game = new StoryServices().Start();

            var (save, _) = game.LoadGameSave();

            Assert.Equal(2, save.bonusLives);
            // Maximum lives are the basePlayerLives of 3 set in StoryServices plus the 2 bonus
            // lives: 3 + 2 = 5.
            Assert.Equal(5, game.storyMode.GetMaximumPlayerLives());
            Assert.True(new Steamworks.Data.Achievement("Workaholic").State);
            // Exactly one popup exists under the achievement UI, for the one achievement unlocked.
            Assert.Single(game.achievementUI.GetComponentsInChildren<AchievementUnlockedPopup>());
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void AnIdleSaveThatCannotBeReadIsLoggedAndTheGameStillLoads()
        {
            File.WriteAllText(saveFile, "{\"stageIndex\":6,\"entryIndex\":0,\"bonusLives\":1}");
            Directory.CreateDirectory(Path.GetDirectoryName(idleSavePath));
            // Plain UTF-8 text in place of AES output, so reading free.me fails.
            File.WriteAllBytes(idleSavePath, Encoding.UTF8.GetBytes("not encrypted at all"));
            var game = new StoryServices().Start();

            var (save, isFresh) = game.LoadGameSave();

            Assert.False(isFresh);
            Assert.Equal(1, save.bonusLives);
            // The failed idle read is the only error logged, and bonusLives keeps the 1 from
            // save.me.
            Assert.Single(EngineHost.errors);
        }

        [Fact]
        public void DeletingTheSaveStartsANewGameWithDefaultVariablesAndNoIdleBonus()
        {
            WriteIdleSave(new IdleGameSaveData { extraLives = 2 });
            var game = new StoryServices();
            // Default variables are set before Start so the storage begins with this bool default,
            // which deleting the save is expected to restore.
            game.variables.defaultVariables = new[]
            {
                new Yarn.Unity.InMemoryVariableStorage.DefaultVariable { name = "hasStarAbility", value = "false", type = Yarn.Value.Type.Bool }
            };
            game.Start();
            game.LoadGameSave();
            game.SetCurrentStage(8, 3);
            game.variables.SetValue("$hasStarAbility", true);
            // Writes save.me with stage 8, entry 3 and the changed variable, so the delete below
            // has both save.me and free.me to remove.
            game.saveManager.SaveGame();

            game.saveManager.DeleteGameSaveFile();

            Assert.False(File.Exists(saveFile));
            Assert.False(File.Exists(idleSavePath));
            // The variable is back to its default false and still typed Bool, rather than removed.
            Assert.False(game.variables.GetValue("$hasStarAbility").AsBool);
            Assert.Equal(Yarn.Value.Type.Bool, game.variables.GetValue("$hasStarAbility").type);
            var (save, isFresh) = game.LoadGameSave(newStage: 1);
            Assert.True(isFresh);
            // With free.me gone there is no idle bonus, so bonusLives is 0 where the idle save had
            // granted 2.
            Assert.Equal((1, 0), (save.stageIndex, save.bonusLives));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void DeletingWhenThereIsNoSaveLeavesTheDialogueVariablesAlone()
        {
            var game = new StoryServices().Start();
            game.variables.SetValue("$playerName", "Sam");

            // No save.me exists here, so unlike the test above the delete leaves the variable
            // storage untouched and $playerName keeps "Sam".
            game.saveManager.DeleteGameSaveFile();

            Assert.Equal("Sam", game.variables.GetValue("$playerName").AsString);
            Assert.Empty(EngineHost.errors);
        }

        void WriteIdleSave(IdleGameSaveData data)
        {
            // Any progressData the caller set is replaced by a progression state holding one stage
            // entry before serializing.
            data.progressData = new IdleGameSaveData.ProgressionState();
            data.progressData.stagesData.Add(new IdleGameSaveData.StageProgressionState());
            // Creates the idle game's folder, a sibling of the persistent folder, because
            // StoryTestBase only creates the persistent one.
            Directory.CreateDirectory(Path.GetDirectoryName(idleSavePath));
            File.WriteAllBytes(idleSavePath, EncryptAsTheIdleGame(JsonConvert.SerializeObject(data)));
        }

        /// <summary>The idle game writes free.me encrypted with the key and IV that SimpleAESEncryptor reads it with.</summary>
        static byte[] EncryptAsTheIdleGame(string json)
        {
            // Reads the private static key and IV fields from SimpleAESEncryptor by reflection, so
            // the test encrypts with the same byte arrays the reader uses without repeating them
            // here.
            byte[] Secret(string name) => (byte[])typeof(SimpleAESEncryptor).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Aes.Create uses its default mode and padding (CBC with PKCS7), so the output is
            // whole padded blocks.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Secret("_key"), Secret("_iv")))
            {
                byte[] plain = Encoding.UTF8.GetBytes(json);
                // TransformFinalBlock encrypts the whole payload, padding included, in one call.
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }
    }
}
