using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The start's own player, as the story mode spawns her from the player prefab into a stage loaded through the start
/// (the Laifu stage, where she has the player map on her own), driven by her own input actions. Frames run unpaced once
/// the stage runs. Physics is not simulated: floors, walls and triggers reach her through the calls the physics engine
/// would make.
/// </summary>
public abstract class LumiTestBase : StageTestBase
{
    protected LumiTestBase(HelperProgramsFixture helpers) : base(helpers) { }

    /// <summary>Loads stage 8 at that entry (22 puts her in the corridors, whose checkpoint is set) and gives its player.</summary>
    protected PlayerInputController LoadLumi(int entryIndex = 1, Action beforeLoad = null)
    {
        Load<LaifuStageFunctions>(8, entryIndex, beforeLoad);
        Unpaced();
        EngineHost.Step();
        return Player;
    }

    protected static T Part<T>() => Player.entity.properties.GetObjectOfType<T>();

    protected static Stat Health => Player.entity.properties.GetObjectOfTypeWithTag<Stat>("healthStat");

    protected static InputAction Action(string name) => Part<PlayerInput>().actions.FindAction(name);

    /// <summary>Presses or releases a button: the value is applied at the start of the next frame.</summary>
    protected static void Press(InputAction action, bool down)
    {
        action.Trigger(down ? 1f : 0f);
        EngineHost.Step();
    }

    protected static void Hold(string action, Vector2 direction)
    {
        Action(action).Trigger(direction);
        EngineHost.Step();
    }

    /// <summary>The stage's container, which injects what the stage holds.</summary>
    protected static Zenject.DiContainer Container => StoryMode.currentStage.context.Container;

    protected static BoxCollider2D GroundUnderLumi() => Ground(Player.transform.position + Vector3.down);

    /// <summary>Lumi comes down on the platform at that speed, as the collision callback from the floor reports it.</summary>
    protected static void Land(BoxCollider2D ground, float fallSpeed = 3f)
    {
        Player.rigidbody.velocity = new Vector2(Player.rigidbody.velocity.x, -fallSpeed);
        Touch(Player, Player, ground, Vector2.up, new Vector2(0f, fallSpeed));
    }

    /// <summary>Raises OnTriggerEnter2D on the scripts of <paramref name="on"/>, as when <paramref name="other"/> enters its trigger.</summary>
    protected static void Enter(Component on, Collider2D other) => EngineHost.SendMessage(on.gameObject, "OnTriggerEnter2D", other);

    protected static void Exit(Component on, Collider2D other) => EngineHost.SendMessage(on.gameObject, "OnTriggerExit2D", other);

    /// <summary>A trigger at a point with a component on it (a hazard, an interactable, a pickup).</summary>
    protected static T Trigger<T>(string name, Vector2 position) where T : Component
    {
        var trigger = new GameObject(name).AddComponent<BoxCollider2D>();
        trigger.isTrigger = true;
        trigger.transform.position = position;
        return trigger.gameObject.AddComponent<T>();
    }
}
