/*
 * Checks that settings persist through help.me in the temporary persistent folder. Changes made
 * through SettingsManager are written as they happen. A fresh StoryServices reads them back via
 * SaveManager.LoadSettings and applies them to audio, key bindings, localisation and the meta
 * menu. Deleting the file brings the defaults back. Game() adds French after the built-in English
 * entry so that language choice can be exercised.
 */
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests.SaveAndLoad
{
    /// <summary>Jobs G: load / save settings (help.me) and deleting them.</summary>
    public class SettingsSaveTests : StoryTestBase
    {
        static StoryServices Game()
        {
            var game = new StoryServices();
            // Added before Start so LocalizationService sees French at list index 1, after English
            // at 0.
            game.localization.languages.Add(Language("fr-fr", "Français"));
            return game.Start();
        }

        static SaveManager.SettingsSaveData LoadSettings(StoryServices game)
        {
            SaveManager.SettingsSaveData loaded = null;
            game.saveManager.LoadSettings(settings => loaded = settings);
            // Waits up to five frames for the callback; a null result means it never came.
            EngineHost.Run(5, () => loaded != null);
            Assert.NotNull(loaded);
            return loaded;
        }

        [Fact]
        public void SettingsAreSavedAsTheyChangeAndComeBackOnTheNextStart()
        {
            var game = Game();
            var first = LoadSettings(game);
            Assert.Equal((1f, 1f, 0.5f, 0, "en-us"), (first.musicVolume, first.sfxVolume, first.aimSensitivity, first.starAimType, first.languageCode));
            Assert.Equal("en-us", game.localization.currentLanguage.languageCode);

            game.settings.ChangeMusicVolume(0.4f);
            game.settings.ChangeSFXVolume(0.25f);
            game.jumpAction.ApplyBindingOverride(0, "<Keyboard>/w");
            game.settings.SetLanguageByCode("fr-fr");
            // No explicit save call was made, so the setting changes themselves must have written
            // the file.
            Assert.True(File.Exists(settingsFile));

            EngineHost.Reset();
            game = Game();
            int keybindsResets = 0;
            // The listener is hooked up before loading, so the count covers the load that follows.
            game.settings.onKeybindsReset.AddListener(() => keybindsResets++);
            var loaded = LoadSettings(game);

            Assert.Equal((0.4f, 0.25f, "fr-fr"), (loaded.musicVolume, loaded.sfxVolume, loaded.languageCode));
            Assert.Equal((0.4f, 0.25f), (game.audio.musicVolumeMultiplier, game.audio.SFXVolumeMultiplier));
            // The override made on binding 0 before the restart is reapplied from the file.
            Assert.Equal("<Keyboard>/w", game.jumpAction.bindings[0].effectivePath);
            Assert.Equal(1, keybindsResets);
            Assert.Equal("fr-fr", game.localization.currentLanguage.languageCode);
            // fr-fr is second in the languages list, so the dropdown selects index 1 and shows its
            // name.
            Assert.Equal((1, "Français"), (game.languagesDropdown.value, game.languagesDropdown.captionText.text));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void ASavedLanguageNoLongerOfferedFallsBackToEnglish()
        {
            File.WriteAllText(settingsFile, "{\"musicVolume\":1,\"sfxVolume\":1,\"languageCode\":\"ja-jp\"}");
            var game = Game();

            LoadSettings(game);

            Assert.Equal("en-us", game.localization.currentLanguage.languageCode);
            Assert.Equal("English", game.languagesDropdown.captionText.text);
            // This Assert.Contains overload needs a logged error equal to the whole string, not
            // one that merely contains it.
            Assert.Contains("Couldn't find language index", EngineHost.errors);
        }

        [Fact]
        public void DeletedSettingsLoadAsTheDefaults()
        {
            var game = Game();
            LoadSettings(game);
            game.settings.ChangeMusicVolume(0.1f);

            game.saveManager.DeleteSettingsSaveFile();

            Assert.False(File.Exists(settingsFile));
            var loaded = LoadSettings(game);
            // After the delete, the load falls back to the default volume of 1 and applies it to
            // audio, undoing the 0.1 set earlier.
            Assert.Equal(1f, loaded.musicVolume);
            Assert.Equal(1f, game.audio.musicVolumeMultiplier);
        }
    }
}
