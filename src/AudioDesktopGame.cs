/*
 * Runs a piano rhythm minigame driven by a MIDI asset. ParseMidi turns channel 1 note on and off
 * events into start times and durations, CreateVisualNotes lays one scaled sprite per note above
 * the piano, and PhaseLoop scrolls them down while comparing the key under the cursor with the
 * current note. Holding the right key during a note spawns energy suborbs, and missing a note's
 * press window raises onHitPlayer with a cooldown. Update samples the mouse button and
 * CheckPianoKeyPress tracks the hovered key, and PhaseLoop reads both. _StartAttack sequences
 * intro, tutorial dialogue, the loop and cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Zenject;

public class AudioDesktopGame : MonoBehaviour
{
    private class NoteInfo
    {
        public int note;
        public float startTimeSeconds;
        public float durationSeconds;
        public bool hasBeenDamaged;
    }
        
    /// <summary>
    /// World units per second of song time, used both to place notes and to scroll them, which
    /// keeps the two aligned.
    /// </summary>
    public float distancePerSecond = 5;
    /// <summary>
    /// Seconds after a note starts before its press is checked for damage.
    /// </summary>
    public float pressTiming = 0.1f;
    /// <summary>
    /// Seconds of lead-in before the first note; it shifts note placement and extends the loop's
    /// end time.
    /// </summary>
    public float songDelay = 0;
    
    /// <summary>
    /// Scales the tempo read from the MIDI file; a larger value shortens every tick and so every
    /// note.
    /// </summary>
    [SerializeField] private float _bpmMultiplier = 1.0f;
    [SerializeField] private Color _halfToneColor = new Color(1, 1, 1);
    private List<NoteInfo> _notes = new List<NoteInfo>();
    /// <summary>
    /// Notes whose NoteOff has not been read yet, keyed by note number, so only one open note per
    /// pitch is allowed.
    /// </summary>
    private Dictionary<int, NoteInfo> _notesBeingRecorded = new Dictionary<int, NoteInfo>();
    
    [SerializeField] private TextAsset _midiAsset;
    [SerializeField] private SpriteRenderer _notePrefab;
    [SerializeField] private Transform _notesRoot;
    [SerializeField] private PianoKey[] _pianoKeys;
    /// <summary>
    /// Reusable buffer for the non-allocating raycast; hits beyond 16 are dropped.
    /// </summary>
    private RaycastHit2D[] _hits = new RaycastHit2D[16];
    private float _bpm;
    /// <summary>
    /// Pooled note sprites, matched to _notes by index.
    /// </summary>
    private List<SpriteRenderer> _noteGOs = new List<SpriteRenderer>();
    [SerializeField] private ParticleSystem _notePlayingParticle;
    [SerializeField] private AudioClip _keySound;

    [SerializeField] private EnergyOrb _energyOrb;
    [SerializeField] private Transform _pianoRoot;
    
    [Header("SFX")]
    [SerializeField] private PlaySoundMonoCommand _energyGainedSFX;
    [SerializeField] private PlaySoundMonoCommand _energyReachedTargetSFX;
    
    private PianoKey _lastPianoKeyUnderCursor;
    private PianoKey _currentlyPlayingPianoKey;

    private float _timeOfLastDamage;
    private float _timeOfLastSuborbSpawn;
    
    [Inject] private Yarn.Unity.DialogueRunner _dialogueRunner;
    [Inject] private PlayerInputController _player;
    [Inject] private AudioManager _audioManager;
    [Inject] private VirtualDesktopManager _virtualDesktopManager;
    private AudioManager.Channel _keyChannel;
    
    public UnityEvent onStart;
    public UnityEvent onFinish;
    public UnityEvent onHitPlayer;
    /// <summary>
    /// Sampled once per frame in Update so both coroutines see the same button state.
    /// </summary>
    private bool _keyIsPressed;

    private void Awake()
    {
        // Starts the piano hidden below view; Intro raises it and Cleanup lowers it back to -8.
        _pianoRoot.transform.position = new Vector3(0, -8 ,_pianoRoot.transform.position.z);   
        _energyOrb.onEnergyReachedTarget.AddListener(() =>
        {
            _energyReachedTargetSFX.PlaySound();
        });
    }

    private void Update()
    {
        _keyIsPressed = Mouse.current.leftButton.isPressed;
    }

    private void ParseMidi()
    {
        _notes.Clear();
        _notesBeingRecorded.Clear();
        
        var midiFile = new MidiParser.MidiFile(_midiAsset.bytes);
        SetBPMFromMidiFile(midiFile);

        int ticksPerQuarterNote = midiFile.TicksPerQuarterNote;
        // Seconds per tick: for 120 BPM and 480 ticks per quarter note, 60/120/480 ≈ 0.00104 s, so
        // tick 960 becomes 1.0 s.
        float timeForOneTick = 60.0f / _bpm / ticksPerQuarterNote;
        foreach (var track in midiFile.Tracks)
        {
            foreach (var trackMidiEvent in track.MidiEvents)
            {
                // Only MIDI channel 1 is read; other channels are ignored.
                if (trackMidiEvent.MidiEventType == MidiParser.MidiEventType.NoteOn && trackMidiEvent.Channel == 1)
                {
                    var newNote = new NoteInfo()
                    {
                        startTimeSeconds = trackMidiEvent.Time * timeForOneTick,
                        note = trackMidiEvent.Note,
                    };
                    // Add throws if the same note starts again before its NoteOff.
                    _notesBeingRecorded.Add(trackMidiEvent.Note, newNote);
                    _notes.Add(newNote);
                }

                if (trackMidiEvent.MidiEventType == MidiParser.MidiEventType.NoteOff && trackMidiEvent.Channel == 1)
                {
                    // The indexer throws if a NoteOff arrives without a matching NoteOn.
                    var noteBeingRecorded = _notesBeingRecorded[trackMidiEvent.Note];
                    noteBeingRecorded.durationSeconds = (trackMidiEvent.Time * timeForOneTick) - noteBeingRecorded.startTimeSeconds;
                    _notesBeingRecorded.Remove(trackMidiEvent.Note);
                }
            }
        }
        _notesBeingRecorded.Clear();
    }
    
    public void StartAttack(FileMarker fileMarker)
    {
        StartCoroutine(_StartAttack(fileMarker));
    }

    private IEnumerator _StartAttack(FileMarker fileMarker)
    {
        onStart.Invoke();

        _timeOfLastSuborbSpawn = 0;
        // This key tracking loop never ends by itself; it stops when the object is deactivated at
        // the end or through ForceStop.
        StartCoroutine(CheckPianoKeyPress());
        
        // Resets the scroll so notes start from their laid-out positions.
        _notesRoot.transform.localPosition = new Vector3(0, 2, _notesRoot.transform.localPosition.z);
        _notesRoot.gameObject.SetActive(true);

        yield return Intro(fileMarker);
        
        _dialogueRunner.StartDialogue("AudioGameTutorial");
        yield return new WaitForSeconds(1.0f);
        
        yield return PhaseLoop();
        
        Cleanup();

        yield return new WaitForSeconds(0.5f);
        
        onFinish.Invoke();
        // Deactivating also stops the coroutines started here, including CheckPianoKeyPress.
        gameObject.SetActive(false);
    }

    private void Cleanup()
    {
        _pianoRoot.DOMoveY(-8, 0.5f).SetEase(Ease.OutCubic).SetLink(_pianoRoot.gameObject);

        foreach (var ren in GetComponentsInChildren<SpriteRenderer>())
        {
            ren.DOFade(0.0f, 0.5f).SetEase(Ease.OutCubic).SetLink(ren.gameObject);
        }
        // Stops a key sound still playing when the loop ended or was forced to stop.
        _keyChannel?.Destroy();
    }

    public void ForceStop()
    {
        // Ends the sequence at any point without raising onFinish, but still fades the sprites and
        // lowers the piano.
        StopAllCoroutines();
        Cleanup();
    }

    private IEnumerator Intro(FileMarker fileMarker)
    {
        // Parsing must come first, because CreateVisualNotes reads _notes.
        ParseMidi();

        CreateVisualNotes();
        
        foreach (var ren in GetComponentsInChildren<SpriteRenderer>())
        {
            ren.DOFade(1.0f, 0.5f).SetEase(Ease.OutCubic).SetLink(ren.gameObject);
        }
       
        
        // The file marker flies into the piano and is destroyed, then the piano rises to the
        // desktop's bottom line.
        yield return fileMarker.transform.DOMove(_pianoRoot.transform.position, 1).SetEase(Ease.OutCubic).SetLink(fileMarker.gameObject).WaitForCompletion();
        fileMarker.SelfDestruct();
        yield return _pianoRoot.DOMoveY(_virtualDesktopManager.pointAboveBottomCollider, 0.5f).SetEase(Ease.OutCubic).SetLink(_pianoRoot.gameObject).WaitForCompletion();
    }

    private IEnumerator PhaseLoop()
    {
        float totalTimePassed = 0.0f;
        // The song ends with the last note in list order; _notes must be non-empty or this index
        // throws.
        float lastNoteTime = _notes[_notes.Count - 1].startTimeSeconds + _notes[_notes.Count - 1].durationSeconds;

        var wait = new WaitForEndOfFrame();
        float initialY = _notesRoot.transform.localPosition.y;
        int currentNoteIndex = 0;
        var currentNote = _notes[currentNoteIndex];

        _timeOfLastDamage = 0;
        // Runs until songDelay plus the end of the last note, measured in accumulated frame time.
        while (totalTimePassed < songDelay + lastNoteTime)
        {
            float compensatedTime = totalTimePassed - songDelay;
            // Press window: for start 2.0, duration 1.0 and pressTiming 0.1 it is [2.1, 2.5)
            // seconds.
            bool shouldPress = compensatedTime >= currentNote.startTimeSeconds + pressTiming && compensatedTime < currentNote.startTimeSeconds + (currentNote.durationSeconds * 0.5f);
            // The note spans the piano for its full length, [2.0, 3.0) in the same example.
            bool noteIsCurrentlyInPianoRange = compensatedTime >= currentNote.startTimeSeconds && compensatedTime < currentNote.startTimeSeconds + (currentNote.durationSeconds);
            bool shouldBeInRange = _lastPianoKeyUnderCursor != null && _lastPianoKeyUnderCursor.noteIndex == currentNote.note;
            
            if (currentNote.hasBeenDamaged == false && shouldPress)
            {
                // A hit needs more than 3 seconds since the previous one, and each note can cause
                // at most one.
                bool timeSinceLastDamageOk = totalTimePassed - _timeOfLastDamage > 3.0f;
                if ((!_keyIsPressed || !shouldBeInRange) && timeSinceLastDamageOk)
                {
                    _timeOfLastDamage = totalTimePassed;
                    currentNote.hasBeenDamaged = true;
                    onHitPlayer.Invoke();
                }
            }

            if (noteIsCurrentlyInPianoRange && _keyIsPressed && shouldBeInRange)
            {
                if (_notePlayingParticle.isPlaying == false)
                {
                    _notePlayingParticle.transform.position = new Vector3(_lastPianoKeyUnderCursor.transform.position.x, _notePlayingParticle.transform.position.y, _notePlayingParticle.transform.position.z);
                    _notePlayingParticle.Play();
                }

                // Holding the correct key spawns suborbs at most every 0.5 seconds.
                if (totalTimePassed - _timeOfLastSuborbSpawn > 0.5f)
                {
                    _timeOfLastSuborbSpawn = totalTimePassed;
                    StartCoroutine(_energyOrb.MoveSuborbsToPlayer());
                    _energyGainedSFX.PlaySound();
                }
            }
            else if (_notePlayingParticle.isPlaying)
            {
                _notePlayingParticle.Stop();
            }

            if (_keyIsPressed && _lastPianoKeyUnderCursor != null)
            {
                // A new looping channel is made only when the hovered key changes, so holding one
                // key keeps a single sound.
                if (_keyChannel == null || _currentlyPlayingPianoKey != _lastPianoKeyUnderCursor)
                {
                    _keyChannel?.Destroy();
                    _keyChannel = _audioManager.CreateNewChannel(_keySound, true, true);
                    var semitoneRatio = Mathf.Pow(2, 1.0f / 12.0f);
                    // Pitch is relative to note 72: note 79 gives 2^(7/12) ≈ 1.50, and note 84
                    // would double it.
                    _keyChannel.audioSource.pitch = Mathf.Pow(semitoneRatio, _lastPianoKeyUnderCursor.noteIndex - 72);
                    _currentlyPlayingPianoKey = _lastPianoKeyUnderCursor;
                }
            }
            else
            {
                if (_keyChannel != null)
                {
                    _keyChannel.Destroy();
                    _keyChannel = null;
                    _currentlyPlayingPianoKey = null;
                }
            }

            // The current note advances only after it fully ends; the last note stays current
            // until the loop exits.
            if (totalTimePassed - songDelay >= currentNote.startTimeSeconds + currentNote.durationSeconds)
            {
                if (currentNoteIndex < _notes.Count - 1)
                {
                    currentNote = _notes[++currentNoteIndex];
                }
            }
            
            // Using the same distancePerSecond as CreateVisualNotes brings a note's start edge to
            // the root's initial height exactly when songDelay plus its start time has passed.
            _notesRoot.transform.localPosition = new Vector3(0, initialY - totalTimePassed * distancePerSecond, _notesRoot.transform.localPosition.z);
            yield return wait;
            // Time is added after the wait, so the first pass runs at zero.
            totalTimePassed += Time.deltaTime;
        }
        
        _notesRoot.gameObject.SetActive(false);
        _notePlayingParticle.Stop();
    }

    private IEnumerator CheckPianoKeyPress()
    {
        while (true)
        {
            // A zero-direction ray acts as a point query at the mouse's world position.
            int hitCount = Physics2D.RaycastNonAlloc(Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue()), Vector2.zero, _hits);
            PianoKey lastKeyHit = null;
            for (int i = 0 ; i < hitCount; i++)
            {
                var hit = _hits[i];
                // The first hit carrying a PianoKey wins; if none does, lastKeyHit ends null.
                lastKeyHit = hit.collider.GetComponent<PianoKey>();
                if (lastKeyHit != null)
                {
                    // The previous key is reset first, so at most one key stays highlighted.
                    if (_lastPianoKeyUnderCursor != null)
                    {
                        _lastPianoKeyUnderCursor.SetAsRegular();
                    }
                    _lastPianoKeyUnderCursor = lastKeyHit;
                    if (_keyIsPressed)
                    {
                        lastKeyHit.SetAsSelected();
                    }
                    else
                    {
                        lastKeyHit.SetAsHover();
                    }
                    break;
                }
            }

            // Leaving all keys clears the highlight and the tracked key, which PhaseLoop then
            // treats as out of range.
            if (lastKeyHit == null && _lastPianoKeyUnderCursor != null)
            {
                _lastPianoKeyUnderCursor.SetAsRegular();
                _lastPianoKeyUnderCursor = null;
            }
            yield return null;
        }
        
    }

    private void CreateVisualNotes()
    {
        // Sprites are instantiated only on the first call and repositioned on later runs.
        if (_noteGOs.Count == 0)
        {
            for (int i = 0; i < _notes.Count; i++)
            {
                _noteGOs.Add(Instantiate(_notePrefab, _notesRoot));
            }
        }
        
        for (int i = 0; i < _notes.Count; i++)
        {
            var note = _notes[i];
            var go = _noteGOs[i];

            float startPos = note.startTimeSeconds * distancePerSecond;
            float endPos = startPos + note.durationSeconds * distancePerSecond;
            // Each sprite is centered on its note: start 2.0, duration 1.0, distancePerSecond 5
            // and songDelay 0 give y 12.5 and height 5.
            go.transform.localPosition = new Vector3(NoteToXPos(note.note), (songDelay * distancePerSecond) + Mathf.Lerp(startPos, endPos, 0.5f), 0);
            go.size = new Vector2(NoteToXSize(note.note), note.durationSeconds * distancePerSecond);
            
            SetNoteColor(go, note.note);
        }
    }

    /// <summary>
    /// Maps the twelve notes 72 to 83 to x positions; any other note throws, so the MIDI notes must
    /// stay in this range.
    /// </summary>
    private float NoteToXPos(int noteNumber)
    {
        switch (noteNumber)
        {
            case 72:
                return -1.5f;
            case 73:
                return -1.25f;
            case 74:
                return -1.0f;
            case 75:
                return -0.75f;
            case 76:
                return -0.5f;
            case 77:
                return 0.0f;
            case 78:
                return 0.25f;
            case 79:
                return 0.5f;
            case 80:
                return 0.75f;
            case 81:
                return 1.0f;
            case 82:
                return 1.25f;
            case 83:
                return 1.5f;
            default:
                throw new Exception("Unhandled note number");
        }
    }

    /// <summary>
    /// Notes 73, 75, 78, 80 and 82 get the narrower width, the same notes SetNoteColor tints.
    /// </summary>
    private float NoteToXSize(int noteNumber)
    {
        switch (noteNumber)
        {
            case 72:
                return 0.5f;
            case 73:
                return 0.35f;
            case 74:
                return 0.5f;
            case 75:
                return 0.35f;
            case 76:
                return 0.5f;
            case 77:
                return 0.5f;
            case 78:
                return 0.35f;
            case 79:
                return 0.5f;
            case 80:
                return 0.35f;
            case 81:
                return 0.5f;
            case 82:
                return 0.35f;
            case 83:
                return 0.5f;
            default:
                throw new Exception("Unhandled note number");
        }
    }

    private void SetNoteColor(SpriteRenderer spriteRenderer, int noteNumber)
    {
        // Only those five notes are recolored; the others keep the prefab color.
        switch (noteNumber)
        {
            case 73:
            case 75:
            case 78:
            case 80:
            case 82:
                spriteRenderer.color = _halfToneColor;
                break;
            case 79: break;
            case 81: break;
        }
    }
    
    /// <summary>
    /// Takes Arg2 of a meta event whose Arg1 is 81; break leaves only the inner loop, so a match in
    /// a later track replaces the value.
    /// </summary>
    private void SetBPMFromMidiFile(MidiParser.MidiFile midiFile)
    {
        foreach (var track in midiFile.Tracks)
        {
            foreach (var midiEvent in track.MidiEvents)
            {
                if (midiEvent.MidiEventType == MidiParser.MidiEventType.MetaEvent && midiEvent.Arg1 == 81)
                {
                    _bpm = midiEvent.Arg2;
                    _bpm *= _bpmMultiplier;
                    break;
                }
            }
        }
    }
}
