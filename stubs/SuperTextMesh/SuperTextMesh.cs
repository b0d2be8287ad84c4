// Stand-in for Super Text Mesh (a Unity asset): text kept and laid out as a monospace block; reading reveals it letter by letter.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

/// <summary>The text handed to OnPreParse handlers before a rebuild; what they leave in it is what gets drawn.</summary>
public class STMTextContainer
{
    public string text;

    public STMTextContainer(string text) => this.text = text;
}

public class SuperTextMesh : MonoBehaviour
{
    public delegate void OnPreParseAction(STMTextContainer container);

    [SerializeField] string _text = "";

    public Color color = Color.white;
    public float size = 1f;
    public Vector3 baseOffset;
    public float fade;
    public bool insertHyphens;
    public bool breakText;

    /// <summary>With autoRead a rebuild reads the text out, one letter every <see cref="readDelay"/> seconds (unscaled time).</summary>
    public bool autoRead = true;
    public float readDelay;

    /// <summary>Each printed letter (not white space) plays the next of these clips through the source.</summary>
    public AudioSource audioSource;
    public AudioClip[] audioClips = new AudioClip[0];

    public UnityEvent onPrintEvent = new UnityEvent();
    public UnityEvent onCompleteEvent = new UnityEvent();

    public event OnPreParseAction OnPreParse;

    // The layout of the drawn text in local space: a letter is half the size wide, a line the size high.
    public Vector3 finalTopLeftTextBounds;
    public Vector3 finalBottomLeftTextBounds;
    public Vector3 finalBottomRightTextBounds;

    /// <summary>The drawn text's mesh; its bounds are the laid-out text's.</summary>
    [NonSerialized] public Mesh textMesh = new Mesh();

    [NonSerialized] string _drawnText = "";
    [NonSerialized] bool _reading;
    [NonSerialized] int _shown;
    [NonSerialized] float _readTime;

    /// <summary>Setting the text rebuilds.</summary>
    public string text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            Rebuild();
        }
    }

    public string Text { get => text; set => text = value; }

    public bool reading => _reading;

    /// <summary>Parses the text again (after OnPreParse) and, with autoRead, starts reading it out from the first letter.</summary>
    public void Rebuild()
    {
        var container = new STMTextContainer(_text);
        OnPreParse?.Invoke(container);
        _drawnText = StripTags(container.text ?? "");
        Layout();
        _shown = 0;
        _readTime = 0f;
        _reading = autoRead;
        if (!autoRead) _shown = _drawnText.Length;
    }

    /// <summary>Shows the rest of the text at once and ends the reading.</summary>
    public void SkipToEnd()
    {
        if (!_reading) return;
        _shown = _drawnText.Length;
        FinishReading();
    }

    public void ShowAllText() => SkipToEnd();

    void Update()
    {
        if (!_reading) return;
        _readTime += Time.unscaledDeltaTime;
        int due = readDelay > 0f ? Math.Min(_drawnText.Length, (int)(_readTime / readDelay) + 1) : _drawnText.Length;
        while (_shown < due)
        {
            PlayLetterSound(_drawnText[_shown]);
            _shown++;
            onPrintEvent.Invoke();
            if (!_reading) return;
        }
        if (_shown >= _drawnText.Length) FinishReading();
    }

    void PlayLetterSound(char letter)
    {
        if (audioSource == null || audioClips == null || audioClips.Length == 0 || char.IsWhiteSpace(letter)) return;
        AudioClip clip = audioClips[_shown % audioClips.Length];
        if (clip != null) audioSource.PlayOneShot(clip);
    }

    void FinishReading()
    {
        _reading = false;
        onCompleteEvent.Invoke();
    }

    void Layout()
    {
        string[] lines = _drawnText.Split('\n');
        int widest = 0;
        foreach (string line in lines) widest = Math.Max(widest, line.Length);
        float width = widest * size * 0.5f;
        float height = lines.Length * size;
        finalTopLeftTextBounds = baseOffset;
        finalBottomLeftTextBounds = baseOffset + new Vector3(0f, -height, 0f);
        finalBottomRightTextBounds = baseOffset + new Vector3(width, -height, 0f);
        textMesh.vertices = new[] { finalTopLeftTextBounds, finalBottomLeftTextBounds, finalBottomRightTextBounds };
    }

    /// <summary>The text without its rich-text tags (from '&lt;' to the next '&gt;'; a '&lt;' with no '&gt;' after it is drawn).</summary>
    static string StripTags(string raw)
    {
        var drawn = new StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            int close = raw[i] == '<' ? raw.IndexOf('>', i + 1) : -1;
            if (close < 0) drawn.Append(raw[i]);
            else i = close;
        }
        return drawn.ToString();
    }
}
