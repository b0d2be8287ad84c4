/*
 * Tests how the game's dialogue UI presents a Yarn node: lines shown one at a time, the typing
 * reveal, the input lock, speaker prefixes with names, portraits and voices, the option menu and
 * the speech bubble. Each fact builds new story services through Game, which starts them, loads a
 * save and routes an Enter action to the router's HandleInput. Most facts then make a
 * StartDialogue for a node compiled from inline source. Press fires that action down and up and
 * runs frames, so assertions read the text components after the UI has reacted. EngineHost.errors
 * collects logged errors, which each fact expects to be empty or to hold a known message.
 */
using System;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests.Dialogue
{
    /// <summary>Jobs I: run a dialogue node; present lines and options (big box and speech bubble).</summary>
    public class DialoguePresentationTests : StoryTestBase
    {
        /// <summary>
        /// Only its started event is used: Game subscribes the router's HandleInput to it.
        /// </summary>
        readonly InputAction _submit = new InputAction("Submit", InputActionType.Button, "<Keyboard>/enter");

        /// <summary>The story services with a save loaded and the dialogue input action wired to the router, as the scene wires it.</summary>
        StoryServices Game(Action<StoryServices> configure = null)
        {
            var game = new StoryServices();
            // configure runs before Start, so settings such as the UI text translations in the
            // speaker test are in place before the services start.
            configure?.Invoke(game);
            game.Start();
            game.LoadGameSave();
            _submit.started += game.router.HandleInput;
            _submit.Enable();
            return game;
        }

        /// <summary>
        /// A full press: value 1 for one frame, then 0, then two more frames so the UI has shown
        /// whatever the press led to.
        /// </summary>
        void Press()
        {
            _submit.Trigger(1f);
            EngineHost.Step();
            _submit.Trigger(0f);
            EngineHost.Run(2);
        }

        /// <summary>
        /// The starter object and the program are both named after the node, and the dialogue
        /// starts at that node.
        /// </summary>
        static StartDialogue Starter(StoryServices game, string source, string node) =>
            game.Spawn<StartDialogue>(node, s => { s.yarnProgram = Program(node, source); s.startNode = node; });

        /// <summary>
        /// A blank texture of the given size with its pivot at the corner; the speaker test checks
        /// that the portrait takes this width and height.
        /// </summary>
        static Sprite Sprite(int width, int height) => UnityEngine.Sprite.Create(new Texture2D(width, height), new Rect(0, 0, width, height), Vector2.zero);

        [Fact]
        public void ANodesLinesShowOneAtATimeUntilThePlayerContinuesAndTheDialogueCompletesOnce()
        {
            var game = Game();
            var starter = Starter(game, "title: Intro\n---\nFirst line.\nSecond line\n===", "Intro");
            int started = 0, completed = 0;
            starter.onDialogueStarted.AddListener(() => started++);
            starter.onDialogueComplete.AddListener(() => completed++);

            starter.RunDialogue();
            // Sixty frames let the first line finish typing before it is checked.
            EngineHost.Run(60);

            // The source reads "First line." but the single closing stop is dropped.
            Assert.Equal("First line", game.lineText.text);
            Assert.True(game.router.isVisible);
            Assert.True(game.dialogueUI.dialogueContainer.isVisible);
            Press();
            Assert.Equal("Second line", game.lineText.text);
            Press();

            // Two lines and two presses still start and complete the dialogue exactly once each.
            Assert.Equal((1, 1), (started, completed));
            Assert.False(game.router.isVisible);
            Assert.False(game.dialogueUI.dialogueContainer.isVisible);
            Assert.False(game.runner.IsDialogueRunning);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void WhileTheTextIsStillTypingTheFirstPressOnlyRevealsIt()
        {
            var game = Game();
            // A delay of 0.1 per character keeps the line typing when the first press comes.
            game.lineText.readDelay = 0.1f;
            Starter(game, "title: Slow\n---\nA long line to read\nNext\n===", "Slow").RunDialogue();
            EngineHost.Step();

            Press();
            Assert.False(game.lineText.reading);
            Assert.Equal("A long line to read", game.lineText.text);
            // The reveal ends the typing, but the UI still waits on this line, so only the second
            // press moves on.
            Assert.True(game.dialogueUI.isReading);
            Press();

            Assert.Equal("Next", game.lineText.text);
        }

        [Fact]
        public void WithDialogueInputOffPressesDoNotAdvance()
        {
            var game = Game();
            // The command turns input off before the first line is shown.
            Starter(game, "title: Locked\n---\n<<EnableDialogueInput false>>\nListen\nLater\n===", "Locked").RunDialogue();
            EngineHost.Step();

            Press();
            Assert.Equal("Listen", game.lineText.text);
            // Turning input back on directly lets the very next press advance.
            game.router.enableDialogueInput = true;
            Press();

            Assert.Equal("Later", game.lineText.text);
        }

        [Fact]
        public void ASpeakersLineShowsTheirTranslatedNamePortraitAndVoice()
        {
            var voice = AudioClip.Create("voice", 100, 1, 1000, false);
            var happyVoice = AudioClip.Create("happy voice", 100, 1, 1000, false);
            var happy = Sprite(64, 32);
            var nose = Sprite(8, 8);
            // The translation maps the key Old__Man to the displayed name.
            var game = Game(g => g.uiTexts.localizations = new[] { Translation("en-us", ("ScoreColon", "Score:"), ("Old__Man", "The old man")) });
            // With the clown nose allowed, the portrait's overlay sprite shows as its first child.
            game.dialogueUI.allowClownNose = true;
            game.Spawn<DialogueCharacter>("Old man", c =>
            {
                c.setName = "Old Man";
                c.displayName = "Old Man";
                c.talkSound = voice;
                c.spritesData = new[] { new DialogueCharacter.DialogueCharacterData { name = "Happy", portraitSprite = happy, overlaySprite = nose, talkSound = happyVoice } };
            });
            EngineHost.Step();

            // Four cases in order: speaker with a portrait, speaker without one, no prefix, and a
            // prefix naming no character.
            Starter(game, "title: Talk\n---\nOld__Man_happy: Evening.\nOld__Man: Still here\nThe wind blows\nNote: no one\n===", "Talk").RunDialogue();
            EngineHost.Step();

            Assert.Equal(("The old man", "Evening"), (game.nameText.text, game.lineText.text));
            Assert.True(game.nameText.transform.parent.gameObject.activeSelf);
            Assert.Same(happy, game.portrait.sprite);
            Assert.Equal(new Vector2(64f, 32f), game.portrait.rectTransform.sizeDelta);
            Assert.True(game.portrait.transform.GetChild(0).gameObject.activeSelf);
            // The portrait's own talk sound is used ahead of the character's.
            Assert.Same(happyVoice, game.lineText.audioClips[0]);
            Press();
            // Without a portrait name the character's voice is used and the last portrait stays.
            Assert.Same(voice, game.lineText.audioClips[0]);
            Assert.Same(happy, game.portrait.sprite);
            Press();

            Assert.Equal("The wind blows", game.lineText.text);
            Assert.False(game.nameText.transform.parent.gameObject.activeSelf);
            Assert.False(game.portrait.gameObject.activeSelf);
            Assert.Null(game.lineText.audioClips[0]);
            // A prefix that names no character is logged, and the whole line is shown as plain text.
            Press();
            Assert.Equal("Note: no one", game.lineText.text);
            Assert.Single(EngineHost.errors);
        }

        /// <summary>
        /// A prefix is Name_portrait.animation_image followed by a colon. A double underscore
        /// becomes a space, and the animation defaults to the portrait. Only the first colon
        /// splits, so "Hi: there" stays whole; a third dot part such as loud leaves the image null.
        /// No space is needed after the colon.
        /// </summary>
        [Theory]
        [InlineData("Bob__Lee_happy.wave_map: Hi: there", "Bob Lee", "happy", "wave", "map", "Hi: there")]
        [InlineData("Lumi_sad.cry.loud: Oh", "Lumi", "sad", "cry", null, "Oh")]
        [InlineData("Lumi_sad:Oh", "Lumi", "sad", "sad", null, "Oh")]
        [InlineData("Lumi: Hey", "Lumi", null, null, null, "Hey")]
        [InlineData("No speaker here", null, null, null, null, "No speaker here")]
        public void ALinesPrefixNamesTheSpeakerPortraitAnimationAndImage(string line, string key, string portrait, string animation, string image, string text)
        {
            var tokens = new GameObject("UI").AddComponent<DialogueUI>().TokenizeText(line);

            Assert.Equal((key, portrait, animation, image, text),
                (tokens.characterNameKey, tokens.portraitName, tokens.animationName, tokens.supplementaryImageName, tokens.text));
        }

        [Fact]
        public void ALinesSingleClosingStopIsDroppedAndAppendModeBuildsOnTheLinesBefore()
        {
            var game = Game();
            var shown = new System.Collections.Generic.List<string>();
            game.dialogueUI.onLineStart.AddListener(() => shown.Add(game.lineText.text));
            // With waiting off, the lines advance by themselves within ten frames. An ellipsis is
            // kept, but a single 。 or dot is dropped. In append mode the escaped \n becomes a
            // newline added after the previous "Done".
            Starter(game, "title: Dots\n---\n<<SetWaitForPlayerInput false>>\nWait...\nはい。\nDone.\n<<SetWaitForPlayerInput true>>\n<<AppendDialogue true>>\n\\nthen it ended.\n===", "Dots").RunDialogue();
            EngineHost.Run(10);

            Assert.Equal(new[] { "Wait...", "はい", "Done", "Done\nthen it ended" }, shown);
            Assert.Equal("Done\nthen it ended", game.lineText.text);
        }

        [Fact]
        public void OptionsAreListedInTheMenuAndThePickIsHandedBack()
        {
            var game = Game();
            // The program gives the option lines the IDs line:Choices-0 and -1, which the
            // hand-built option set refers to.
            game.runner.Add(Program("Choices", "title: Choices\n---\nStay\nLeave\n==="));
            int picked = -1;
            var options = new Yarn.OptionSet
            {
                Options = new[] { new Yarn.OptionSet.Option { Line = new Yarn.Line { ID = "line:Choices-0" } }, new Yarn.OptionSet.Option { Line = new Yarn.Line { ID = "line:Choices-1" } } }
            };
            int optionsEnded = 0;
            game.dialogueUI.onOptionsEnd.AddListener(() => optionsEnded++);

            // The runner serves as the localisation provider that turns the option IDs into text.
            game.router.RunOptions(options, game.runner, index => picked = index);
            EngineHost.Step();
            Assert.False(game.lineText.gameObject.activeSelf);
            // The menu has three slots; only as many as there are options are shown.
            Assert.Equal(new[] { true, true, false }, Array.ConvertAll(game.dialogueUI.options, o => o.gameObject.activeSelf));
            Assert.Equal("> Leave", game.dialogueUI.options[1].GetComponent<SuperTextMesh>().text);
            // Pressing Enter does not choose an option; only SelectOption does.
            Press();
            Assert.Equal(-1, picked);

            game.router.SelectOption(1);
            EngineHost.Step();

            Assert.Equal(1, picked);
            Assert.Equal(1, optionsEnded);
            Assert.False(game.dialogueUI.optionsMenu.gameObject.activeSelf);
            // After the menu closes, a second pick is not handed back and logs an error.
            game.router.SelectOption(0);
            Assert.Equal(1, picked);
            Assert.Contains("An option was selected, but the dialogue UI was not expecting it.", EngineHost.errors);
        }

        [Fact]
        public void TheBubbleFollowsTheSpeakerSizesToTheTextAndContinuesOnAClick()
        {
            var game = Game();
            // The bubble's button is wired to MarkLineComplete here, as the scene wires it.
            game.bubbleBody.GetComponent<Button>().onClick.AddListener(game.bubble.MarkLineComplete);
            // The object is found by the name given in the UseBubbleDialogueBox command, and the
            // bubble follows its position.
            var lumi = new GameObject("Lumi");
            lumi.transform.position = new Vector3(2f, 1f, 0f);
            Starter(game, "title: Bubble\n---\n<<UseBubbleDialogueBox true Lumi>>\nHi\nBye\n===", "Bubble").RunDialogue();
            EngineHost.Run(2);

            Assert.True(game.router.useSmallDialogueUI);
            Assert.Equal("Hi", game.bubbleText.text);
            Assert.True(game.continueMarker.gameObject.activeSelf);
            // The body is the text's size plus a padding of 30 by 40.
            Assert.Equal(new Vector2(1f + 30f, 1f + 40f), game.bubbleBody.sizeDelta);
            Assert.Equal(new Vector2(1176f, 648f), ((RectTransform)game.bubble.transform).anchoredPosition);
            lumi.transform.position = new Vector3(100f, 1f, 0f);
            EngineHost.Step();
            // A speaker far to the right puts the bubble at 1920 minus 300.
            Assert.Equal(1920f - 300f, ((RectTransform)game.bubble.transform).anchoredPosition.x);
            // The keyboard press leaves the bubble's line in place; the click continues it.
            Press();
            Assert.Equal("Hi", game.bubbleText.text);

            game.bubbleBody.GetComponent<Button>().onClick.Invoke();
            EngineHost.Run(2);

            Assert.Equal("Bye", game.bubbleText.text);
            Assert.Equal(new Vector2(1.5f + 30f, 1f + 40f), game.bubbleBody.sizeDelta);
            Assert.Empty(EngineHost.errors);
        }
    }
}
