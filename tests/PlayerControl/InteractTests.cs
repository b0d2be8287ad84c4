using Example;
using UnityEngine;
using Xunit;

/// <summary>Interact: Interactor keeps the interactables whose triggers it is in (the OnTriggerEnter2D/Exit2D
/// calls the physics engine would make) and interacts with the nearest one in front; RoomPortal moves the player
/// to the next room behind a fade.</summary>
public class InteractTests : EngineTestBase
{
    static Interactable Interactable(string name, float x)
    {
        var interactable = Wiring.Add<Interactable>(name);
        interactable.transform.position = new Vector3(x, 0f, 0f);
        interactable.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
        return interactable;
    }

    [Fact]
    public void PressingInteractNearAnInteractableInFrontRaisesItsEvent()
    {
        var rig = PlayerRig.Spawn();
        var interactor = rig.Part<Interactor>();
        var marker = interactor.transform.Find("Marker");
        rig.Land(PlayerRig.Ground(new Vector2(0f, -1f)));
        var sign = Interactable("Sign", 1f);
        int interactions = 0;
        sign.onInteract.AddListener(() => interactions++);

        PlayerRig.Enter(interactor, sign.GetComponent<Collider2D>());
        Assert.Same(sign, interactor.closestInteractable);
        Assert.True(marker.gameObject.activeSelf);
        Assert.Same(sign.transform, marker.parent);
        Assert.Equal((Vector3)sign.interactIconOffset, marker.localPosition);

        PlayerRig.Press(rig.interact);
        Assert.Equal(1, interactions);
        Assert.Empty(EngineHost.errors);
    }

    [Fact]
    public void OnlyTheNearestInteractableOnTheFacingSideIsChosenAndOnlyOnTheGround()
    {
        var rig = PlayerRig.Spawn();
        var interactor = rig.Part<Interactor>();
        var behind = Interactable("Behind", -0.5f);
        var near = Interactable("Near", 1f);
        var far = Interactable("Far", 3f);
        int nearUses = 0;
        near.onInteract.AddListener(() => nearUses++);
        foreach (var i in new[] { far, behind, near }) PlayerRig.Enter(interactor, i.GetComponent<Collider2D>());
        Assert.Same(near, interactor.closestInteractable);

        PlayerRig.Press(rig.interact);
        Assert.Equal(0, nearUses);

        rig.player.characterRenderer.Flip(true);
        interactor.RefreshInteracablesUI();
        Assert.Same(behind, interactor.closestInteractable);

        PlayerRig.Exit(interactor, behind.GetComponent<Collider2D>());
        Assert.Null(interactor.closestInteractable);
        Assert.False(interactor.transform.Find("Marker") != null && interactor.transform.Find("Marker").gameObject.activeSelf);
    }

    [Fact]
    public void ARoomPortalSwapsTheRoomsBehindTheFadeAndGivesTheInputBack()
    {
        var rig = PlayerRig.Spawn(bind: r => PresentationRig.ScreenEffects(r.container));
        var fade = (UnityEngine.UI.Image)rig.container.Resolve<ScreenEffectsManager>().Get("fadeImage");
        var roomA = new GameObject("Room A");
        var roomB = new GameObject("Room B");
        roomB.SetActive(false);
        var spawn = new GameObject("Room B spawn").transform;
        spawn.position = new Vector3(20f, 5f, 0f);
        var portal = Wiring.Add<RoomPortal>("Door", roomA.transform);
        portal.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
        portal.Set("_currentRoom", roomA).Set("_nextRoom", roomB).Set("_spawnPoint", spawn);
        rig.container.Inject(portal);
        bool midSwitch = false, ended = false;
        portal.onMidSwitch.AddListener(() => midSwitch = true);
        portal.onSwitchEnd.AddListener(() => ended = true);
        rig.player.characterMovementController.rigidbody.velocity = new Vector2(3f, 1f);

        PlayerRig.Enter(portal, rig.player.characterMovementController.collider);
        Assert.True(portal.isSwitching);
        Assert.False(rig.player.inputEnabled);
        EngineHost.Run(20);
        Assert.False(midSwitch);
        Assert.True(roomA.activeSelf);

        PlayerRig.Enter(portal, rig.player.characterMovementController.collider);
        EngineHost.Run(60, () => midSwitch);
        Assert.Equal(1f, fade.color.a, 3);
        Assert.False(roomA.activeSelf);
        Assert.True(roomB.activeSelf);
        Assert.Equal(spawn.position, rig.player.transform.position);
        Assert.Equal(Vector2.zero, rig.player.rigidbody.velocity);
        Assert.Equal(new Vector3(20f, 5f, 0f), rig.cameraController.transform.position);
        Assert.False(ended);

        EngineHost.Run(60, () => ended);
        Assert.Equal(0f, fade.color.a, 3);
        Assert.True(rig.player.inputEnabled);
        Assert.False(portal.isSwitching);
        Assert.Empty(EngineHost.errors);
    }
}
