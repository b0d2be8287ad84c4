using System;
using System.IO;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// A test through the program's start: the scenes example/ registers, booted as the start boots them, with the
/// helper programs laid in the test data folder, a home folder of the test's own and frames paced to real time.
/// </summary>
public abstract class StoryBootTestBase : HelperProgramTestBase
{
    protected readonly string persistentPath;

    protected StoryBootTestBase(HelperProgramsFixture helpers) : base(helpers)
    {
        UseTemporaryHome();
        Steamworks.SteamTestHooks.Reset();
        Directory.CreateDirectory(Install.DesktopFolder);
        persistentPath = Path.Combine(tempFolder, "config", "Company", Install.ProductName);
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistentPath);
        Install.CopyStreamingAssets();
        RestartEngine();
    }

    /// <summary>A fresh engine world with the start's scenes registered and frames paced to real time, as a new start of the program has.</summary>
    protected static void RestartEngine()
    {
        EngineHost.Reset();
        BootScenes.RegisterAll();
        EngineHost.paceToRealTime = true;
    }

    protected static StoryModeManager StoryMode => UnityEngine.Object.FindObjectOfType<StoryModeManager>();

    /// <summary>True once the stage whose functions are T has finished loading.</summary>
    protected static bool StageRunning<T>() where T : StageFunctions =>
        StoryMode != null && StoryMode.currentStage != null && !StoryMode.isLoadingStage && StoryMode.currentStage.GetComponentInChildren<T>() != null;

    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    protected static Yarn.Unity.DialogueRunner Runner => Find<Yarn.Unity.DialogueRunner>();

    /// <summary>An object of the stage's scene by name, shown or hidden.</summary>
    protected static GameObject Named(string name) =>
        System.Linq.Enumerable.First(Find<Stage>().GetComponentsInChildren<Transform>(true), t => t.name == name).gameObject;

    protected static Yarn.Unity.VariableStorageBehaviour Variables => Runner.variableStorage;

    /// <summary>The game's save file as it is on disk.</summary>
    protected Newtonsoft.Json.Linq.JObject SavedGame() =>
        Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(persistentPath, "save.me")));

    /// <summary>Launches the story-mode boot of a build of that type and waits for its main menu.</summary>
    protected void BootToMainMenu(StoryModeManager.BuildType build = StoryModeManager.BuildType.regular)
    {
        if (build == StoryModeManager.BuildType.regular)
        {
            SceneManager.LoadSceneAsync(BootScenes.StoryBoot);
        }
        else
        {
            EngineHost.RegisterScene(BootScenes.StoryBoot + ", " + build, scene =>
            {
                BootScenes.BuildStoryBoot(scene);
                UnityEngine.Object.FindObjectOfType<LoadStoryMode>(true).buildType = build;
            });
            SceneManager.LoadSceneAsync(BootScenes.StoryBoot + ", " + build);
        }
        if (!RunUntil(StageRunning<MainMenuManager>, 20)) throw new TimeoutException("the main menu did not come up");
    }

    /// <summary>Boots to the main menu, then loads stage <paramref name="stageIndex"/> at an entry, as the game's own loads do.</summary>
    protected T LoadStage<T>(int stageIndex, int entryIndex = 0, double seconds = 30) where T : StageFunctions
    {
        BootToMainMenu();
        var data = StoryMode.currentStageData;
        data.stageIndex = stageIndex;
        data.entryIndex = entryIndex;
        data.numberOfPlayers = 1;
        StoryMode.LoadStage(data);
        if (!RunUntil(StageRunning<T>, seconds)) throw new TimeoutException($"stage {stageIndex} did not load");
        return Find<T>();
    }

    /// <summary>A ground platform under a point (a solid box with a Platform).</summary>
    protected static BoxCollider2D Ground(Vector2 position)
    {
        var ground = new GameObject("Ground").AddComponent<BoxCollider2D>();
        ground.transform.position = position;
        ground.size = new Vector2(20f, 1f);
        ground.gameObject.AddComponent<Platform>();
        return ground;
    }

    /// <summary>Raises OnCollisionEnter2D on the scripts of <paramref name="on"/> for a contact of the player's body with
    /// <paramref name="other"/>, the normal pointing at her.</summary>
    protected static void Touch(Component on, PlayerInputController player, Collider2D other, Vector2 normal, Vector2 relativeVelocity)
    {
        Collider2D body = player.characterMovementController.collider;
        var contact = new ContactPoint2D { normal = normal, collider = other, otherCollider = body, point = other.transform.position };
        EngineHost.SendMessage(on.gameObject, "OnCollisionEnter2D",
            new Collision2D { collider = other, otherCollider = body, relativeVelocity = relativeVelocity, contactPoints = new[] { contact } });
    }

    /// <summary>The collision the physics engine raises when the player's body comes down on this floor.</summary>
    protected static void Land(PlayerInputController player, Collider2D floor) => Touch(player, player, floor, Vector2.up, new Vector2(0f, 3f));

    /// <summary>A press and release of a button action, as the player's key would make it.</summary>
    protected static void Press(InputAction action)
    {
        action.Trigger(1f);
        EngineHost.Step();
        action.Trigger(0f);
        RunFor(0.2);
    }
}
