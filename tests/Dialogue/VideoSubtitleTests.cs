/*
 * Checks that PlayVideo plays a clip through YarnVideoPlayer with timed, localized subtitles.
 * Setup starts the story services with French added. It spawns the video player with a
 * VideoPlayer, a hidden holder and a subtitle text, wiring them into private fields by name. It
 * binds the player in the container, parses the subtitle keys into localization, and spawns a
 * PlayVideo for a 25 fps clip of the given length. Each test calls PrepareVideo before Play and
 * then runs frames, checking the subtitle text, the holder, the pause state and the callbacks.
 */
using System.Collections.Generic;
using Example;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace Tests.Dialogue
{
    /// <summary>Job I: video with subtitles (PlayVideo → YarnVideoPlayer).</summary>
    public class VideoSubtitleTests : StoryTestBase
    {
        StoryServices _game;
        YarnVideoPlayer _player;
        VideoPlayer _video;
        GameObject _holder;
        SuperTextMesh _subtitles;

        /// <summary>Subtitle timings in the base string table ("start_end:text", seconds.frames at 25 fps), texts per language.</summary>
        static YarnProgram Subtitles() => Program("Memory subtitles", "title: Subs\n---\n1.00_2.05:Hello\n3.00_3.20:Bye\n===",
            Translation("en-us", ("1.00_2.05", "Hello"), ("3.00_3.20", "Bye")),
            Translation("fr-fr", ("1.00_2.05", "Bonjour"), ("3.00_3.20", "Au revoir")));

        /// <summary>
        /// Each test calls this once; it sets all five fields, so they describe the latest setup.
        /// </summary>
        PlayVideo Setup(double length, bool loop)
        {
            _game = new StoryServices();
            _game.localization.languages.Add(Language("fr-fr"));
            _game.Start();
            _player = _game.Spawn<YarnVideoPlayer>("Video player", v =>
            {
                _video = v.gameObject.AddComponent<VideoPlayer>();
                var rect = Wiring.Add<RectTransform>("Video", v.transform);
                _holder = rect.gameObject;
                _subtitles = Wiring.Add<SuperTextMesh>("Subtitles", rect.transform);
                // The holder starts hidden; the tests expect it shown while a video plays and
                // hidden again at the end.
                _holder.SetActive(false);
                v.Set("videoPlayer", _video).Set("holder", _holder).Set("_subtitlesText", _subtitles).Set("videoRectTransform", rect);
            });
            // The player is bound before PlayVideo is spawned.
            _game.container.Bind<YarnVideoPlayer>().FromInstance(_player);
            var subtitles = Subtitles();
            // The keys are parsed before the cutscene exists, so both languages are known when a
            // subtitle is looked up.
            _game.localization.ParseKeys(subtitles);
            return _game.Spawn<PlayVideo>("Memory cutscene", p =>
            {
                // The 25 matches the frame rate that the subtitle timings are written in.
                p.videoClip = new VideoClip("memory", length, 25, 1);
                p.subtitles = subtitles;
                p.loop = loop;
            });
        }

        [Fact]
        public void AVideoPlaysWithItsSubtitlesTimedAndThenCloses()
        {
            var cutscene = Setup(length: 5, loop: false);
            float startedAt = -1, finishedAt = -1;
            var shown = new List<(float, string)>();
            cutscene.PrepareVideo();
            cutscene.Play(() => startedAt = Time.time, () => finishedAt = Time.time);

            // The predicate logs each change of subtitle text with its time since start and stops
            // the run once the finish callback has fired.
            EngineHost.Run(400, () =>
            {
                if (startedAt >= 0 && (shown.Count == 0 || shown[shown.Count - 1].Item2 != _subtitles.text)) shown.Add((Time.time - startedAt, _subtitles.text));
                return finishedAt >= 0;
            });

            Assert.True(finishedAt > 0);
            Assert.InRange(finishedAt - startedAt, 4.9f, 5.05f);
            // The last subtitle ends at 3.20, meaning 3 s plus 20 of 25 frames, which is 3.8 s;
            // that is why the text clears between 3.8 and 3.9 s.
            Assert.Equal(new[] { "", "Hello", "Bye", "" }, shown.ConvertAll(s => s.Item2));
            Assert.InRange(shown[1].Item1, 1f, 1.05f);
            Assert.InRange(shown[2].Item1, 3f, 3.05f);
            Assert.InRange(shown[3].Item1, 3.8f, 3.9f);
            Assert.False(_holder.activeSelf);
            Assert.False(_video.isPlaying);
            // The video's sound goes through the game's sound player.
            Assert.Same(_game.audio.soundPlayer, _video.GetTargetAudioSource(0));
            Assert.Empty(EngineHost.errors);
        }

        [Fact]
        public void TheShownSubtitleFollowsTheLanguageAndTheVideoFollowsThePause()
        {
            var cutscene = Setup(length: 5, loop: false);
            cutscene.PrepareVideo();
            cutscene.Play();
            // By this point "Hello" is showing.
            EngineHost.Run(90);
            Assert.Equal("Hello", _subtitles.text);

            // Switching the language changes the shown line at once, without stepping a frame.
            _game.localization.SetLanguage("fr-fr");
            Assert.Equal("Bonjour", _subtitles.text);
            // The story mode's pause event pauses both the player and the video, and unpause
            // resumes both.
            _game.storyMode.onPause.Invoke();
            Assert.True(_player.isPaused);
            Assert.False(_video.isPlaying);
            _game.storyMode.onUnpause.Invoke();

            Assert.False(_player.isPaused);
            Assert.True(_video.isPlaying);
        }

        [Fact]
        public void ALoopingVideoPlaysUntilItIsStopped()
        {
            // A one-second looping clip is run for 300 frames without its finish callback firing.
            var cutscene = Setup(length: 1, loop: true);
            bool finished = false;
            cutscene.PrepareVideo();
            cutscene.Play(null, () => finished = true);
            EngineHost.Run(300);
            Assert.False(finished);
            Assert.True(_holder.activeSelf);

            // Stopping the video fires the finish callback and hides the holder within two frames.
            cutscene.StopCurrentVideo();
            EngineHost.Run(2);

            Assert.True(finished);
            Assert.False(_holder.activeSelf);
        }
    }
}
