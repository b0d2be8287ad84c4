/*
 * Provides the marker shown over a desktop icon. Run plays a charge-up sequence lasting about 5
 * seconds. Appear particles play first, then completion particles and a sound, and then three
 * blinks with a sound each second. The sequence ends by enabling the glitch ball. SetLinePos and
 * SetGlitchBallSize are called for each tile during the digging intro. SelfDestruct hides the line
 * and stops the glitch ball's particles, then waits one second before destroying the marker.
 */
using System.Collections;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// Marker placed over a desktop icon. It highlights the icon, plays its charge-up effects, draws a line to a target position
/// and stops its effects before destroying itself.
/// </summary>

public class FileMarker : MonoBehaviour
{
    [SerializeField] private SpriteRenderer _highlighter; // on/off scaled to fit the window.
    [SerializeField] private ParticleSystem[] particleSystems; // [0] = appear, [1] = complete.

    [SerializeField] private GameObject glitchBall;
    public LineRenderer lineRenderer;
    public ParticleSystem lineSparks;

    [SerializeField] private PlaySoundMonoCommand _iconGathersEnergy, _energyGatheredSFX, _iconBlinkSFX;
    /// <summary>
    /// Reused by every SetLinePos call; the line always starts at the marker's current position.
    /// </summary>
    private Vector3[] _linePositions = new Vector3[2];

    public IEnumerator Run(Vector3 scale)
    {
        const int TimesToBlink = 6;
        _highlighter.transform.localScale = scale;

        _iconGathersEnergy.PlaySound();
        particleSystems[0].Play();

        yield return new WaitForSeconds(1.5f);

        particleSystems[1].Play();
        _energyGatheredSFX.PlaySound();

        yield return new WaitForSeconds(0.5f);

        // Six yoyo legs of 0.5 seconds make three full blinks over 3 seconds, matching the three
        // one-second waits below.
        _highlighter.DOFade(0.5f, 0.5f).SetLoops(TimesToBlink, LoopType.Yoyo).SetLink(_highlighter.gameObject);

        _iconBlinkSFX.PlaySound();

        yield return new WaitForSeconds(1f);

        _iconBlinkSFX.PlaySound();

        yield return new WaitForSeconds(1f);

        _iconBlinkSFX.PlaySound();

        yield return new WaitForSeconds(1f);

        glitchBall.SetActive(true);
    }

    public void SetLinePos(Vector2 pos)
    {
        _linePositions[0] = transform.position;
        _linePositions[1] = pos;

        lineRenderer.SetPositions(_linePositions);
        lineSparks.transform.position = pos;
    }

    public void SetGlitchBallSize(Vector3 scale)
    {
        glitchBall.transform.localScale = scale;
    }

    public void SelfDestruct()
    {
        StartCoroutine(_SelfDestruct());
    }

    private IEnumerator _SelfDestruct()
    {
        lineRenderer.gameObject.SetActive(false);

        foreach (ParticleSystem ps in glitchBall.GetComponentsInChildren<ParticleSystem>())
            ps.Stop();

        // The delay lets the stopped particles finish fading before the object is destroyed.
        yield return new WaitForSeconds(1f);

        Destroy(gameObject);
    }

}
