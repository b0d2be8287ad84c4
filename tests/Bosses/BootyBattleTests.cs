using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using Xunit;

public class BootyBattleTests : EngineTestBase
{
    readonly Arena _arena;
    readonly BootyDialogueEvents _events;
    readonly BootyHead _head;
    readonly GameObject[] _faces;
    readonly GameObject _stateB, _bossWorld, _staticFrame;
    readonly Transform _booty, _headBody;
    readonly SpriteRenderer _bootySprite;
    readonly Collider2D _headCollider;

    public BootyBattleTests()
    {
        _arena = new Arena();
        _events = _arena.Add<BootyDialogueEvents>("Booty stage");
        var room2 = _arena.Point("Room 2", Vector3.zero);
        var stateA = _arena.Point("State A", Vector3.zero, room2).gameObject;
        _stateB = _arena.Point("State B", Vector3.zero, room2).gameObject;
        _bossWorld = _arena.Point("Boss world", Vector3.zero).gameObject;
        _booty = _arena.Point("Booty", Vector3.zero, _bossWorld.transform);
        _bossWorld.SetActive(false);
        _bootySprite = _arena.Add<SpriteRenderer>("Booty sprite", _booty);
        _bootySprite.color = Color.yellow;

        _head = _arena.Add<BootyHead>("Head", _booty);
        _head.gameObject.AddComponent<MoveOnLine>().enabled = false;
        _faces = Enumerable.Range(0, 3).Select(i => _arena.Point("Face " + i, Vector3.zero, _head.transform).gameObject).ToArray();
        _staticFrame = _arena.Point("Static", Vector3.zero, _head.transform).gameObject;
        _staticFrame.SetActive(false);
        var hitFrame = _arena.Point("Hit face", Vector3.zero, _head.transform).gameObject;
        hitFrame.SetActive(false);
        _headBody = _arena.Point("Head body", new Vector3(0, 2, 0), _head.transform);
        _headCollider = _arena.Add<CircleCollider2D>("Head collider", _head.transform);
        var bite = _arena.Add<PlayerHitter>("Bite", _head.transform);
        bite.gameObject.SetActive(false);
        var warning = _arena.Add<WarningIndicator>("Bite warning", _head.transform);
        warning.warningEnterTime = warning.ringWarningTime = 0.5f;
        _head.Set("mouths", new[] { _arena.Point("Upper jaw", Vector3.zero, _head.transform), _arena.Point("Lower jaw", Vector3.zero, _head.transform) })
            .Set("_biteAttackWarningIndicator", warning).Set("biteAnticipationHeadHeight", 3f).Set("mainBody", _headBody)
            .Set("bitePlayerDamager", bite).Set("_headCollider", _headCollider).Set("normalFrames", _faces)
            .Set("staticFrame", _staticFrame).Set("hitFrame", hitFrame);

        var letters = Enumerable.Range(0, 5).Select(i => _arena.Add<TextMeshPro>("Letter " + i)).ToArray();
        foreach (TextMeshPro letter in letters)
        {
            letter.gameObject.AddComponent<Vibrator>();
            letter.gameObject.SetActive(false);
        }
        var shurikens = _arena.Add<Animator>("Shurikens");
        _events.Set("shurikensAnimator", shurikens).Set("stateA", stateA).Set("stateB", _stateB).Set("bootyRoot", _booty.gameObject)
            .Set("bossWorldRoot", _bossWorld).Set("background", _arena.Add<SpriteRenderer>("Background")).Set("bootyHead", _head)
            .Set("bootyMouths", new[] { _arena.Point("Mouth L", Vector3.zero, _head.transform), _arena.Point("Mouth R", Vector3.zero, _head.transform) })
            .Set("bigBootyLetters", letters).Set("longLaugh", _arena.Add<PlaySoundMonoCommand>("Laugh")).Set("playerCommands", _arena.playerCommands);
        _arena.Start();
        _events.AddAllCommands();
    }

    [Fact]
    public void ABiteLungesTheHeadDownAndBringsItBack()
    {
        _bossWorld.SetActive(true);
        _head.BiteAttack();
        _arena.Run(0.5f + 0.7f + 0.05f);
        Assert.Equal(-5f, _headBody.localPosition.y, 2);
        Assert.NotNull(_head.GetComponent<Vibrator>());
        Assert.False(_head.GetComponent<MoveOnLine>().enabled);
        _arena.Run(4.2f);
        Assert.Equal(2f, _headBody.localPosition.y, 2);
        Assert.True(_head.GetComponent<MoveOnLine>().enabled);
        Assert.Null(_head.GetComponent<Vibrator>());
    }

    [Fact]
    public void AHitShowsStaticAndMakesTheHeadUnhittableUntilItRecovers()
    {
        _bossWorld.SetActive(true);
        _head.StartChangingHeadFrames();
        _head.ToggleUnhittable();
        Assert.False(_head.canHeadBeHit);
        _arena.Run(0.35f);
        Assert.True(_staticFrame.activeSelf);
        Assert.False(_faces[0].activeSelf);
        _arena.Run(2f);
        Assert.False(_staticFrame.activeSelf);
        Assert.True(_faces[0].activeSelf);
        Assert.True(_head.canHeadBeHit);

        // A head that could not be hit before the hit stays unhittable.
        _head.canHeadBeHit = false;
        _head.ToggleUnhittable();
        _arena.Run(2.5f);
        Assert.False(_head.canHeadBeHit);
    }
}
