/*
 * Builds a horizontal conveyor belt out of cloned sprite pieces and pushes the recycle bin icons
 * touching it sideways each physics step. Initialize is a coroutine run by the game once per belt:
 * it flips the belt when it moves right, works out how many pieces reach the far screen edge, and
 * reveals them one frame at a time while a file marker's line follows. Collision callbacks keep
 * the set of icons on the belt, which FixedUpdate moves. PlaceIcon drops an icon at the belt's far
 * end or above it, and Cleanup fades the pieces out and forgets all icons.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// An object that moves recycle bin icons using rigidbodies.
/// </summary>
public class RecycleBinConveyorBelt : MonoBehaviour
{
    [Header("Settings")]
    public bool movingRight;
    public float movementSpeed = 0.01f;

    [Header("Objects")]
    [SerializeField] private SpriteRenderer _edge;
    [SerializeField] private SpriteRenderer _centerPart;

    private HashSet<RecycleBinIcon> _attachedIcons = new HashSet<RecycleBinIcon>();
    private List<SpriteRenderer> _pieces = new List<SpriteRenderer>();
    private int _length;

    /// <summary>
    /// Hides the edge and first center sprite so the belt stays invisible until Initialize reveals
    /// it.
    /// </summary>
    private void Awake() {
        Cleanup();
    }

    public void SetSpeedAsMedium() {
        movementSpeed = 0.015f;
    }
    public void SetSpeedAsHigh() {
        movementSpeed = 0.02f;
    }

    public IEnumerator Initialize(FileMarker fileMarker, PlaySoundMonoCommand conveyorEnterSFX) {
        if (movingRight) {
            // A negative x scale mirrors every child, so pieces that sit at positive local x
            // extend to the left instead.
            transform.localScale = new Vector3(-1, 1, 1); //Flip it over!
        }

        // Picks the screen edge the belt must reach: x = 0 for a right-moving (flipped) belt,
        // Screen.width otherwise.
        float otherSideXPos = Camera.main.ScreenToWorldPoint(new Vector3((movingRight) ? 0 : Screen.width, 0, 0)).x;
        // Example: belt at x = 3 and far edge at x = -8.9 gives ceil(11.9) + 2 = 14 world units,
        // doubled to 28 pieces.
        _length = (int)Mathf.Ceil(Mathf.Abs(otherSideXPos - transform.position.x)) + 2;
        // Pieces are 0.5 units apart, so doubling turns world units into a piece count.
        _length *= 2;

        //Add Edge
        fileMarker.lineRenderer.gameObject.SetActive(true);
        fileMarker.SetLinePos(_edge.transform.position);
        _edge.enabled = true;
        yield return null;
        //Add Center
        fileMarker.SetLinePos(_centerPart.transform.position);
        _centerPart.enabled = true;
        yield return null;
        //Other pieces
        for(int i = 0; i < _length; i++) {
            SpriteRenderer piece = Instantiate(_centerPart, transform);
            // Piece i sits at 0.75 + 0.5i, so with 28 pieces the last one is at 14.25.
            piece.transform.localPosition = new Vector3(0.75f + i*0.5f, 0, 0);
            _pieces.Add(piece);
            fileMarker.SetLinePos(piece.transform.position);
            conveyorEnterSFX.PlaySound();
            yield return null;
        }
    }

    public void Cleanup() {
        _edge.enabled = false;
        _centerPart.enabled = false;
        foreach (SpriteRenderer x in _pieces) {
            // Each piece fades for half a second and then destroys itself; SetLink kills the tween
            // if the piece is destroyed first.
            x.DOFade(0, 0.5f).SetEase(Ease.InOutSine).SetLink(x.gameObject).OnComplete(() => {
                Destroy(x.gameObject);
            });
        }
        _pieces.Clear();
        _attachedIcons.Clear();
    }

    public void PlaceIcon(RecycleBinIcon icon, bool changeX = true) {
        Rigidbody2D rb = icon.GetComponent<Rigidbody2D>();

        // Puts the icon 1.5 units past the last piece: with 28 pieces, 0.75 + 14 + 1 = 15.75,
        // negated for the flipped belt so the icon starts at the far end and rides back toward
        // this transform.
        float offset = (0.75f + _length*0.5f + 1) * ((movingRight) ? -1 : 1);
        float newX = (changeX) ? (transform.position.x + offset) : icon.transform.position.x;

        // One unit above the belt, so the icon falls onto it; velocity and rotation are reset so a
        // thrown or spun icon lands cleanly.
        icon.transform.position = new Vector3(newX, transform.position.y + 1, transform.position.z);
        rb.velocity = Vector2.zero;
        rb.rotation = 0;
    }

    private void FixedUpdate() {
        //Move all icons
        foreach(RecycleBinIcon icon in _attachedIcons) {
            Rigidbody2D rb = icon.GetComponent<Rigidbody2D>();
            // Moves by movementSpeed per physics step, so 0.01 gives 0.5 units per second at
            // Unity's default 50 steps per second.
            rb.MovePosition(icon.transform.position + new Vector3(movementSpeed * ((movingRight) ? 1 : -1), 0, 0));
        }
    }

    private void OnCollisionEnter2D(Collision2D collision) {
        RecycleBinIcon icon = collision.collider.GetComponent<RecycleBinIcon>();
        if(icon != null) {
            // Clears every constraint so the icon can fall, rotate and be carried once it touches
            // a belt.
            icon.GetComponent<Rigidbody2D>().constraints = RigidbodyConstraints2D.None;
            // A HashSet, so repeated contacts from the same icon don't make it move twice per
            // step.
            _attachedIcons.Add(icon);
        }
    }

    private void OnCollisionExit2D(Collision2D collision) {
        RecycleBinIcon icon = collision.collider.GetComponent<RecycleBinIcon>();
        if (icon != null) {
            if (_attachedIcons.Contains(icon)) {
                _attachedIcons.Remove(icon);
            }
        }
    }
}
