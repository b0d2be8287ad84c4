/*
 * Plays a video clip with timed, localized subtitles and hides its holder when playback ends.
 * _PlayVideo sends the clip's audio tracks to the shared sound player, fills a subtitle queue from
 * a Yarn string table, starts playback, and waits for the first frame before starting
 * PlaySubtitles. Playback lasts until _isPlaying turns false, either at the loop point of a
 * non-looping clip or through StopCurrentVideo. Then everything is stopped and cleared and
 * onVideoFinished runs. Story pause events pause and resume the player, and a localization refresh
 * re-translates the shown subtitle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Video;
using Zenject;

public class YarnVideoPlayer : MonoBehaviour
{
    [SerializeField] private SuperTextMesh _subtitlesText;

    public bool isPaused { get; private set; }

    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private GameObject holder;
    [SerializeField] private RectTransform videoRectTransform;

    [Inject] private StoryModeManager _storyModeManager;

    [Inject] private LocalizationService _localizationManager;
    [Inject] private AudioManager _audioManager;

    private class SubtitleInfo
    {
        public string text;
        public string lineId;
        public float duration;
    }
    /// <summary>
    /// Entries are in time order, including gap entries with no lineId, and are consumed front to
    /// back by PlaySubtitles.
    /// </summary>
    private Queue<SubtitleInfo> _subtitles = new();
    private SubtitleInfo _currentSubtitle;
    private Coroutine _subtitlesCoroutine;
    private VideoPlayer.EventHandler _loopPointHandler;

    private bool _isPlaying = false;

    private void Start()
    {
        _storyModeManager.onPause.AddListener(() =>
        {
            if (videoPlayer.isPlaying)
            {
                videoPlayer.Pause();
                isPaused = true;
            }
        });

        _storyModeManager.onUnpause.AddListener(() =>
        {
            // Resumes only while a video is still meant to play, so an unpause after teardown does
            // not restart a finished clip.
            if (videoPlayer.clip != null && _isPlaying)
            {
                videoPlayer.Play();
                isPaused = false;
            }
        });

        _localizationManager.onLocalizationRefreshLate.AddListener((string languageCode) =>
        {
            // Skips the refresh when nothing is on screen or no subtitle has been dequeued yet.
            if (!string.IsNullOrEmpty(_subtitlesText.text) && _currentSubtitle != null)
            {
                SetSubtitleText(_currentSubtitle);
            }
        });
    }

    public void PrepareVideo(VideoClip videoClip, Camera camera)
    {
        videoPlayer.clip = videoClip;
        videoPlayer.Prepare();
    }

    public void PlayVideo(YarnProgram subtitlesYarnFile, bool loop, string language, bool unloadAtEnd, Action onVideoStarted = null, Action onVideoFinished = null)
    {
        StartCoroutine(_PlayVideo(subtitlesYarnFile, loop, language, unloadAtEnd, onVideoStarted, onVideoFinished));
    }

    private IEnumerator _PlayVideo(YarnProgram subtitlesYarnFile, bool loop, string language, bool unloadAtEnd, Action onVideoStarted = null, Action onVideoFinished = null)
    {
        _isPlaying = true;
        for (ushort i = 0; i < videoPlayer.audioTrackCount; i++)
        {
            videoPlayer.SetTargetAudioSource(i, _audioManager.soundPlayer);
        }


        // Parsing appends to the queue, which is emptied only during teardown, so it is filled
        // before playback starts.
        if (subtitlesYarnFile != null)
        {
            ParseSubtitlesProgram(subtitlesYarnFile, language);
        }

        holder.gameObject.SetActive(true);
        _subtitlesText.text = "";

        // Removing the previous handler first keeps an older call's handler, with its captured
        // loop flag, from also firing.
        videoPlayer.loopPointReached -= _loopPointHandler;
        _loopPointHandler = (VideoPlayer vp) =>
        {
            if (!loop)
            {
                _isPlaying = false;
            }
        };
        videoPlayer.loopPointReached += _loopPointHandler;

        videoPlayer.isLooping = loop;
        videoPlayer.Play();

        // Waiting for the first decoded frame makes onVideoStarted and the subtitle clock start
        // when the picture actually appears, not when Play was called.
        while (videoPlayer.frame < 1)
        {
            yield return null;
        }

        onVideoStarted?.Invoke();
        if (_subtitlesCoroutine != null) StopCoroutine(_subtitlesCoroutine);
        _subtitlesCoroutine = StartCoroutine(PlaySubtitles());

        // A looping clip never clears _isPlaying itself, so it runs until StopCurrentVideo is
        // called.
        while (_isPlaying)
        {
            yield return null;
        }

        holder.gameObject.SetActive(false);
        videoPlayer.Stop();
        if (_subtitlesCoroutine != null) StopCoroutine(_subtitlesCoroutine);
        _subtitlesCoroutine = null;
        _subtitles.Clear();
        _currentSubtitle = null;
        _subtitlesText.text = "";
        isPaused = false;
        onVideoFinished?.Invoke();
    }

    public void StopCurrentVideo()
    {
        _isPlaying = false;
    }

    private IEnumerator PlaySubtitles()
    {
        while (_subtitles.Count > 0)
        {
            _currentSubtitle = _subtitles.Dequeue();
            SetSubtitleText(_currentSubtitle);
            yield return new WaitForSeconds(_currentSubtitle.duration);
        }

        _subtitlesText.text = "";
    }

    private void SetSubtitleText(SubtitleInfo subtitle)
    {
        // Gap entries have no lineId and leave the text untouched. The translation key is the
        // timestamp prefix of the row's text, not the id column.
        if (!string.IsNullOrEmpty(subtitle.lineId))
        {
            _subtitlesText.text = _localizationManager.GetTranslation(subtitle.lineId, false);
        }
    }

    public void ParseSubtitlesProgram(YarnProgram yarnScript, string language)
    {
        TextAsset languageCSV = new TextAsset();
        if (yarnScript.localizations != null && yarnScript.localizations.Length != 0)
        {
            // Uses the localization whose languageName matches, falling back to the base string
            // table when none matches or its text is empty.
            languageCSV = Array.Find(yarnScript.localizations, element => element.languageName == language)?.text;
        }
        if (languageCSV == null || string.IsNullOrEmpty(languageCSV.text))
        {
            languageCSV = yarnScript.baseLocalisationStringTable;
        }
        var config = new CsvHelper.Configuration.Configuration(CultureInfo.InvariantCulture);
        using (var reader = new StringReader(languageCSV.text))
        using (var csv = new CsvReader(reader, config))
        {
            // Reading the first row as a header lets GetField look up columns by name.
            csv.Read();
            csv.ReadHeader();

            // Counts the seconds already covered by queued entries, so the gap before each
            // subtitle can be measured.
            float subtitlesPosition = 0;
            while (csv.Read())
            {
                var id = csv.GetField("id");
                var text = csv.GetField("text");

                // Text is expected as "start_end:subtitle". For example, "1.12_3.00:Hi" gives a
                // start of 1.48 s and an end of 3.0 s. If nothing was queued before it, a 1.48 s
                // gap entry comes first, followed by a 1.52 s subtitle.
                var separatorIndex = text.IndexOf(":");
                var subtitleInfo = text.Substring(0, separatorIndex);
                var subtitleInfos = subtitleInfo.Split('_');
                var subtitleText = text.Substring(separatorIndex + 1);


                var startOfSubtitle = AdobePremiereTimestampToSeconds(subtitleInfos[0]);
                var endOfSubtitle = AdobePremiereTimestampToSeconds(subtitleInfos[1]);

                float spaceBetweenSubtitles = startOfSubtitle - subtitlesPosition;

                // Back-to-back or overlapping subtitles give a zero or negative gap, so no empty
                // entry is added.
                if (spaceBetweenSubtitles > 0)
                {
                    SubtitleInfo empty = new()
                    {
                        duration = spaceBetweenSubtitles,
                    };
                    _subtitles.Enqueue(empty);
                    subtitlesPosition += spaceBetweenSubtitles;
                }

                var durationOfSubtitles = endOfSubtitle - startOfSubtitle;

                SubtitleInfo subtitle = new()
                {
                    text = subtitleText,
                    duration = durationOfSubtitles,
                    lineId = subtitleInfo,
                };
                _subtitles.Enqueue(subtitle);

                subtitlesPosition += durationOfSubtitles;
            }
        }

    }

    /// <summary>
    /// Reads "seconds.frames" at 25 frames per second, so "2.10" is 2 + 10/25 = 2.4 seconds.
    /// </summary>
    private float AdobePremiereTimestampToSeconds(string timestamp)
    {
        var split = timestamp.Split('.');
        return float.Parse(split[0]) + (float.Parse(split[1]) / 25);
    }
}
