/*
 * Checks the game-wide Yarn commands, the commands and functions a stage registers, and the
 * commands aimed at a named object. Game starts the story services, loads a save and turns off
 * waiting for player input. Run then empties the runner, gives it one node built from the body,
 * starts it and runs three frames, which is enough for commands that do not wait. Stage adds a
 * player and spawns a stage to register handlers on. Each test checks the variables, the save
 * file, the dialogue box, the audio and the errors the engine logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests.Dialogue
{
    /// <summary>Jobs I: global Yarn commands, the stage Yarn registry, object-targeted Yarn helpers.</summary>
    public class YarnCommandTests : StoryTestBase
    {
        static StoryServices Game()
        {
            var game = new StoryServices().Start();
            game.LoadGameSave();
            // Without this, lines of dialogue would hold the script and Run's three frames would
            // not reach the commands after them.
            game.router.shouldWaitForInput = false;
            return game;
        }

        static void Run(StoryServices game, string node, string body)
        {
            // Each call starts with an empty runner that holds only the node given.
            game.runner.Clear();
            game.runner.Add(Program(node, $"title: {node}\n---\n{body}\n==="));
            game.runner.StartDialogue(node);
            EngineHost.Run(3);
        }

        /// <summary>
        /// One second of mono sound: 44100 samples at 44100 Hz.
        /// </summary>
        static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

        static Stage Stage(StoryServices game, Action<Stage> build = null)
        {
            game.AddPlayer(3);
            return game.Spawn<Stage>("Stage", build);
        }

        [Fact]
        public void StateNodeCommandsChangeTheSaveInMemoryAndSetBoolWritesIt()
        {
            var game = Game();
            game.SetCurrentStage(4, 0);

            Run(game, "States", "<<SetFreeStateNode Free7>>\n<<SetFreeStateMenuNode FreeMenu3>>\n<<SetStoryStateNode Story2>>\n<<SetSleepStateMenuNode SleepMenu2>>");
            var states = game.saveManager.currentGameSave.states;
            Assert.Equal(("Free7", "FreeMenu3", "Story2", "SleepMenu2"), (states.freeState.currentDialogueNodeName,
                states.freeState.menuDialogueNodeName, states.storyState.currentDialogueNodeName, states.sleepState.menuDialogueNodeName));
            // These node commands change the save only in memory, so no file has been written yet.
            Assert.False(File.Exists(saveFile));

            // SetBool also writes the save, and the written file includes the earlier in-memory
            // node changes.
            Run(game, "Flag", "<<SetBool $sawTheDog true>>");

            Assert.True(game.variables.GetValue("$sawTheDog").AsBool);
            var written = JObject.Parse(File.ReadAllText(saveFile));
            Assert.True((bool)written["boolYarnVariables"]["$sawTheDog"]);
            Assert.Equal("Free7", (string)written["states"]["freeState"]["currentDialogueNodeName"]);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void DialogueBoxCommandsHideShowAndMoveTheBox()
        {
            var game = Game();
            // The box is kept as the commands left it when the node ends.
            game.dialogueUI.hideOnComplete = false;
            var box = game.dialogueUI.dialogueContainer;

            // A time of 0 hides the box at once; moving it to the top puts its anchors and pivot
            // at 1 and its offset at -25.
            Run(game, "Box", "<<HideDialogue 0>>\n<<SetDialoguePositionToTop true>>");
            Assert.Equal(0f, box.canvasGroup.alpha);
            var rect = (RectTransform)game.dialogueUI.transform;
            Assert.Equal((1f, 1f, 1f, -25f), (rect.anchorMin.y, rect.anchorMax.y, rect.pivot.y, rect.anchoredPosition.y));

            Run(game, "Back", "<<ShowDialogue>>\n<<SetDialoguePositionToTop false>>");
            // Showing the box is not instant, so frames run before alpha is checked.
            EngineHost.Run(30);

            Assert.Equal(1f, box.canvasGroup.alpha);
            Assert.Equal((0f, 0f), (rect.pivot.y, rect.anchoredPosition.y));

            // With no time given the box hides over the default 0.3 s.
            Run(game, "Again", "<<HideDialogue>>");
            EngineHost.Run(30);
            Assert.Equal(0f, box.canvasGroup.alpha);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void CharacterCommandsRenameTurnAndFaceTheNamedCharacters()
        {
            var game = Game();
            // Builds a named character with no sprite data, its own direction and animation
            // components, and a given x position.
            DialogueCharacter Character(string name, float x)
            {
                var character = game.Spawn<DialogueCharacter>(name, c =>
                {
                    c.setName = name;
                    c.displayName = name;
                    c.spritesData = new DialogueCharacter.DialogueCharacterData[0];
                    c.directionComponent = c.gameObject.AddComponent<DirectionComponent>();
                    c.characterAnimationSystem = c.gameObject.AddComponent<AnimationSystem>();
                    c.characterAnimationSystem.Set("_spriteRenderers", new[] { c.gameObject.AddComponent<SpriteRenderer>() })
                        .Set("_animator", c.gameObject.AddComponent<Animator>());
                });
                character.transform.position = new Vector3(x, 0f, 0f);
                return character;
            }
            // Lumi, at x 2, is to the left of the Old Man, at x 5.
            var oldMan = Character("Old Man", 5f);
            Character("Lumi", 2f);
            EngineHost.Step();
            var flips = new List<bool>();
            // Mark has no handler, so it reaches onCommand, and each Mark records the Old Man's
            // flipX at that point in the script.
            game.dialogueUI.onCommand.AddListener(_ => flips.Add(oldMan.characterAnimationSystem.spriteRenderers[0].flipX));

            // "Old__Man" resolves to the character "Old Man", and NONE gives him an empty display
            // name, which hides the name box.
            Run(game, "Turn", "<<SetCharacterName Old__Man NONE>>\nOld__Man: Hm\n<<LookAtCharacter Old__Man Lumi>>\n<<Mark>>\n" +
                "<<LookAtCharacter Old__Man Lumi true>>\n<<Mark>>\n<<SetCharacterDirection Old__Man Left>>\n<<LookAtCharacter Old__Man Nobody>>");

            Assert.Equal("", oldMan.displayName);
            Assert.False(game.nameText.transform.parent.gameObject.activeSelf);
            // Looking at Lumi flips him; the same command with true gives the opposite flip.
            Assert.Equal(new[] { true, false }, flips);
            Assert.Equal(Vector2.left, oldMan.directionComponent.direction);
            // An unknown target logs this one error, and it is the only error the test sees.
            Assert.Equal(new[] { "Character to look at is not registered: Nobody" }, EngineHost.errors);
        }

        [Fact]
        public void ABooleanArgumentThatIsNotTrueOrFalseStopsTheScript()
        {
            var game = Game();

            // The parse failure comes out of Run as a FormatException.
            Assert.Throws<FormatException>(() => Run(game, "Bad", "<<SetWaitForPlayerInput perhaps>>"));
        }

        [Fact]
        public void TheQuitCommandQuitsTheGame()
        {
            var game = Game();

            Run(game, "Quit", "<<QuitGame>>");

            Assert.True(EngineHost.quitRequested);
        }

        [Fact]
        public void AStagesCommandsAndFunctionsRunFromItsScriptUntilTheStageIsDestroyed()
        {
            var game = Game();
            var stage = Stage(game);
            var calls = new List<string>();
            Action openDoor = null;
            // A CommandHandler gets the command's words, a plain Action gets none, an
            // Action<Action> gets a callback that holds the script until called, and Twice takes
            // one number.
            stage.AddYarnCommand("Greet", (Yarn.Unity.DialogueRunner.CommandHandler)(p => calls.Add("greet " + string.Join(",", p))));
            stage.AddYarnCommand("Wave", () => calls.Add("wave"));
            stage.AddYarnCommand("WaitForDoor", (Action<Action>)(done => openDoor = done));
            stage.AddYarnFunction("Twice", 1, p => p[0].AsNumber * 2);

            Run(game, "Visit", "<<Greet a b>>\n<<Wave>>\n<<set $n to Twice(21)>>\n<<WaitForDoor>>\n<<set $n to 0>>");
            Assert.Equal(new[] { "greet a,b", "wave" }, calls);
            Assert.Equal(42f, game.variables.GetValue("$n").AsNumber);
            // The script waits at WaitForDoor; calling the callback runs the rest at once, with no
            // frame stepped.
            Assert.True(game.runner.IsDialogueRunning);
            openDoor();
            Assert.Equal(0f, game.variables.GetValue("$n").AsNumber);
            Assert.False(game.runner.IsDialogueRunning);

            // After the stage is destroyed, its command goes to onCommand as unhandled and its
            // function throws InvalidOperationException.
            UnityEngine.Object.Destroy(stage.gameObject);
            EngineHost.Step();
            var unhandled = new List<string>();
            game.dialogueUI.onCommand.AddListener(unhandled.Add);
            Run(game, "After", "<<Wave>>");

            Assert.Equal(new[] { "Wave" }, unhandled);
            Assert.Equal(2, calls.Count);
            Assert.Throws<InvalidOperationException>(() => Run(game, "Gone", "<<set $n to Twice(1)>>"));
        }

        [Fact]
        public void ACoroutineCommandHoldsTheScriptUntilItCallsBack()
        {
            var game = Game();
            var stage = Stage(game);
            IEnumerator Walk(string[] parameters, Action done)
            {
                // Parsing with InvariantCulture reads "0.5" the same on every locale.
                yield return new WaitForSeconds(float.Parse(parameters[0], System.Globalization.CultureInfo.InvariantCulture));
                done();
            }
            stage.AddYarnCommand("Walk", (Func<string[], Action, IEnumerator>)Walk);

            Run(game, "Walk", "<<Walk 0.5>>\n<<set $arrived to true>>");
            Assert.False(game.variables.GetValue("$arrived").AsBool);
            // Thirty frames cover the half-second wait, after which the callback lets the script
            // set $arrived.
            EngineHost.Run(30);

            Assert.True(game.variables.GetValue("$arrived").AsBool);
        }

        [Fact]
        public void AStageCannotRegisterTheSameCommandTwice()
        {
            var game = Game();
            var stage = Stage(game);
            stage.AddYarnCommand("Wave", () => { });

            // Registering a name a second time throws ArgumentException.
            Assert.Throws<ArgumentException>(() => stage.AddYarnCommand("Wave", () => { }));
        }

        [Fact]
        public void ObjectTargetedCommandsPlayMusicSoundAndAnimationOfTheNamedObject()
        {
            var game = Game();
            var bossTheme = Clip("boss theme");
            // Each spawned component answers commands that name its object.
            game.Spawn<ChangeBackgroundMusic>("Boss", m => { m.clip = bossTheme; m.volume = 0.5f; });
            game.Spawn<PlaySoundMonoCommand>("Door", s => s.clip = Clip("creak"));
            var animation = game.Spawn<AnimationSystem>("Sign animation", a => a.Set("_animator", a.gameObject.AddComponent<Animator>()));
            game.Spawn<InvokeSetAnimation>("Sign", s => { s.animationName = "flash"; s.Set("_animationSystem", animation); });

            // SetAnimation plays the component's own "flash", and the word after the name is
            // ignored.
            Run(game, "Show", "<<ChangeMusic Boss>>\n<<PlaySound Door>>\n<<SetAnimation Sign ignored>>");

            Assert.Same(bossTheme, game.audio.currentMusic);
            Assert.True(game.audio.musicPlayer.isPlaying);
            Assert.Equal(0.5f, game.audio.baseMusicVolume);
            Assert.True(game.audio.soundPlayer.isPlaying);
            Assert.Equal("flash", animation.currentAnimation);

            // Fades the base volume to 0.2; after 70 frames it is checked to three decimal places.
            Run(game, "Fade", "<<FadeMusicVolume 0.2 1>>");
            EngineHost.Run(70);
            Assert.Equal(0.2f, game.audio.baseMusicVolume, 3);
            Run(game, "Stop", "<<StopMusic>>");
            Assert.Null(game.audio.currentMusic);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void AStagesMusicCollectionAnswersChangeMusicOnceTheStageIsInitialised()
        {
            var game = Game();
            var battle = Clip("battle");
            var stage = Stage(game, s =>
            {
                var collection = Wiring.Add<YarnMusicCollection>("Music", s.transform);
                var track = Wiring.Add<ChangeBackgroundMusic>("Battle music", collection.transform);
                // The name has spaces and a capital, yet "BATTLE" matches it later, so the lookup
                // ignores case and surrounding spaces.
                track.yarnName = " Battle ";
                track.clip = battle;
            });
            var unhandled = new List<string>();
            game.dialogueUI.onCommand.AddListener(unhandled.Add);
            EngineHost.Step();
            // Before the stage is initialized, nothing handles ChangeMusic, so the whole command
            // reaches onCommand.
            Run(game, "Early", "<<ChangeMusic battle>>");
            Assert.Null(game.audio.currentMusic);
            Assert.Equal(new[] { "ChangeMusic battle" }, unhandled);

            stage.Initialize();
            EngineHost.Step();
            Run(game, "Fight", "<<ChangeMusic BATTLE>>");
            Assert.Same(battle, game.audio.currentMusic);
            // An unknown music name logs an error instead of changing the music.
            Run(game, "Unknown", "<<ChangeMusic waltz>>");

            Assert.Equal(new[] { "No registered music named waltz" }, EngineHost.errors);
        }
    }
}
