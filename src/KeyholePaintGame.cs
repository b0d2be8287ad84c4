/*
 * Runs a puzzle in which the player paints a key image into a PNG on the desktop. The game loads
 * that image as a draggable physics object and measures how much of it covers the opaque pixels of
 * the current keyhole. Initialize has to run first because it allocates the native counter and
 * prepares the overlap job that SetKeyholeIndex and the fit check fill in. StartListeningToFile
 * builds the key from the file, writing a blank white PNG if none exists, then watches the file.
 * Watcher events arrive off the main thread and are queued for Update to rebuild the key. Each
 * Update runs the overlap job, stores the result and colours the indicator, and when the key is
 * dropped that stored result picks which event fires and whether another bulb lights.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using Zenject;
using Random = UnityEngine.Random;

public class KeyholePaintGame : MonoBehaviour
{
    public enum FitsInside
    {
        no,
        partially,
        fully
    }

    /// <summary>
    /// A fit is full only when the share of the key's opaque pixels landing on opaque keyhole
    /// pixels is strictly greater than this fraction.
    /// </summary>
    public float percentOfPixelsThatMustBeInside = 0.85f;
    public float scaleKeyPointsMultiplier = 0.9f;

    public SpriteRenderer keyholeSpriteRenderer;
    public SpriteRenderer keyholeIndicatorRenderer;
    /// <summary>
    /// TurnOnLightbulbs indexes from zero up to the requested amount, so this array needs at least
    /// as many entries as the highest keyhole index plus one.
    /// </summary>
    public SpriteRenderer[] finishedLightbulbs;

    public DesktopSafeKey _safeKeyPrefab;
    public Sprite lightTurnedOnSprite;
    public Material keyMaterial;
    public KeyholeInfo[] keyholesInfo;

    public string fileName;

    public AudioClip bulbLightupSFX;

    public UnityEvent onKeyCreated;
    public UnityEvent onKeyInsertedToKeyhole;
    public UnityEvent onKeyFitsInHoleButTooSmall;
    public UnityEvent onKeyDoesntFitInHole;
    /// <summary>
    /// Raised when the loaded image is wider or taller than 90% of the screen.
    /// </summary>
    public UnityEvent onKeyIsToBigToBeCreated;

    [Inject]
    DiContainer _doContainer;
    [Inject]
    AudioManager _audioManager;
    [Inject]
    VirtualDesktopManager _virtualDesktopManager;
    [Inject]
    ExtendedWindowController _windowController;

    /// <summary>
    /// Filled from file watcher threads and drained in Update, so every access goes through a lock
    /// on the queue itself.
    /// </summary>
    Queue<Action> _invokeOnMainThreadQueue = new Queue<Action>();
    int _numberOfKeyholePixels;
    /// <summary>
    /// Opaque pixel count of the current key after whitening and any resize; it is the denominator
    /// of the fit ratio.
    /// </summary>
    int _numberOfKeyPixels;
    /// <summary>
    /// A struct held in a field, so the assignments in SetKeyholeIndex,
    /// CreatePhysicalObjectFromSprite and DoesSpriteFitInKeyhole all modify this one stored copy
    /// before it is scheduled.
    /// </summary>
    CalculateKeyInsideKeyholeJob _calculateKeyInsideKeyholeJob;
    DesktopSafeKey _safeKey;
    FileSystemWatcher _keyFileWatcher;
    int _currentKeyholeIndex;
    /// <summary>
    /// Allocated as persistent in Initialize and released in OnDestroy; the job increments it and
    /// the fit check resets and reads it.
    /// </summary>
    NativeCounter _pixelsInsideCounter;
    /// <summary>
    /// Item1 is how far the key overlaps the keyhole and Item2 whether the key is large enough; it
    /// is refreshed every frame while a key exists and read when the key is dropped.
    /// </summary>
    public (FitsInside, bool) keyFitsResults { get; private set; }
    public bool keyFitsInKeyhole => keyFitsResults.Item1 == FitsInside.fully && keyFitsResults.Item2;
    public KeyholeInfo currentKeyholeInfo { get; private set; }
    public string filePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName);
    public bool isListeningToFile { get; private set; }
    /// <summary>
    /// For example, a 1080 pixel tall game view on a screen whose real height is 2160 gives 0.5.
    /// </summary>
    public float scaleFactor => (float)Screen.height / _windowController.screenInfo.mainScreen.realHeight;

    private void OnDestroy()
    {
        _pixelsInsideCounter.Dispose();
    }

    void Awake()
    {
    }

    /// <summary>
    /// Builds the job, links its counter, then loads the starting keyhole; SetKeyholeIndex writes
    /// into the job, so it relies on this order.
    /// </summary>
    public void Initialize(int index)
    {
        _calculateKeyInsideKeyholeJob = new CalculateKeyInsideKeyholeJob();
        _pixelsInsideCounter = new NativeCounter(Allocator.Persistent);
        _calculateKeyInsideKeyholeJob.pixelsInside = _pixelsInsideCounter;
        SetKeyholeIndex(index);
    }

    /// <summary>
    /// Queued file reactions run before the fit check so a key rebuilt this frame is measured
    /// straight away.
    /// </summary>
    void Update()
    {
        //INVOKE ON MAIN THREAD 
        lock (_invokeOnMainThreadQueue)
            while (_invokeOnMainThreadQueue.Count > 0)
                _invokeOnMainThreadQueue.Dequeue().Invoke();

        // Update safe key indicator
        if (_safeKey != null)
        {
            // The overlap job is scheduled and completed synchronously, so the result is ready
            // within this frame.
            var fitsResults = DoesSpriteFitInKeyhole(_safeKey.spriteRenderer);
            keyFitsResults = fitsResults;
            switch (keyFitsResults.Item1)
            {
                case FitsInside.no:
                    SetIndicatorBulbAsOff();
                    break;
                case FitsInside.partially:
                    SetIndicatorBulbAsSemiOK();
                    break;
                case FitsInside.fully:
                    SetIndicatorBulbAsOK();
                    break;
                default:
                    break;
            }
        }

    }

    /// <summary>
    /// The key is built before watching starts, so an existing file is shown at once instead of
    /// waiting for its next change.
    /// </summary>
    public void StartListeningToFile()
    {
        string folderAddress = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        string fullPath = Path.Combine(folderAddress, fileName);
        CreateKeyPhysical(fullPath);

        ListenToKeyFileChanges(fullPath, folderAddress, fileName);
        isListeningToFile = true;
    }

    public void StopListeningToFile()
    {
        if (!isListeningToFile)
        {
            return;
        }

        // Disposing stops new events, but actions already queued still run on the next Update.
        _keyFileWatcher?.Dispose();
        _keyFileWatcher = null;

        isListeningToFile = false;
    }

    /// <summary>
    /// The old key is always torn down first; if creation fails _safeKey stays null and Update
    /// skips the fit check.
    /// </summary>
    void CreateKeyPhysical(string fullPath)
    {
        DestroyCurrentKeyObject();
        _safeKey = CreatePhysicalObjectFromSprite(fullPath);
    }

    public void DestroyCurrentKeyObject(float time = 0.5f)
    {
        if (_safeKey != null)
        {
            // The runtime texture and sprite are separate assets from the key's GameObject, so
            // they are destroyed explicitly to free them.
            Destroy(_safeKey.spriteRenderer.sprite.texture);
            Destroy(_safeKey.spriteRenderer.sprite);
            _safeKey.Destroy(time);
            _safeKey = null;
            SetIndicatorBulbAsOff();
        }
    }

    /// <summary>
    /// The watcher filters on the single key file name; both edits and deletions rebuild the key
    /// from the same path.
    /// </summary>
    void ListenToKeyFileChanges(string fullPath, string folderAdddress, string fileName)
    {
        // Create a new FileSystemWatcher and set its properties.
        _keyFileWatcher = new FileSystemWatcher(folderAdddress, fileName);
        // Watch for changes in LastWrite times, and
        // the renaming of files or directories.
        _keyFileWatcher.NotifyFilter = NotifyFilters.LastWrite
            | NotifyFilters.FileName | NotifyFilters.DirectoryName;

        // Add event handlers.
        _keyFileWatcher.Changed += new FileSystemEventHandler((System.Object sender, FileSystemEventArgs e) =>
        {
            // Watcher handlers run on background threads, while the Unity object work in
            // CreateKeyPhysical must happen on the main thread.
            InvokeOnMainThread(() =>
            {
                CreateKeyPhysical(fullPath);
            });
        });
        _keyFileWatcher.Deleted += new FileSystemEventHandler((System.Object sender, FileSystemEventArgs e) =>
        {
            InvokeOnMainThread(() =>
            {
                // After a deletion the rebuild finds no file and CreateSpriteFromFile writes a
                // fresh blank one.
                CreateKeyPhysical(fullPath);
            });
        });

        // Begin watching.
        _keyFileWatcher.EnableRaisingEvents = true;
    }

    void InvokeOnMainThread(Action action)
    {
        lock (_invokeOnMainThreadQueue)
            _invokeOnMainThreadQueue.Enqueue(action);
    }

    /// <summary>
    /// Does nothing if the file exists, so a player's drawing is never overwritten; otherwise
    /// writes a 200x200 all-white PNG that CreateSpriteFromFile turns fully transparent.
    /// </summary>
    public void CreateKeyTextureFile(string filePath)
    {
        if (File.Exists(filePath))
            return;

        Vector2Int dimensions = new Vector2Int(200,200);
        Texture2D tex = new Texture2D(dimensions.x, dimensions.y, TextureFormat.RGBA32, false);
        var fillTextureWhiteJob = new FillTextureWithWhite
        {
            pixels = tex.GetPixelData<Color32>(0),
        };
        var jobHandle = fillTextureWhiteJob.Schedule(dimensions.x * dimensions.y, 4);
        // The job writes straight into the texture's pixel memory, so it must finish before Apply
        // uploads it and EncodeToPNG reads it.
        jobHandle.Complete();

        // Encode texture into PNG
        tex.Apply();
        
        byte[] bytes = tex.EncodeToPNG();
        SafeFileWrite(filePath, bytes);
    }

    /// <summary>
    /// The hit test reads the keyhole's sprite texture as raw Color32 data, while spriteToDisplay
    /// is only what is drawn. Bulbs for all earlier keyholes are lit without sound, so index 2
    /// lights bulbs 0 and 1.
    /// </summary>
    public void SetKeyholeIndex(int index)
    {
        currentKeyholeInfo = keyholesInfo[index];
        _currentKeyholeIndex = index;
        keyholeSpriteRenderer.sprite = currentKeyholeInfo.spriteToDisplay;
        _calculateKeyInsideKeyholeJob.keyholePixels = currentKeyholeInfo.sprite.texture.GetRawTextureData<Color32>();
        _calculateKeyInsideKeyholeJob.keyholeDimensions = new Vector2Int(currentKeyholeInfo.sprite.texture.width, currentKeyholeInfo.sprite.texture.height);
        _numberOfKeyholePixels = CalculatePixelsInSprite(currentKeyholeInfo.sprite.texture.GetPixels32(), currentKeyholeInfo.sprite.texture.width, currentKeyholeInfo.sprite.texture.height);

        TurnOnLightbulbs(index, false);
    }

    /// <summary>
    /// Returns null in two cases: a too-large image, which raises onKeyIsToBigToBeCreated, and a
    /// sprite with no physics shape, which raises no event and frees the sprite and texture.
    /// </summary>
    public DesktopSafeKey CreatePhysicalObjectFromSprite(string filePath)
    {
        Sprite sprite = CreateSpriteFromFile(filePath);

        if (sprite == null)
        {
            onKeyIsToBigToBeCreated.Invoke();
            return null;
        }

        if (sprite.GetPhysicsShapeCount() == 0)
        {
            // Destroy is deferred to the end of the frame, so sprite.texture can still be read on
            // the next line.
            Destroy(sprite);
            Destroy(sprite.texture);
            return null;
        }

        var key = _doContainer.InstantiatePrefabForComponent<DesktopSafeKey>(_safeKeyPrefab, transform);
        // The key is created under this object for Zenject and then detached; detaching keeps its
        // world position, 2.5 units above this object.
        key.transform.position = transform.position + new Vector3(0, 2.5f, 0);
        key.transform.parent = null;
        key.GetComponentInChildren<ForceTransform>().scale = key.transform.localScale;

        key.spriteRenderer.sprite = sprite;
        key.Initialize();
        // The collider is added after the sprite is set so PolygonCollider2D builds its outline
        // from the key sprite's physics shape.
        var collider = key.spriteRenderer.gameObject.AddComponent<PolygonCollider2D>();
        key.desktopCharacter.colliders = new Collider2D[] { collider };

        key.desktopCharacter.canDrag = true;
        key.movementController.collider = collider;

        key.movementController.SetCharacterAsBouncy(true);
        key.movementController.canProcessCollision = false;

        key.movementController.rigidbody.MovePosition(transform.position);

        // The key ignores the player and every collider on this object, so it can be dragged over
        // the keyhole without being pushed away.
        Physics2D.IgnoreCollision(collider, _doContainer.Resolve<PlayerInputController>().characterMovementController.collider);
        foreach (var myCollider in GetComponentsInChildren<Collider2D>())
        {
            Physics2D.IgnoreCollision(collider, myCollider);
        }
        // The job runs once per element of this array, so it must be replaced each time a new key
        // sprite is made.
        _calculateKeyInsideKeyholeJob.keyPixels = sprite.texture.GetRawTextureData<Color32>();
        _calculateKeyInsideKeyholeJob.keyDimensions = new Vector2Int(sprite.texture.width, sprite.texture.height);

        // On release the result computed in the last Update decides the outcome. A partial fit
        // does nothing, and a full fit that is large enough lights bulbs up to
        // _currentKeyholeIndex + 1, for example bulb 0 with sound at index 0.
        key.desktopCharacter.onStopDragging.AddListener(dc =>
        {
            key.movementController.canProcessCollision = false;

            switch (keyFitsResults.Item1)
            {
                case FitsInside.no:
                    onKeyDoesntFitInHole.Invoke();
                    break;
                case FitsInside.partially:
                    break;
                case FitsInside.fully:
                    if (keyFitsResults.Item2)
                    {
                        TurnOnLightbulbs(_currentKeyholeIndex + 1);
                        onKeyInsertedToKeyhole.Invoke();
                    }
                    else
                    {
                        onKeyFitsInHoleButTooSmall.Invoke();
                    }
                    break;
                default:
                    break;
            }
        });

        onKeyCreated.Invoke();
        return key;
    }

    /// <summary>
    /// Destroys only the GameObject; DestroyCurrentKeyObject is the path that also frees the sprite
    /// and texture and clears _safeKey.
    /// </summary>
    public void DestroyCurrentKey()
    {
        Destroy(_safeKey.gameObject);
    }

    public Sprite CreateSpriteFromFile(string filePath)
    {
        if (!File.Exists(filePath))
            CreateKeyTextureFile(filePath);

        // Reset first so an early null return never leaves a count from an earlier key.
        _numberOfKeyPixels = 0;

        // Load texture and validate that is within range, other wise return null
        byte[] data = SafeFileRead(filePath);
        // A 1x1 placeholder; LoadImage resizes it to the decoded image's size.
        Texture2D tempTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        tempTex.LoadImage(data);

        // For example, on a 1280x720 screen an image 700 pixels tall gives 0.97, so it is
        // rejected.
        if ((float)tempTex.width / Screen.width > 0.9f || (float)tempTex.height / Screen.height > 0.9f)
        {
            Destroy(tempTex);
            return null;
        }

        Texture2D tex = new Texture2D(tempTex.width, tempTex.height, TextureFormat.RGBA32, false);
        var pixels = tempTex.GetPixels32();

        // Extract transparent pixels
        for (int i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            // Pure white becomes transparent whatever its alpha, so white acts as the erased
            // colour; any other pixel counts if its alpha is above zero.
            if (pixel.r == 255 && pixel.g == 255 && pixel.b == 255)
            {
                pixel.a = 0;
            }

            if (pixel.a > 0)
            {
                _numberOfKeyPixels++;
            }

            pixels[i] = pixel;
        }

        tex.SetPixels32(pixels);
        tex.Apply();

        //Resize the texture
        if (_virtualDesktopManager.windowController.screenInfo.mainScreen.realHeight > 720)
        {
            float texResizeRatio = 720f / _virtualDesktopManager.windowController.screenInfo.mainScreen.realHeight;
            tex = ResizeTexture(tex, Mathf.RoundToInt(tempTex.width * texResizeRatio), Mathf.RoundToInt(tempTex.height * texResizeRatio));
            _numberOfKeyPixels = 0;
            pixels = tex.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a > 0)
                {
                    _numberOfKeyPixels++;
                }
            }
        }

        int pixelsPerUnit = 64;

        // The pivot is centred, which DoesSpriteFitInKeyhole relies on when it subtracts half the
        // texture size, and the final true asks for a fallback physics shape.
        var sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0, SpriteMeshType.Tight, new Vector4(0, 0, tex.width, tex.height), true);
        return sprite;
    }

    /// <summary>
    /// Blits into a render texture, makes it active so ReadPixels copies it back into a readable
    /// texture, and destroys the input texture, so the caller must use only the result.
    /// </summary>
    Texture2D ResizeTexture(Texture2D texture2D, int targetX, int targetY) 
    {
        RenderTexture rt = new RenderTexture(targetX, targetY, 24);
        RenderTexture.active = rt;
        Graphics.Blit(texture2D, rt);
        Texture2D result = new Texture2D(targetX, targetY, TextureFormat.RGBA32, false);
        result.ReadPixels(new Rect(0, 0, targetX, targetY), 0,0);
        result.Apply(); 
        Destroy(texture2D);
        return result;
    } 

    /// <summary>
    /// Converts the key and keyhole centres to screen points scaled to a 1280x720 reference and
    /// subtracts half of each texture's size to get their lower-left corners. For example, key
    /// centre (700, 400) with a 100x60 texture and keyhole centre (640, 360) with a 200x100 texture
    /// give corners (650, 370) and (540, 310). That makes an offset of (110, 60), so key pixel (0,
    /// 0) is tested against keyhole pixel (110, 60).
    /// </summary>
    public (FitsInside, bool) DoesSpriteFitInKeyhole(SpriteRenderer spriteRenderer)
    {
        Vector2 screenResDiag = new Vector2((float)Screen.width / 1280, (float)Screen.height / 720);

        // Despite its name, keyholeSize holds half of the key texture's size.
        var keyholeSize = new Vector2(_safeKey.spriteRenderer.sprite.texture.width * 0.5f, _safeKey.spriteRenderer.sprite.texture.height * 0.5f);
        var keyholeHoleSize = new Vector2(keyholeSpriteRenderer.sprite.texture.width * 0.5f, keyholeSpriteRenderer.sprite.texture.height * 0.5f);

        var keySpriteOffset = (Vector2)Camera.main.WorldToScreenPoint(_safeKey.transform.position) / screenResDiag - keyholeSize;
        var keyholeSpriteOffset = (Vector2)Camera.main.WorldToScreenPoint(keyholeSpriteRenderer.transform.position) / screenResDiag - keyholeHoleSize;
        var keyNegKeyholeOffset = new Vector2(keySpriteOffset.x - keyholeSpriteOffset.x, keySpriteOffset.y - keyholeSpriteOffset.y);
        _calculateKeyInsideKeyholeJob.keyAndKeyholeRelativeDistance = new Vector2Int((int)keyNegKeyholeOffset.x, (int)keyNegKeyholeOffset.y);

        // The counter accumulates across runs, so it is zeroed before each run.
        _pixelsInsideCounter.Count = 0;
        var jobHandle = _calculateKeyInsideKeyholeJob.Schedule(_calculateKeyInsideKeyholeJob.keyPixels.Length, 4);
        jobHandle.Complete();

        int pixelsInside = _pixelsInsideCounter.Count;
        // For example, a 1000 pixel key with 900 inside gives 0.9, a full fit; with a 4000 pixel
        // keyhole, 1000 / 4000 = 0.25 is below a 0.5 threshold, so it is too small. A key with no
        // opaque pixels gives NaN here, which fails the comparison.
        if ((float)pixelsInside / _numberOfKeyPixels > percentOfPixelsThatMustBeInside)
        {
            if((float)_numberOfKeyPixels / _numberOfKeyholePixels < currentKeyholeInfo.keySizePercentageThreshold)
            {
                return (FitsInside.fully, false);
            }

            return (FitsInside.fully, true);
        }

        // Any overlap at all counts as partial.
        return (pixelsInside > 0 ? FitsInside.partially : FitsInside.no, false);
    }

    /// <summary>
    /// Counts the pixels with non-zero alpha, the same opacity test the job applies to the keyhole.
    /// </summary>
    int CalculatePixelsInSprite(Color32[] pixels, int width, int height)
    {
        int pixelsInside = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (pixels[y * width + x].a != 0)
                {
                    pixelsInside++;
                }
            }
        }
        return pixelsInside;
    }

    /// <summary>
    /// The division is integer division before the conversion to float, so index 7 with width 3
    /// gives (1, 2).
    /// </summary>
    public static Vector2Int Get2DIndexFrom1DIndex(int oneDimensionalArrayIndex, Vector2Int dimensions)
    {
        float x = oneDimensionalArrayIndex % dimensions.x;
        float y = oneDimensionalArrayIndex / dimensions.x;
        return new Vector2Int((int)x, (int)y);
    }

    /// <summary>
    /// The inverse mapping, so (1, 2) with width 3 gives 7.
    /// </summary>
    public static int Get1DIndexFrom2DIndex(Vector2Int indices, Vector2Int dimensions)
    {
        return (indices.y * dimensions.x) + indices.x; // width * row (i.e. y) + x
    }

    public void SetIndicatorBulbAsOK()
    {
        keyholeIndicatorRenderer.color = Color.green;
    }

    public void SetIndicatorBulbAsSemiOK()
    {
        keyholeIndicatorRenderer.color = Color.yellow;
    }

    public void SetIndicatorBulbAsOff()
    {
        keyholeIndicatorRenderer.color = Color.black;
    }

    /// <summary>
    /// Only ever sets bulbs on, never off, and plays the sound only when at least one bulb is
    /// requested and sfx is true.
    /// </summary>
    void TurnOnLightbulbs(int amount, bool sfx = true)
    {
        for (int i = 0; i < amount; i++)
        {
            finishedLightbulbs[i].sprite = lightTurnedOnSprite;
        }

        if(amount > 0 & sfx)
            _audioManager.PlaySoundOneShot(bulbLightupSFX, 0.7f);
    }

    /// <summary>
    /// Retries only sharing or lock errors, sleeping 100 ms between tries; the 21st failure
    /// rethrows, so a locked file can block the calling thread for about two seconds.
    /// </summary>
    byte[] SafeFileRead(string filePath)
    {
        int retryCounter = 0;
        // Cannot access file when it is locked by OS or other process. So see if it is locked and retry after 100ms
        while (true)
        {
            try
            {
                return File.ReadAllBytes(filePath);
            }
            catch (IOException exception)
            {
                if (!IsFileLocked(exception))
                    throw;
                if (++retryCounter > 20)
                    throw;
                System.Threading.Thread.Sleep(100);
            }

        }

    }

    /// <summary>
    /// Same retry rule as SafeFileRead; the break after the try is reached only when the write
    /// succeeds.
    /// </summary>
    void SafeFileWrite(string filePath, byte[] pngTexture)
    {
        int retryCounter = 0;
        // Cannot access file when it is locked by OS or other process. So see if it is locked and retry after 100ms
        while(true)
        {
            try
            {
                File.WriteAllBytes(filePath, pngTexture);
            }
            catch (IOException exception)
            {
                if (!IsFileLocked(exception))
                    throw;
                if (++retryCounter > 20)
                    throw;
                System.Threading.Thread.Sleep(100);
                continue;
            }
            break;
        }
    }

    static bool IsFileLocked(IOException exception)
    {
        // Keeps the low 16 bits of the HRESULT, which hold the Win32 error code; 32 and 33 are the
        // sharing and lock violation codes.
        int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
        return errorCode == 32 || errorCode == 33;
    }

    /// <summary>
    /// Runs once per key pixel: transparent pixels are skipped, the pixel is shifted by the offset
    /// into keyhole coordinates, and pixels landing outside the keyhole are dropped. A hit counts
    /// only when the keyhole pixel there is opaque, and both arrays are read row by row from the
    /// bottom row, matching screen y pointing up.
    /// </summary>
    struct CalculateKeyInsideKeyholeJob : IJobParallelFor
    {
        [ReadOnly] public Vector2Int keyAndKeyholeRelativeDistance;
        [ReadOnly] public Vector2Int keyDimensions;
        [ReadOnly] public Vector2Int keyholeDimensions;
        [ReadOnly] public NativeArray<Color32> keyPixels;
        [ReadOnly] public NativeArray<Color32> keyholePixels;
        [NativeDisableParallelForRestriction]
        public NativeCounter.Concurrent pixelsInside;

        public void Execute(int index)
        {
            if (keyPixels[index].a == 0)
                return;

            Vector2Int indices2D = Get2DIndexFrom1DIndex(index, keyDimensions);
            Vector2Int indicesToKeyhole = new Vector2Int(indices2D.x + keyAndKeyholeRelativeDistance.x, indices2D.y + keyAndKeyholeRelativeDistance.y);

            if (indicesToKeyhole.x < 0 || indicesToKeyhole.y < 0 || indicesToKeyhole.x >= keyholeDimensions.x || indicesToKeyhole.y >= keyholeDimensions.y)
                return;

            int index1D = (indicesToKeyhole.y * keyholeDimensions.x) + indicesToKeyhole.x; // width * row (i.e. y) + x

            if (keyholePixels[index1D].a != 0)
            {
                pixelsInside.Increment();
            }
        }
    }

    /// <summary>
    /// Writes white into each element of the texture's own pixel memory, one pixel per job index.
    /// </summary>
    struct FillTextureWithWhite : IJobParallelFor
    {
        [NativeDisableParallelForRestriction]
        public NativeArray<Color32> pixels;

        public void Execute(int index)
        {
            pixels[index] = Color.white;
        }
    }

    struct FindPixelClustersInTexture : IJob
    {
        public void Execute()
        {
            Queue<Vector2Int> pixelsToProcess = new Queue<Vector2Int>();
            Dictionary<Vector2Int, PixelCluster> pixelClusters = new Dictionary<Vector2Int, PixelCluster>();
            pixelsToProcess.Enqueue(Vector2Int.zero);
            pixelClusters.Add(Vector2Int.zero, new PixelCluster());

            do
            {
                var currentPixel = pixelsToProcess.Dequeue(); // will always contain a value here because of do while
                EnqueueIfNotContained(currentPixel, currentPixel + Vector2Int.right, ref pixelsToProcess, ref pixelClusters);
                EnqueueIfNotContained(currentPixel, currentPixel + Vector2Int.down, ref pixelsToProcess, ref pixelClusters);
                EnqueueIfNotContained(currentPixel, currentPixel + Vector2Int.left, ref pixelsToProcess, ref pixelClusters);
                EnqueueIfNotContained(currentPixel, currentPixel + Vector2Int.up, ref pixelsToProcess, ref pixelClusters);
            } while (pixelsToProcess.Count > 0);
        }
        private static void EnqueueIfNotContained(Vector2Int previousPixel, Vector2Int pixelPos, ref Queue<Vector2Int> pixelsToProcess, ref Dictionary<Vector2Int, PixelCluster> pixelClusters)
        {
            if (pixelClusters.ContainsKey(pixelPos))
                return;

            pixelClusters[previousPixel].AddPixel(pixelPos);
        }

        struct PixelCluster
        {
            public void AddPixel(Vector2Int pixel)
            {

            }
        }
    }

    struct NearestNeighbourTextureRescale : IJobParallelFor
    {
        [ReadOnly] public Vector2Int currentDimensions;
        [ReadOnly] public Vector2Int newDimensions;
        [ReadOnly] public NativeArray<Color32> sourcePixels;
        [NativeDisableParallelForRestriction]
        public NativeArray<Color32> newPixels;
        [ReadOnly] public float scaleRatio;

        public void Execute(int index)
        {
            var newIndctiesFrom1D = Get2DIndexFrom1DIndex(index, newDimensions);
            int sourceIndex = Get1DIndexFrom2DIndex(new Vector2Int(Mathf.RoundToInt(newIndctiesFrom1D.x * scaleRatio), Mathf.RoundToInt(newIndctiesFrom1D.y * scaleRatio)), currentDimensions);
            var sourcePixel = sourcePixels[sourceIndex];
            newPixels[index] = sourcePixel;
        }
    }

    [Serializable]
    public class KeyholeInfo
    {
        /// <summary>
        /// The texture the overlap test reads; spriteToDisplay is what the keyhole renderer shows.
        /// </summary>
        public Sprite sprite;
        public Sprite spriteToDisplay;
        /// <summary>
        /// The minimum ratio of key pixels to keyhole pixels needed for a full fit to count as
        /// large enough.
        /// </summary>
        public float keySizePercentageThreshold = 0.5f;
    }
}
