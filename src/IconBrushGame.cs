/*
 * Runs a three-round minigame in which a brush chases the mouse cursor and paints a trail the
 * cursor must avoid or cut. StartAttack launches one coroutine that plays the intro, starts a
 * separate cursor-collision loop, then alternates attack rounds with palette refill animations.
 * Each round appends a flag to a shared list, and the collision loop clears that flag to end the
 * round. Speed changes run as DOTween tweens on a shared field that the attack loop reads every
 * frame. ForceStop and the end of the sequence both fade the trails and brush.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Yarn.Unity;
using Zenject;

public class IconBrushGame : MonoBehaviour
{
    [Header("Components")]
    [SerializeField]
    GameObject _brush;
    [SerializeField]
    LineRenderer[] _brushTrails;
    [SerializeField]
    EdgeCollider2D[] _brushColliders;
    [SerializeField]
    SpriteRenderer _palette;
    [SerializeField]
    SpriteRenderer[] _paletteColors;
    [SerializeField]
    GameObject _glitchExplosion;
    [SerializeField]
    GameObject _cursorHitEffect;

    [Header("SFX")]
    [SerializeField]
    PlaySoundMonoCommand _glitchExplosionSFX;
    [SerializeField]
    PlaySoundMonoCommand _vibrateSFX;
    [SerializeField]
    PlaySoundMonoCommand _splitSFX;
    [SerializeField]
    PlaySoundMonoCommand _brushRefilSFX;

    [Header("Settings")]
    public float minimumBrushSpeed = 0.025f;
    public float maximumBrushSpeed = 1;
    public float brushSpeedupTime = 3;
    public float minimumBrushVertexDistance = 0.1f;

    public UnityEvent onStart;
    public UnityEvent onFinish;
    public UnityEvent onHit;

    [Inject]
    DialogueRunner _dialogueRunner;

    float _currentBrushSpeed;
    Vector2 _previousMousePos;
    List<bool> _brushCoroutineFlags;

    /// <summary>
    /// The FileMarker is moved to the origin and self-destructed during the intro, so it should not
    /// be reused afterwards.
    /// </summary>
    public void StartAttack(FileMarker fileMarker)
    {
        StartCoroutine(_StartAttack(fileMarker));
    }

    /// <summary>
    /// The rounds run strictly in trail order 0, 1, 2, so each round's flag index in
    /// _brushCoroutineFlags equals its trail index. CheckCursorCollision relies on that match when
    /// it clears a flag.
    /// </summary>
    IEnumerator _StartAttack(FileMarker fileMarker)
    {
        onStart.Invoke();
        ResetVars();

        _brushCoroutineFlags = new List<bool>();
        
        yield return Intro(fileMarker);
        yield return MoveBrushToPositionAwayFromCursor();

        _dialogueRunner.StartDialogue("BrushGameTutorial");
        yield return new WaitForSeconds(2);
        // Started once and never stopped by the sequence itself; only StopAllCoroutines ends it.
        StartCoroutine(CheckCursorCollision());

        // The first round allows up to 512 fixed trail segments, and the later rounds allow 256.
        // Palette colour 0 is consumed in the intro, and colours 1 and 2 after the first two
        // rounds.
        yield return AttackLoop(_brushTrails[0], _brushColliders[0], 512, 2);
        yield return PlayBrushRefillAnimation(_paletteColors[1]);
        yield return MoveBrushToPositionAwayFromCursor();

        yield return AttackLoop(_brushTrails[1], _brushColliders[1], 256, 1);
        yield return PlayBrushRefillAnimation(_paletteColors[2]);
        yield return MoveBrushToPositionAwayFromCursor();

        yield return AttackLoop(_brushTrails[2], _brushColliders[2], 256, 0);
        Cleanup();
        
        onFinish.Invoke();
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Restores every visual to its pre-intro state so the game can be started again after a
    /// previous run.
    /// </summary>
    void ResetVars()
    {
        foreach (SpriteRenderer spriteRenderer in _paletteColors)
        {
            spriteRenderer.transform.localScale = new Vector3(0.5f, 0.5f, 1);
            // The three-argument Color constructor sets alpha to 1, which undoes the fade-outs
            // from a previous run while keeping the tint.
            spriteRenderer.color = new Color(spriteRenderer.color.r, spriteRenderer.color.g, spriteRenderer.color.b);
        }
        
        for (int i = 0; i < _brushTrails.Length; i++)
        {
            var trail = _brushTrails[i];
            trail.GetComponent<Collider2D>().enabled = true;
            // Each trail gets its own material copy, so the colour and alpha changes below affect
            // only this trail and never the shared asset.
            trail.sharedMaterial = new Material(trail.sharedMaterial);
            trail.sharedMaterial.color = new Color(trail.sharedMaterial.color.r, trail.sharedMaterial.color.g, trail.sharedMaterial.color.b, 1);
            trail.gameObject.SetActive(false);
        }
        
        _brush.GetComponent<SpriteRenderer>().color = Color.white;
        _brush.SetActive(false);
        _brush.transform.localPosition = new Vector3(0, 0, -2f);
        _brush.GetComponent<Vibrator>().enabled = true;
        
        _palette.gameObject.SetActive(false);
        _palette.color = Color.white;
        _palette.transform.localPosition = new Vector3(0, 0, _palette.transform.localPosition.z);
        _palette.GetComponent<Vibrator>().enabled = true;
    }

    /// <summary>
    /// Disables trail colliders so the cursor can no longer hit them. It collapses each line to one
    /// position and fades trails and brush out over 0.5 s.
    /// </summary>
    void Cleanup()
    {
        for (int index = 0; index < _brushTrails.Length; index++)
        {
            LineRenderer trail = _brushTrails[index];
            trail.GetComponent<Collider2D>().enabled = false;
            trail.sharedMaterial = new Material(trail.sharedMaterial);
            trail.positionCount = 1;
            DOTween.ToAlpha(() => trail.sharedMaterial.color, value => trail.sharedMaterial.color = value, 0, 0.5f)
                .SetEase(Ease.InOutSine).SetLink(trail.gameObject);
        }

        _brush.GetComponent<SpriteRenderer>().DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetLink(_brush.gameObject);
        _glitchExplosion.SetActive(false);
    }

    public void ForceStop()
    {
        StopAllCoroutines();
        Cleanup();
    }

    /// <summary>
    /// Each frame the brush steps toward the cursor by _currentBrushSpeed world units; the step is
    /// not scaled by frame time. The last trail point follows the brush. Once the brush is at least
    /// minimumBrushVertexDistance from the previous fixed point, that point is fixed and a new
    /// moving point is appended. The loop ends when this round's flag is cleared or the trail is
    /// full.
    /// </summary>
    IEnumerator AttackLoop(LineRenderer brushTrail, EdgeCollider2D brushCollider, int maxLinePositions, int depth)
    {
        int currentPointIndex = 0;
        List<Vector2> points = new List<Vector2>();

        brushTrail.gameObject.SetActive(true);
        _currentBrushSpeed = 0;

        // Restarts the speed tween from zero, so every round begins slow and accelerates.
        ControlSpeed();

        points.Add(_brush.transform.position + new Vector3(0, 0, depth));
        points.Add(_brush.transform.position + new Vector3(0, 0, depth));
        brushTrail.SetPosition(currentPointIndex, points[currentPointIndex]);
        brushTrail.positionCount = 2;
        currentPointIndex = 1;

        // The flag is added in the same frame the trail becomes active, so a hit on this trail
        // always finds its flag.
        int index = _brushCoroutineFlags.Count;
        _brushCoroutineFlags.Add(true);
        while (_brushCoroutineFlags[index])
        {
            //Move brush in mouse's direction
            Vector2 direction = ((Vector2)Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue()) - (Vector2)_brush.transform.position).normalized;
            _brush.transform.position += (Vector3)direction * _currentBrushSpeed;

            //Brush line renderer
            if (((Vector2)_brush.transform.position - points[currentPointIndex - 1]).sqrMagnitude >= minimumBrushVertexDistance * minimumBrushVertexDistance)
            {
                brushTrail.SetPosition(currentPointIndex, points[currentPointIndex]);
                points.Add(_brush.transform.position + new Vector3(0, 0, depth));
                // With maxLinePositions 256, the break happens when index 256 is fixed. At that
                // point the renderer shows 257 positions and the list holds 258 points.
                if (currentPointIndex == maxLinePositions)
                {
                    break;
                }
                brushTrail.positionCount = ++currentPointIndex + 1;
            }
            points[currentPointIndex] = _brush.transform.position + new Vector3(0, 0, depth);
            brushTrail.SetPosition(currentPointIndex, points[currentPointIndex]);
            // The edge collider is rebuilt from the full point list every frame, so the moving tip
            // is also hittable.
            brushCollider.SetPoints(points);

            yield return null;
        }
    }

    /// <summary>
    /// Sweeping from the previous cursor position catches trails crossed by a fast mouse movement
    /// between frames. A plain point test at the new position would miss them.
    /// </summary>
    IEnumerator CheckCursorCollision()
    {
        while (true)
        {
            Vector2 mousePos = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            Vector2 direction = mousePos - _previousMousePos;
            // Casts a small circle from the last cursor position over the distance it moved since last frame.
            // When the cursor is still, the distance is zero.
            var hit = Physics2D.CircleCast(_previousMousePos, 0.01f, direction.normalized, direction.magnitude);
            // Only objects carrying a LineRenderer count as hits, which excludes the brush and
            // palette.
            if (hit.collider != null && hit.collider.GetComponent<LineRenderer>() != null)
            {
                //Find index of brush trail
                int brushTrailIndex = 0;
                for (int i = 0; i < _brushTrails.Length; i++)
                {
                    if (hit.collider.gameObject == _brushTrails[i].gameObject)
                    {
                        brushTrailIndex = i;
                        break;
                    }
                }
                
                // Ends that trail's AttackLoop on its next iteration. Disabling the collider
                // prevents the same trail from registering again.
                _brushCoroutineFlags[brushTrailIndex] = false;
                hit.collider.enabled = false;
                onHit.Invoke();

                Instantiate(_cursorHitEffect).transform.position = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());

                var trail = _brushTrails[brushTrailIndex];
                trail.sharedMaterial = new Material(trail.sharedMaterial);
                DOTween.ToAlpha(() => trail.sharedMaterial.color, value => trail.sharedMaterial.color = value, 0, 0.5f)
                    .SetEase(Ease.InOutSine).SetLink(trail.gameObject);
            }
            _previousMousePos = mousePos;
            
            yield return null;
        }
    }

    /// <summary>
    /// Killing by id first prevents a previous round's yoyo tween from also writing
    /// _currentBrushSpeed. The speed rises from its current value to maximumBrushSpeed over
    /// brushSpeedupTime seconds. After that it oscillates forever between maximum and minimum, each
    /// leg taking brushSpeedupTime.
    /// </summary>
    void ControlSpeed()
    {
        DOTween.Kill("brushSpeed");

        //Brush speeds up
        DOTween.To(() => _currentBrushSpeed, value => _currentBrushSpeed = value, maximumBrushSpeed, brushSpeedupTime)
            .SetEase(Ease.InOutSine).SetId("brushSpeed").SetLink(gameObject)
            .OnComplete(() =>
            {
                // Brush slows down
                DOTween.To(() => _currentBrushSpeed, value => _currentBrushSpeed = value, minimumBrushSpeed,
                        brushSpeedupTime)
                    .SetEase(Ease.InOutSine).SetId("brushSpeed").SetLink(gameObject)
                    .SetLoops(-1, LoopType.Yoyo);
            });
    }

    /// <summary>
    /// Moves the marker to the origin over 1 s and replaces it with the glitch explosion. It then
    /// shakes the palette and brush with a looping sound for 2 s, springs them apart to x = -1.5
    /// and x = 1.5, and finally refills the brush.
    /// </summary>
    IEnumerator Intro(FileMarker fileMarker)
    {
        yield return fileMarker.transform.DOMove(Vector2.zero, 1).SetEase(Ease.InOutSine).SetLink(fileMarker.gameObject).WaitForCompletion();

        _glitchExplosion.SetActive(true);

        fileMarker.SelfDestruct();

        _glitchExplosionSFX.PlaySound();
        _vibrateSFX.CreateChannelLooped();

        _palette.gameObject.SetActive(true);
        _brush.SetActive(true);

        yield return new WaitForSeconds(2);

        // Vibrators are disabled before positions are reset, so their shaking cannot leave the
        // objects off centre.
        _palette.GetComponent<Vibrator>().enabled = false;
        _brush.GetComponent<Vibrator>().enabled = false;
        _palette.transform.position = new Vector3(0, 0, _palette.transform.position.z);
        _brush.transform.position = new Vector3(0, 0, -2);
        _vibrateSFX.DestroyChannel();

        _splitSFX.PlaySound();
        _palette.transform.DOMoveX(-1.5f, 0.5f).SetEase(Ease.OutElastic).SetLink(_palette.gameObject);
        _brush.transform.DOMoveX(1.5f, 0.5f).SetEase(Ease.OutElastic).SetLink(_brush.gameObject);

        yield return new WaitForSeconds(0.5f);

        yield return PlayBrushRefillAnimation(_paletteColors[0]);
    }

    /// <summary>
    /// Shows the palette and moves the brush just above and in front of the target colour. It
    /// shrinks that colour to nothing while the brush bobs, then hides the palette again.
    /// </summary>
    IEnumerator PlayBrushRefillAnimation(SpriteRenderer colorTarget)
    {
        _palette.DOFade(1, 0.5f).SetEase(Ease.InOutSine).SetLink(_palette.gameObject);
        foreach (var pallettColor in _paletteColors)
        {
            pallettColor.DOFade(1, 0.5f).SetEase(Ease.InOutSine).SetLink(_palette.gameObject);
        }

        yield return _brush.transform.DOMove(colorTarget.transform.position + new Vector3(0, 0.25f, -1f), 0.75f)
            .SetEase(Ease.InBack).SetLink(_brush).WaitForCompletion();
        
        yield return new WaitForSeconds(0.5f);

        colorTarget.transform.DOScale(Vector3.zero, 1.5f).SetEase(Ease.InOutSine).SetLink(colorTarget.gameObject);

        // This tween is not yielded, so the waits below set the pace. Those waits total 0.25 + 0.5
        // + 0.5 + 0.25 = 1.5 s, matching 6 loops × 0.25 s of bobbing and the 1.5 s shrink.
        _brush.transform.DOLocalMoveY(colorTarget.transform.position.y, 0.25f).SetEase(Ease.InOutSine).SetLoops(6, LoopType.Yoyo).SetLink(_brush).WaitForCompletion();
        
        yield return new WaitForSeconds(0.25f);
        _brushRefilSFX.PlaySound();
        yield return new WaitForSeconds(0.5f);
        _brushRefilSFX.PlaySound();
        yield return new WaitForSeconds(0.5f);
        _brushRefilSFX.PlaySound();
        
        yield return new WaitForSeconds(0.25f);

        _palette.DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetLink(_palette.gameObject);
        foreach (var pallettColor in _paletteColors)
        {
            pallettColor.DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetLink(_palette.gameObject);
        }
    }

    IEnumerator MoveBrushToPositionAwayFromCursor()
    {
        yield return null;
    }
}
