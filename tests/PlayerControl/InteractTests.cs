/*
 * Drives Interactor and RoomPortal on the loaded Lumi. Trigger objects are placed beside her and
 * trigger callbacks are sent to the component's object by message. The Interact action is then
 * pressed, and the tests check which interactable is chosen, whether its event fires and where the
 * marker sits. The portal test hooks the portal's three events to count starts, to note the end
 * and to capture Lumi's position, velocity, the fade alpha and the active rooms at the midpoint.
 * It then plays until each stage of the switch is reached.
 */
using Example;
using UnityEngine;
using Xunit;

/// <summary>Interact: Interactor keeps the interactables whose triggers it is in (the OnTriggerEnter2D/Exit2D
/// calls the physics engine would make) and interacts with the nearest one in front; RoomPortal moves Lumi to the
/// next room behind a fade.</summary>
public class InteractTests : LumiTestBase
{
    public InteractTests(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>
    /// Puts a trigger with an Interactable level with Lumi, offset along x: positive x is the side
    /// she faces after loading, negative x is behind her.
    /// </summary>
    static Interactable Interactable(string name, float x) => Trigger<Interactable>(name, Player.transform.position + new Vector3(x, 0f, 0f));

    [Fact]
    public void PressingInteractNearAnInteractableInFrontRaisesItsEvent()
    {
        LoadLumi();
        var interactor = Part<Interactor>();
        // The marker is a private field read by name; only its transform is kept, so its position
        // and its survival can be checked later.
        var marker = ((SpriteRenderer)interactor.Get("_interactableMarker")).transform;
        Land(GroundUnderLumi());
        var sign = Interactable("Sign", 1f);
        int interactions = 0;
        sign.onInteract.AddListener(() => interactions++);

        // Entering the sign's trigger makes it the closest one and shows the marker at the sign's
        // icon offset, turned into world space.
        Enter(interactor, sign.GetComponent<Collider2D>());
        Assert.Same(sign, interactor.closestInteractable);
        Assert.True(marker.gameObject.activeSelf);
        Assert.Equal(sign.transform.TransformPoint(sign.interactIconOffset), marker.position);

        Press(Action("Interact"), true);
        Assert.Equal(1, interactions);
        // The marker is only placed on the sign, so it outlasts it.
        Object.Destroy(sign.gameObject);
        EngineHost.Step();
        Assert.True(marker != null);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void OnlyTheNearestInteractableOnTheFacingSideIsChosenAndOnlyOnTheGround()
    {
        var lumi = LoadLumi();
        var interactor = Part<Interactor>();
        var marker = ((SpriteRenderer)interactor.Get("_interactableMarker")).gameObject;
        // Behind, at 0.5 units, is nearer than Near at 1 unit, so choosing Near shows that the
        // facing side is checked before distance; Far loses on distance.
        var behind = Interactable("Behind", -0.5f);
        var near = Interactable("Near", 1f);
        var far = Interactable("Far", 3f);
        int nearUses = 0;
        near.onInteract.AddListener(() => nearUses++);
        // Near is entered last, so the choice is not simply the first trigger entered.
        foreach (var i in new[] { far, behind, near }) Enter(interactor, i.GetComponent<Collider2D>());
        Assert.Same(near, interactor.closestInteractable);

        // Lumi never landed in this test, so the press leaves Near's count at zero.
        Press(Action("Interact"), true);
        Assert.Equal(0, nearUses);

        // Flipping the renderer turns her to face left; after the list is refreshed by hand,
        // Behind is the only candidate on that side.
        lumi.characterRenderer.Flip(true);
        interactor.RefreshInteracablesUI();
        Assert.Same(behind, interactor.closestInteractable);

        // With Behind gone and only right-side triggers left while she faces left, nothing is
        // chosen and the marker hides.
        Exit(interactor, behind.GetComponent<Collider2D>());
        Assert.Null(interactor.closestInteractable);
        Assert.False(marker.activeSelf);
    }

    [Fact]
    public void TheBasementsPortalSwapsTheRoomsBehindTheFadeAndTheRacesCountdownGivesLumiTheInputBack()
    {
        var lumi = LoadLumi();
        var portal = Named("ToRace").GetComponent<RoomPortal>();
        var fade = (UnityEngine.UI.Image)Find<ScreenEffectsManager>().Get("fadeImage");
        Vector3 arrival = Named("RaceArrival").transform.position;
        // Nonzero start values let the midpoint snapshot show that both position and velocity were
        // replaced.
        lumi.transform.position = new Vector3(-5f, 2f, 0f);
        lumi.rigidbody.velocity = new Vector2(3f, 1f);
        int starts = 0;
        bool ended = false;
        (Vector3 position, Vector2 velocity, float fade, bool basement, bool race)? midSwitch = null;
        portal.onSwitchStart.AddListener(() => starts++);
        portal.onMidSwitch.AddListener(() => midSwitch = (lumi.transform.position, lumi.rigidbody.velocity, fade.color.a, Named("Basement").activeSelf, Named("RaceRoom").activeSelf));
        portal.onSwitchEnd.AddListener(() => ended = true);

        // The switch starts on the first entry and turns Lumi's input off at once.
        Enter(portal, lumi.characterMovementController.collider);
        Assert.True(portal.isSwitching);
        Assert.False(lumi.inputEnabled);
        Play(0.2);
        // A second entry 0.2 seconds into the switch must not start another one, so starts stays
        // at 1.
        Enter(portal, lumi.characterMovementController.collider);
        Assert.True(PlayUntil(() => midSwitch != null, 1), "the rooms were not swapped");
        // At the midpoint she stands on RaceArrival with zero velocity, the fade is fully opaque,
        // the basement is off and the race room is on.
        Assert.Equal((arrival, Vector2.zero, 1f, false, true), midSwitch.Value);
        Assert.Equal(1, starts);
        Assert.Equal((Vector2)arrival, (Vector2)Camera.main.transform.position);
        Assert.False(ended);

        Assert.True(PlayUntil(() => ended, 1), "the switch did not end");
        Assert.Equal(0f, fade.color.a, 3);
        Assert.False(portal.isSwitching);
        // The race room's arrival puts her on her mark and holds the input through its intro and countdown.
        Assert.Equal(Named("PlayerStart").transform.position, lumi.transform.position);
        Assert.False(lumi.inputEnabled);
        Assert.True(PlayUntil(() => lumi.inputEnabled, 40), "the input did not come back");
        Assert.True(Named("RaceRoom").GetComponent<LaifuStage_Race>().isRacing);
        Assert.Empty(EngineHost.errors);
    }
}
