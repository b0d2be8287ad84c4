/*
 * Builds each presentation service directly with Wiring and a fresh DiContainer, with no stage
 * loaded. Each test then steps the engine a set number of frames to check timing. Frame counts
 * bracket the times involved: a 0.5 second fade is unfinished after 29 frames and finished after
 * 31, and a minute of music frames comes to one second of play. The audio tests read private
 * fields by name to reach the channel and images that the components keep.
 */
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Zenject;

/// <summary>The shared presentation services: TimeManager, ScreenEffectsManager and AudioManager
/// with its clients ChangeBackgroundMusic and PlaySoundMonoCommand.</summary>
public class PresentationTests : EngineTestBase
{
    [Fact]
    public void StopsAreCountedAndATimedPauseOnlyRestartsTimeWhenNoStopIsLeft()
    {
        var time = Wiring.Add<TimeManager>("Time");
        bool done = false;
        // The callback of a timed pause runs while an explicit stop is held, yet time stays
        // stopped until two ResumeTime calls.
        time.StopTime();
        time.PauseTimeForDuration(0.2f, () => done = true);
        EngineHost.Run(15);
        Assert.True(done);
        Assert.True(time.isTimeStopped);
        time.ResumeTime();
        time.ResumeTime();
        Assert.False(time.isTimeStopped);

        bool first = false, second = false;
        time.PauseTimeForDuration(0.2f, () => first = true);
        EngineHost.Run(6);
        // A second pause six frames into the first: only the second callback runs, and the time
        // scale ends at 1.
        time.PauseTimeForDuration(0.2f, () => second = true);
        EngineHost.Run(15);
        Assert.Equal((false, true), (first, second));
        Assert.Equal(1f, Time.timeScale);

        time.StopTime();
        // Animating from stopped to 1 over 0.5 seconds reaches 1 within 31 frames.
        time.AnimateTime(1f, 0.5f);
        EngineHost.Run(31);
        Assert.Equal(1f, Time.timeScale, 3);

        int ticks = 0;
        time.AddScaledUpdateCallback(() => ticks++);
        // At half time scale, a scaled callback ticks 5 times in 10 frames.
        Time.timeScale = 0.5f;
        EngineHost.Run(10);
        Assert.Equal(5, ticks);
    }

    [Fact]
    public void FadesFlashesStaticAndFullscreenTextFollowTheirTimesAndTheLanguage()
    {
        // AudioManager is bound first because ScreenEffects plays its sounds through it; two
        // languages let the text follow a language switch.
        var container = new DiContainer();
        container.Bind<AudioManager>().FromInstance(Wiring.Add<AudioManager>("Audio"));
        var localization = PresentationRig.Localization(container,
            ("en-us", "English", PresentationRig.Texts("Chapter", "Chapter {0}\\nThe start", "Words", "one two three four")),
            ("es-es", "Español", PresentationRig.Texts("Chapter", "Capítulo {0}", "Words", "uno dos tres cuatro")));
        var effects = PresentationRig.ScreenEffects(container);
        var fade = (Image)effects.Get("fadeImage");
        var flash = (UIFadeable)effects.Get("flashImage");

        bool faded = false;
        effects.FadeIn(Color.black, 0.5f, 0f, () => faded = true);
        EngineHost.Run(29);
        Assert.False(faded);
        EngineHost.Run(2);
        Assert.True(faded);
        Assert.Equal(1f, fade.color.a);
        // A zero-length fade-out returns no handle and sets transparent white at once.
        Assert.Null(effects.FadeOut(Color.white, 0f));
        Assert.Equal(new Color(1f, 1f, 1f, 0f), fade.color);

        effects.FlashScreen(Color.red, 0.2f);
        Assert.True(flash.gameObject.activeSelf);
        // A 0.2 second flash is hidden again within 15 frames.
        EngineHost.Run(15);
        Assert.False(flash.gameObject.activeSelf);

        effects.ToggleStatic(true);
        // Turning static on twice still leaves a single looping source, and turning it off stops
        // every source.
        effects.ToggleStatic(true);
        Assert.Single(container.Resolve<AudioManager>().GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.loop);
        effects.ToggleStatic(false);
        Assert.DoesNotContain(container.Resolve<AudioManager>().GetComponentsInChildren<AudioSource>(), s => s.isPlaying);

        effects.SetFullscreenText("Chapter", Vector3.zero, 40, 0, "2");
        // The argument fills {0}, and the escaped \n in the table becomes a real newline.
        Assert.Equal("Chapter 2\nThe start", effects.fullscreenText.text);
        localization.SetLanguage("es-es");
        Assert.Equal("Capítulo {0}", effects.fullscreenText.text);

        var words = new System.Collections.Generic.List<int>();
        bool complete = false;
        effects.DramaticText("Words", 1f, Vector3.zero, () => complete = true, words.Add);
        // After 40 frames, three word indices have been reported and the last word is still in a
        // transparent white colour tag; 25 more frames finish it.
        EngineHost.Run(40);
        Assert.Equal(new[] { 0, 1, 2 }, words);
        Assert.Contains("<c=FFFFFF00>cuatro</c>", effects.fullscreenText.text);
        EngineHost.Run(25);
        Assert.True(complete && !effects.isDramaticTextPlaying);
        Assert.Equal(new[] { 0, 1, 2, 3 }, words);
        Assert.Empty(EngineHost.errors);
    }

    static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);

    [Fact]
    public void MusicCrossfadesPlaysItsIntroOnceAndFollowsTheVolumeMultiplier()
    {
        var audio = Wiring.Add<AudioManager>("Audio");
        var container = new DiContainer();
        container.Bind<AudioManager>().FromInstance(audio);
        AudioClip town = Clip("town", 30f), boss = Clip("boss", 30f), intro = Clip("intro", 0.5f);
        var music = Wiring.Add<ChangeBackgroundMusic>("Town music");
        music.clip = town;
        music.volume = 0.8f;
        container.Inject(music);

        // A volume of 0.8 times the multiplier of 0.5 gives 0.4, applied to the playing source at
        // once.
        music.ChangeMusic();
        audio.musicVolumeMultiplier = 0.5f;
        Assert.Equal(0.4f, audio.musicPlayer.volume, 3);
        EngineHost.Run(60);
        music.overrideIfMusicIsAlreadyPlaying = false;
        // With override off, asking for the clip already playing keeps it going, so about one
        // second has played after 60 frames.
        music.ChangeMusic();
        Assert.Equal(1f, audio.currentMusicTime, 1);

        audio.ChangeMusic(boss, 1f, 1f, 5f);
        Assert.Same(boss, audio.musicPlayer.clip);
        Assert.Equal(5f, audio.currentMusicTime);
        // Halfway through the crossfade, boss is at 0.25, half of 1 × 0.5, and town has fallen to
        // about half of 0.4. By 65 frames boss is at 0.5 and town has stopped.
        EngineHost.Run(30);
        Assert.Equal(0.25f, audio.musicPlayer.volume, 2);
        Assert.Contains(audio.GetComponents<AudioSource>(), s => s.isPlaying && s.clip == town && s.volume > 0.15f && s.volume < 0.25f);
        EngineHost.Run(35);
        Assert.Equal(0.5f, audio.musicPlayer.volume, 3);
        Assert.DoesNotContain(audio.GetComponents<AudioSource>(), s => s.isPlaying && s.clip == town);

        // currentMusic reports the looped clip at once, while the player switches to it only after
        // the 0.5 second intro.
        audio.ChangeMusicWithIntro(intro, town, 1f, 0f);
        Assert.Same(town, audio.currentMusic);
        EngineHost.Run(40);
        Assert.Same(town, audio.musicPlayer.clip);
        Assert.True(audio.musicPlayer.isPlaying && audio.musicPlayer.loop);

        // Stopping forgets the current music; resuming with override on starts again from the
        // saved time, past 0.1 seconds.
        music.StopMusicAndRememberTime();
        Assert.Null(audio.currentMusic);
        music.overrideIfMusicIsAlreadyPlaying = true;
        music.ResumeFromSavedMusicTime();
        Assert.True(audio.currentMusicTime > 0.1f);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void ChannelsArePooledPausedUnlessForTheUIAndRescaledByTheSoundVolume()
    {
        var audio = Wiring.Add<AudioManager>("Audio");
        var container = new DiContainer();
        container.Bind<AudioManager>().FromInstance(audio);
        var engine = Wiring.Add<PlaySoundMonoCommand>("Engine hum");
        engine.clip = Clip("hum", 1f);
        container.Inject(engine);

        engine.CreateChannelLooped();
        var first = (AudioManager.Channel)engine.Get("_channel");
        // The channel starts at 0.7, and a sound multiplier of 0.5 rescales it to 0.35 while it
        // plays.
        Assert.Equal(0.7f, first.audioSource.volume, 3);
        audio.SFXVolumeMultiplier = 0.5f;
        Assert.Equal(0.35f, first.audioSource.volume, 3);
        engine.CreateChannel();
        var second = (AudioManager.Channel)engine.Get("_channel");
        // The second channel reuses the pooled AudioSource of the first.
        Assert.Same(first.audioSource, second.audioSource);

        var menuSound = audio.CreateNewChannel(Clip("menu", 1f), isUiSound: true);
        var oneShot = audio.CreateNewChannel(Clip("pop", 0.2f), isPooled: false, destroyAfter: true);
        audio.PauseAllChannels();
        // Pausing all channels spares only the UI sound.
        Assert.Equal((false, true, false), (second.audioSource.isPlaying, menuSound.audioSource.isPlaying, oneShot.audioSource.isPlaying));
        EngineHost.Run(20);
        // A paused one-shot is not destroyed; once resumed, its 0.2 second clip ends and it is
        // destroyed within 20 frames.
        Assert.True(oneShot.audioSource != null);
        audio.UnpauseAllChannels();
        EngineHost.Run(20);
        Assert.True(oneShot.audioSource == null);

        // A 0.5 second fade-out is still playing after 15 frames, and its object is deactivated by
        // 35 frames.
        engine.DestroyChannelFade(0.5f);
        EngineHost.Run(15);
        Assert.True(second.audioSource.isPlaying);
        EngineHost.Run(20);
        Assert.False(second.audioSource.gameObject.activeSelf);
        Assert.Empty(EngineHost.errors);
    }
}
