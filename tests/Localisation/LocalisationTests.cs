/*
 * Tests the Localization service within StoryServices. It covers which languages remain after
 * initialisation, how SetLanguage updates a dialogue line, LocalizeText labels, hyphenation flags
 * and refresh events, how lookups fall back across languages, and how stage programs add and
 * remove non-dialogue keys. Game builds the services with French added and a UI text table in
 * English and French, lets a test adjust them before Start, and returns the started services. The
 * French Farewell is only spaces, which the fallback test relies on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Example;
using Xunit;

namespace Tests.Localisation
{
    /// <summary>Jobs H: initialise localisation, set language, translate text, per-stage keys.</summary>
    public class LocalisationTests : StoryTestBase
    {
        /// <summary>
        /// configure runs after the defaults are in place but before Start, so a test can add
        /// languages or swap localisation files that initialisation then sees.
        /// </summary>
        static StoryServices Game(Action<StoryServices> configure = null)
        {
            var game = new StoryServices();
            // French is added with hyphenation off. Once French is set this shows as insertHyphens
            // false and breakText true; English gives the reverse.
            game.localization.languages.Add(Language("fr-fr", "Français", hyphenation: false));
            game.uiTexts.localizations = new[]
            {
                Translation("en-us", ("ScoreColon", "Score:"), ("Title", "  Main menu "), ("Farewell", "Bye")),
                Translation("fr-fr", ("ScoreColon", "Score :"), ("Title", "Menu principal"), ("Farewell", "   ")),
            };
            configure?.Invoke(game);
            return game.Start();
        }

        [Fact]
        public void InitialisingDropsDisabledLanguagesAndStartsInEnglish()
        {
            // Disabled German is inserted at index 1, between English and French, and the expected
            // list shows it removed.
            var game = Game(g => g.localization.languages.Insert(1, Language("de-de", enabled: false)));

            Assert.Equal(new[] { "en-us", "fr-fr" }, game.localization.languages.ConvertAll(l => l.languageCode));
            Assert.True(game.localization.isInitialized);
            Assert.Equal("en-us", game.localization.currentLanguage.languageCode);
            // GetTranslation returns the stored value with its spaces; the LocalizeText test below
            // shows the label trimmed.
            Assert.Equal("  Main menu ", game.localization.GetTranslation("Title"));
            Assert.Equal((true, false), (game.hyphenatedText.insertHyphens, game.hyphenatedText.breakText));
            // A dropped language cannot be looked up by code at all.
            Assert.Throws<KeyNotFoundException>(() => game.localization.GetLanguageByCode("de-de"));
        }

        [Fact]
        public void TwoEnabledLanguagesWithTheSameCodeStopTheInitialisation()
        {
            var game = new StoryServices();
            // EN-US clashes with the en-us already present, so codes compare without case; Start
            // throws and initialisation stays unfinished.
            game.localization.languages.Add(Language("EN-US"));

            Assert.Throws<ArgumentException>(() => game.Start());
            Assert.False(game.localization.isInitialized);
        }

        [Fact]
        public void SettingTheLanguageSwitchesTheLineOnScreenAndTheTextWrapping()
        {
            var game = Game();
            var program = Program("Intro", "title: Intro\n---\nHello there\n===",
                new YarnTranslation { languageName = "fr-fr", text = new TextAsset("id,text\nline:Intro-0,Bonjour\n") });
            var starter = game.Spawn<StartDialogue>("Intro", s => { s.yarnProgram = program; s.startNode = "Intro"; });
            game.LoadGameSave();
            var heard = new List<string>();
            game.localization.onLocalizationRefreshLate.AddListener(code => heard.Add("late " + code));
            game.localization.onLocalizationRefreshEarly.AddListener(code => heard.Add("early " + code));
            starter.RunDialogue();
            EngineHost.Run(3);
            Assert.Equal("Hello there", game.lineText.text);

            // The line already on screen is replaced, and Early is heard before Late even though
            // Late's listener was added first.
            game.localization.SetLanguage("fr-fr");

            Assert.Equal("Bonjour", game.lineText.text);
            Assert.Equal((false, true), (game.hyphenatedText.insertHyphens, game.hyphenatedText.breakText));
            Assert.Equal(new[] { "early fr-fr", "late fr-fr" }, heard);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void AnUnknownLanguageCodeFallsBackToEnglish()
        {
            var game = Game();
            game.localization.SetLanguage("fr-fr");
            string heard = null;
            game.localization.onLocalizationRefreshLate.AddListener(code => heard = code);

            // The late refresh reports the resolved en-us, not the code that was asked for.
            game.localization.SetLanguage("xx-xx");

            Assert.Equal("en-us", game.localization.currentLanguage.languageCode);
            Assert.Equal("en-us", heard);
        }

        [Fact]
        public void ALocalisedTextFollowsTheLanguageWhileEnabled()
        {
            var game = Game();
            var text = game.Spawn<LocalizeText>("Title", t => t.key = "Title");
            var label = text.GetComponent<SuperTextMesh>();
            int changes = 0;
            text.onTextChanged.AddListener(() => changes++);
            // The table holds "  Main menu " for English, so the label shows it trimmed.
            Assert.Equal("Main menu", label.text);

            game.localization.SetLanguage("fr-fr");
            Assert.Equal("Menu principal", label.text);

            // While disabled, the label keeps the French text; enabling it and one step refresh
            // it.
            text.enabled = false;
            game.localization.SetLanguage("en-us");
            Assert.Equal("Menu principal", label.text);
            text.enabled = true;
            EngineHost.Step();

            Assert.Equal("Main menu", label.text);
            // Two changes: to French, then back to English on re-enable. The first fill happened
            // before the listener was added.
            Assert.Equal(2, changes);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void ATextEnabledBeforeInitialisationIsFilledWhenEnglishIsSet()
        {
            LocalizeText text = null;
            var game = Game(g =>
            {
                // Added inside configure, so the text is enabled before Start initialises
                // localisation; it is filled when Start sets English.
                text = Wiring.Add<SuperTextMesh>("Title", g.root.transform).gameObject.AddComponent<LocalizeText>();
                text.key = "Title";
            });

            Assert.Equal("Main menu", text.GetComponent<SuperTextMesh>().text);
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void ABlankTranslationFallsBackToEnglishAndAMissingOneToTheFirstLanguage()
        {
            var game = Game(g =>
            {
                g.localization.languages.Insert(0, Language("de-de"));
                var german = YarnProgram.FromSource("German", "");
                german.localizations = new[] { Translation("de-de", ("OnlyHere", "Nur hier"), ("Title", "Hauptmenü")) };
                // Replacing localizationFiles loads both the UI texts and German's table, whose
                // OnlyHere key no other language has.
                g.localization.Set("localizationFiles", new[] { g.uiTexts, german });
            });
            game.localization.SetLanguage("fr-fr");

            // The French Farewell is only spaces, so English "Bye" is returned instead.
            Assert.Equal("Bye", game.localization.GetTranslation("Farewell"));
            // OnlyHere is found in German, the first language after the insert, even though French
            // is set.
            Assert.Equal("Nur hier", game.localization.GetTranslation("OnlyHere"));
            var missing = Assert.Throws<Exception>(() => game.localization.GetTranslation("Nowhere"));
            Assert.Equal("Missing translation for key: Nowhere", missing.Message);
        }

        [Fact]
        public void AStagesNonDialogueKeysLastUntilItsStartDialogueIsDestroyed()
        {
            var game = Game();
            var dialogue = Program("Stage", "title: Stage\n---\nHi\n===");
            var signs = Program("Signs", "", Translation("en-us", ("Sign", "Keep out")));
            var loader = game.Spawn<StartDialogue>("Stage dialogue", s => { s.yarnProgram = dialogue; s.nonDialogueYarnPrograms = new[] { signs }; });
            var sameProgram = game.Spawn<StartDialogue>("Other trigger", s => { s.yarnProgram = dialogue; s.nonDialogueYarnPrograms = new[] { signs }; });

            loader.LoadYarnProgram();
            // The second starter shares the same programs, finds them already loaded and does not
            // load them again, so its haveBeenLoaded stays false.
            sameProgram.LoadYarnProgram();
            Assert.Equal("Keep out", game.localization.GetTranslation("Sign"));
            Assert.False(sameProgram.haveBeenLoaded);
            // Destroying the starter that never loaded leaves the key in place; only destroying
            // the one that loaded removes it.
            UnityEngine.Object.Destroy(sameProgram.gameObject);
            EngineHost.Step();
            Assert.True(game.localization.HasTranslation("Sign"));

            UnityEngine.Object.Destroy(loader.gameObject);
            EngineHost.Step();

            Assert.False(game.localization.HasTranslation("Sign"));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void TwoStageProgramsWithTheSameKeyCannotBothBeLoaded()
        {
            var game = Game();
            var first = game.Spawn<StartDialogue>("First", s =>
            {
                s.yarnProgram = Program("A", "title: A\n---\nA\n===");
                s.nonDialogueYarnPrograms = new[] { Program("SignsA", "", Translation("en-us", ("Sign", "Keep out"))) };
            });
            var second = game.Spawn<StartDialogue>("Second", s =>
            {
                s.yarnProgram = Program("B", "title: B\n---\nB\n===");
                s.nonDialogueYarnPrograms = new[] { Program("SignsB", "", Translation("en-us", ("Sign", "Welcome"))) };
            });
            first.LoadYarnProgram();

            // A second stage program defining Sign throws, and the first program's value is kept.
            Assert.Throws<ArgumentException>(() => second.LoadYarnProgram());
            Assert.Equal("Keep out", game.localization.GetTranslation("Sign"));
        }
    }
}
