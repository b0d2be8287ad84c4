using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

public class KeyholePaintGameTests : EngineTestBase
{
    readonly string _home = Environment.GetEnvironmentVariable("HOME"), _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public KeyholePaintGameTests()
    {
        // The key file lives on the Desktop: this test's own.
        Environment.SetEnvironmentVariable("HOME", tempFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(tempFolder, ".config"));
        Directory.CreateDirectory(Path.Combine(tempFolder, "Desktop"));
        Screen.SetResolution(1280, 720, true);
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        base.Dispose();
    }

    /// <summary>A size x size picture, white but for an opaque black square of side inner in the middle.</summary>
    static Texture2D Picture(int size, int inner, bool transparentBackground)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var pixels = new Color32[size * size];
        int from = (size - inner) / 2;
        for (int i = 0; i < pixels.Length; i++)
        {
            int x = i % size, y = i / size;
            bool inside = x >= from && x < from + inner && y >= from && y < from + inner;
            pixels[i] = inside ? new Color32(0, 0, 0, 255) : transparentBackground ? new Color32(0, 0, 0, 0) : new Color32(255, 255, 255, 255);
        }
        texture.SetPixels32(pixels);
        return texture;
    }

    [Fact]
    public void AKeyPaintedIntoTheDesktopPictureThatFillsTheKeyholeLightsItsBulb()
    {
        var arena = new Arena();
        Transform holder = arena.Holder("Safe");
        var safe = arena.Add<KeyholePaintGame>("Safe", holder);
        var hole = Sprite.Create(Picture(20, 10, true), new Rect(0, 0, 20, 20), new Vector2(0.5f, 0.5f));
        safe.fileName = "key.png";
        safe.keyholesInfo = new[] { new KeyholePaintGame.KeyholeInfo { sprite = hole, spriteToDisplay = hole } };
        safe.keyholeSpriteRenderer = arena.Add<SpriteRenderer>("Keyhole", safe.transform);
        safe.keyholeIndicatorRenderer = arena.Add<SpriteRenderer>("Indicator", safe.transform);
        safe.finishedLightbulbs = new[] { arena.Add<SpriteRenderer>("Bulb", safe.transform) };
        safe.lightTurnedOnSprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        safe._safeKeyPrefab = EngineHost.CreatePrefab("Key", go =>
        {
            var key = go.AddComponent<DesktopSafeKey>();
            key.spriteRenderer = new GameObject("Key sprite").AddComponent<SpriteRenderer>();
            key.spriteRenderer.transform.SetParent(go.transform);
            key.spriteRenderer.gameObject.AddComponent<ForceTransform>();
            key.desktopCharacter = go.AddComponent<DesktopCharacter>();
            key.movementController = go.AddComponent<CharacterMovementController>();
            key.movementController.rigidbody = go.AddComponent<Rigidbody2D>();
        }).GetComponent<DesktopSafeKey>();
        arena.Sounds(safe);
        bool created = false, inserted = false, tooSmall = false;
        safe.onKeyCreated.AddListener(() => created = true);
        safe.onKeyInsertedToKeyhole.AddListener(() => inserted = true);
        safe.onKeyFitsInHoleButTooSmall.AddListener(() => tooSmall = true);
        arena.Start();
        arena.Activate(holder);
        safe.Initialize(0);

        safe.StartListeningToFile();
        // A blank picture is made for the player to paint in; blank paints no key.
        Assert.True(File.Exists(safe.filePath));
        Assert.False(created);
        File.WriteAllBytes(safe.filePath, Picture(12, 10, false).EncodeToPNG());
        var clock = Stopwatch.StartNew();
        while (!created && clock.Elapsed.TotalSeconds < 10)
        {
            EngineHost.Step();
            System.Threading.Thread.Sleep(5);
        }
        Assert.True(created);
        // One write can raise more than one change; each rebuilds the key and the old one shrinks away.
        for (clock.Restart(); clock.Elapsed.TotalSeconds < 0.3; System.Threading.Thread.Sleep(5))
        {
            EngineHost.Step();
        }
        safe.StopListeningToFile();
        EngineHost.Step();
        arena.Run(0.6f);
        var key = UnityEngine.Object.FindObjectsOfType<DesktopSafeKey>().Single();
        Assert.Equal(1, key.spriteRenderer.sprite.GetPhysicsShapeCount());

        // Dragged over the hole: all of the key's pixels land on the hole's.
        key.transform.position = safe.keyholeSpriteRenderer.transform.position;
        EngineHost.Step();
        Assert.Equal(Color.green, safe.keyholeIndicatorRenderer.color);
        key.desktopCharacter.onStopDragging.Invoke(key.desktopCharacter);
        Assert.True(inserted);
        Assert.Same(safe.lightTurnedOnSprite, safe.finishedLightbulbs[0].sprite);

        // Half over the hole's edge it fits only partly; a key under the size threshold is too small.
        key.transform.position += new Vector3(0.1f, 0, 0);
        EngineHost.Step();
        Assert.Equal(Color.yellow, safe.keyholeIndicatorRenderer.color);
        key.transform.position = safe.keyholeSpriteRenderer.transform.position;
        safe.currentKeyholeInfo.keySizePercentageThreshold = 1.5f;
        EngineHost.Step();
        key.desktopCharacter.onStopDragging.Invoke(key.desktopCharacter);
        Assert.True(tooSmall);
        Assert.Empty(EngineHost.errors);
    }
}
