/*
 * Writes game files to the player's disk, watches them, and checks files dropped back onto the
 * game window. CreateFiles writes each start-up file whose dialogue variable says it was not
 * dropped yet. Each creation stores an MD5 hash of the content and starts a FileSystemWatcher on
 * the file. Any change or deletion a watcher reports is passed to Update, which runs the glitch
 * sequence on the main thread; that sequence ends by quitting. WaitForFileDragCoroutine waits for
 * a matching drop, sets the file's dialogue variable and stops watching the file.
 * CreateFile4FolderHierarchy builds a seeded random folder tree on a worker task, then creates
 * lumiFiles[3] inside it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Kirurobo;
using UnityEngine;
using Yarn.Unity;
using Zenject;

public class LumiFileManager : MonoBehaviour
{
    /* ======================================================================== */
    // Fields

    public LumiFile[] lumiFiles;
    [SerializeField] AudioClip fileDropSFX;
    [SerializeField] ParticleSystem glitchParticleSystemPrefab;

    /* ======================================================================== */
    // Private

    /// <summary>Used to check the FileSystemWatcher's. Can be removed once the .NET Framework is upgraded to .NET 4.0</summary>
    FileSystemWatcher[] _fileWatchers;

    /// <summary>Quick solution for having the FileSystemWatcher run on the main thread to be able to start coroutines. Will be safer to start the delete animation/dialogue from an update loop.</summary>
    Action _onFileDeletedCallback;

    /// <summary>
    /// Cleared by a matching drop or by SimulateFileDropped; WaitForFileDragCoroutine polls it to
    /// finish.
    /// </summary>
    public bool isWaitingForFile { get; set; }

    /* ======================================================================== */
    // Injections

#pragma warning disable 0649

    [Inject] ExtendedWindowController _windowController;
    [Inject] AudioManager _audioManager;
    [Inject] DialogueRunner _dialogueRunner;
    [Inject] DiContainer _diContainer;
    [Inject] SaveManager _saveManager;
    [Inject] IGameStoreService _gameStore;

#pragma warning restore 0649

    /* ======================================================================== */
    // Unity methods

    void Update()
    {
        // Watcher events arrive on a worker thread and only store the callback; running it here
        // keeps coroutines and Unity calls on the main thread. _OnFileDeleted clears the callback
        // at once, so each event runs it once.
        if (_onFileDeletedCallback != null)
        {
            _onFileDeletedCallback();
        }
    }

    public void CreateFiles(Action onComplete)
    {
        StartCoroutine(_CreateFiles(onComplete));
    }

    IEnumerator _CreateFiles(Action onComplete)
    {
        // A save resting on the "GlitchBall" node resets file1Dropped, so file 1 is written again.
        if (_dialogueRunner.variableStorage.GetValue("file1Dropped").AsBool && _saveManager.currentGameSave.states.storyState.currentDialogueNodeName == "GlitchBall")
        {
            _dialogueRunner.variableStorage.SetValue("file1Dropped", false);
        }

        // A new array sized to lumiFiles; index i holds the watcher of lumiFiles[i].
        _fileWatchers = new FileSystemWatcher[lumiFiles.Length];
        for (int i = 0; i < lumiFiles.Length; i++)
        {
            if (lumiFiles[i].createFileOnStart)
            {
                // Dialogue variables are 1-based: lumiFiles[0] is tracked by file1Dropped. Files
                // are created one after another, and each is waited on before the next.
                if (!_dialogueRunner.variableStorage.GetValue($"file{i + 1}Dropped").AsBool)
                {
                    yield return _CreateLumiFile(i, null);
                }
            }
        }

        onComplete?.Invoke();
    }

    public string GetShortcutPath(int fileIndex)
    {
        LumiFile file = lumiFiles[fileIndex];
        return Path.Combine(Application.dataPath, file.shortcutPath);
    }

    public void CreateLumiFile(int fileIndex, Action onComplete = null)
    {
        StartCoroutine(_CreateLumiFile(fileIndex, onComplete));
    }

    IEnumerator _CreateLumiFile(int fileIndex, Action onComplete)
    {
        // From stage 10 on, nothing is written, hashed or watched, and onComplete is not invoked.
        if (_saveManager.currentGameSave.stageIndex >= 10) { yield break; }

        LumiFile file = lumiFiles[fileIndex];

        string path = file.isSpecialFolder ? KnownFolders.GetPath(file.specialFolder) : file.targetFolderPath;
        // Joined with a backslash, so the path uses Windows separators.
        string filePath = path + "\\" + file.name;

        // Textures are written as PNG; the same bytes are hashed below for the drop check.
        byte[] data = file.sourceFileType == SourceFileType.texture ? file.textureContent.EncodeToPNG() : file.textContent.bytes;

        if (file.isShortcut)
        {
            bool wait = true;
            // Shortcut creation reports back through a callback; the loop yields each frame until
            // it fires.
            _windowController.CreateShortcut(location: path, fileName: file.name, target: Path.Combine(Application.dataPath, file.shortcutPath),
                callback: () => wait = false);

            while (wait)
            {
                yield return null;
            }
        }
        else
        {
            int writeAttempts = 0;
            int maxWriteAttempts = 20;
            // A failed write is retried every 0.1 s. After 20 failed attempts, about 1.9 s of
            // waiting, the error is logged and creation carries on without the file.
            var wait = new WaitForSeconds(0.1f);

            bool stop = false;
            while (!stop)
            {
                try
                {
                    File.WriteAllBytes(filePath, data);
                    stop = true;
                }
                catch (Exception e)
                {
                    writeAttempts++;
                    if (writeAttempts >= maxWriteAttempts)
                    {
                        Debug.LogError(e.Message);
                        stop = true;
                    }
                }

                if (!stop)
                {
                    yield return wait;
                }
            }
        }

        file.hash = GetHashForByteArray(data);

        // Shortcuts are watched under their .lnk name.
        WatchFile(fileIndex, path, file.name + (file.isShortcut ? ".lnk" : ""));

        onComplete?.Invoke();
    }

    void WatchFile(int fileIndex, string path, string fileName)
    {
        // Reuse the existing file watcher for this file
        if (_fileWatchers[fileIndex] != null)
        {
            // An existing watcher is re-enabled with its original folder and name; the path and
            // fileName arguments are not used.
            _fileWatchers[fileIndex].EnableRaisingEvents = true;
            return;
        }

        FileSystemWatcher watcher = new FileSystemWatcher(path, fileName);
        _fileWatchers[fileIndex] = watcher;

        // Changed and Deleted both go to OnChanged, so editing the file starts the same sequence
        // as deleting it.
        watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
        watcher.Changed += OnChanged;
        watcher.Deleted += OnChanged;
        watcher.EnableRaisingEvents = true;
    }

    public void ToggleWatchFiles(bool enabled)
    {
        // Before CreateFiles there is no array, so this does nothing.
        if (_fileWatchers == null)
        {
            return;
        }

        foreach (FileSystemWatcher fileWatcher in _fileWatchers)
        {
            if (fileWatcher != null)
            {
                fileWatcher.EnableRaisingEvents = enabled;
            }
        }
    }

    public void CreateFile4FolderHierarchy(string rootFolder, int[] filePathIndicies, Action onComplete)
    {
        // Runs on a worker task, so the thousands of folders are made off the main thread. It
        // writes lumiFiles[3]'s name and folder, which the coroutine only reads after the task
        // completes.
        Task task = new Task(() =>
        {
            if (!Directory.Exists(rootFolder))
            {
                Directory.CreateDirectory(rootFolder);
            }

            // A fixed seed makes the generated names repeat from run to run.
            System.Random random = new System.Random(755);
            char[] alphaNumericArray = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".ToCharArray();

            int openFolderDepth = 3;

            // Depth 3 yields 30 folders, each holding 10 folders, each holding 10 more, and one
            // file in each of the 3,000 innermost folders. So filePathIndicies needs three indices
            // to reach a folder with a file.
            CreateRandomFileTree(rootFolder, 30, openFolderDepth, ref random, ref alphaNumericArray);

            // Follows one index per level. The generated files have no extension, so the first
            // file name without a dot becomes file 4's name.
            string path = GetLastFolderFromPath(rootFolder, filePathIndicies, 0);

            foreach (var filePath in Directory.GetFiles(path))
            {
                if (!Path.GetFileName(filePath).Contains("."))
                {
                    lumiFiles[3].name = Path.GetFileName(filePath);
                    break;
                }
            }

            lumiFiles[3].targetFolderPath = path;
        });

        task.Start();

        StartCoroutine(_CreateFile4FolderHierarchy(task, onComplete));
    }

    IEnumerator _CreateFile4FolderHierarchy(Task task, Action onComplete)
    {
        // Waits until the task has finished, whether it succeeded or not.
        do
        {
            // The do-while yields at least one frame before checking, even when the task has
            // already finished.
            yield return null;
        } while (!task.IsCompleted);

        // On failure the error is logged and onComplete still runs, but lumiFiles[3] is not
        // created.
        if (task.IsFaulted)
        {
            Debug.LogException(task.Exception);
            onComplete?.Invoke();
            yield break;
        }

        yield return new WaitForSeconds(0.25f);

        // Only starts the creation coroutine, so onComplete below can run before the file is
        // written and watched.
        CreateLumiFile(3);
        onComplete?.Invoke();
    }

    void OnChanged(object source, FileSystemEventArgs e)
    {
        // Runs on the watcher's thread and only records the work for Update.
        _onFileDeletedCallback = OnFileDeleted;
    }

    [ContextMenu("Simulate file deletion")]
    void OnFileDeleted()
    {
        StartCoroutine(_OnFileDeleted());
    }

    IEnumerator _OnFileDeleted()
    {
        _onFileDeletedCallback = null;
        // The player is resolved from the container by id 0.
        PlayerInputController player = _diContainer.ResolveId<PlayerInputController>(0);

        // Outside the GlitchBall node the player is locked to the corrupted animation with glitch
        // particles attached. On that node the player is parented to the LumiGlitchBall object and
        // its sprite is hidden.
        if (_dialogueRunner.CurrentNodeName != "GlitchBall")
        {
            player.characterRenderer.animationSystem.SetAnimationByName("corrupted");
            player.characterRenderer.animationSystem.lockCurrentAnimation = true;

            Transform particleSystem =
                Instantiate(glitchParticleSystemPrefab, player.transform).transform;
            particleSystem.localPosition = new Vector3(0f, 0.5f, -0.2f);
        }
        else
        {
            player.characterRenderer.trailRendererController.enabled = false;
            player.transform.parent = GameObject.Find("LumiGlitchBall").transform;
            player.transform.localPosition = Vector3.zero;
            player.spriteRenderer.gameObject.SetActive(false);
        }

        ((YarnDialogueUIRouter)_dialogueRunner.dialogueUI).readDelay /= 5;

        // A running dialogue is stopped so LumiFiledDeleted can start.
        if (_dialogueRunner.IsDialogueRunning) { _dialogueRunner.Stop(); }

        _dialogueRunner.StartDialogue("LumiFiledDeleted");
        _gameStore.UnlockAchievement("MurderLumi", true);

        // Real-time wait, unaffected by time scale. Application.Quit then has no effect in the
        // editor.
        yield return new WaitForSecondsRealtime(2f);

        Application.Quit();
    }

    /// <summary>
    /// A 16-byte MD5 digest of the bytes written; dropped files are compared with it through
    /// SequenceEqual.
    /// </summary>
    byte[] GetHashForByteArray(byte[] data)
    {
        using (var md5 = MD5.Create())
        {
            return md5.ComputeHash(data);
        }
    }

    byte[] GetHashForFile(string path)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = File.OpenRead(path))
            {
                return md5.ComputeHash(stream);
            }
        }
    }

    public IEnumerator WaitForFileDragCoroutine(int fileIndex, Action onComplete = null)
    {
        LumiFile file = lumiFiles[fileIndex];

        // One WaitForEndOfFrame instance is reused for every polling step.
        WaitForEndOfFrame waitFrame = new WaitForEndOfFrame();
        isWaitingForFile = true;
        _windowController.enableFileDrop = true;

        // Declared before it is assigned so the lambda can unsubscribe itself.
        Kirurobo.UniWinApi.FilesDropped onFileDrag = null;
        onFileDrag = filePaths =>
        {
            // Paths that no longer exist and folders are skipped; the first path that passes ends
            // the loop.
            foreach (var filePath in filePaths)
            {
                Debug.Log($"file path: {filePath}");

                if (!File.Exists(filePath))
                {
                    Debug.LogError("File somehow no longer exists while dragging: " + filePath);
                    continue;
                }

                if ((File.GetAttributes(filePath) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    continue;
                }

                bool sequencePassed = false;

                bool deleteFile = true;
                // Without a stored hash, as when creation was skipped from stage 10 on, any
                // dropped file passes and none is deleted.
                if (file.hash == null)
                {
                    Debug.LogError("file " + file.name + " has no hash for some reason. This is critical! Setting the test to true as fallback");
                    sequencePassed = true;
                    deleteFile = false;
                }

                if (!sequencePassed)
                {
                    // A named file passes when the dropped file's MD5 equals the stored hash, so a
                    // renamed copy passes and an edited one does not.
                    if (!string.IsNullOrEmpty(file.name))
                    {
                        sequencePassed = GetHashForFile(filePath).SequenceEqual(file.hash);
                    }
                    else
                    {
                        // With no name, the path becomes the target folder plus a backslash. With
                        // target folder F, a file F\x passes and F\sub\x does not, and nothing is
                        // deleted.
                        string path = file.isSpecialFolder ? KnownFolders.GetPath(file.specialFolder) : file.targetFolderPath;
                        path += "\\" + file.name;

                        if (path == Path.GetDirectoryName(filePath) || path == Path.GetDirectoryName(filePath) + "\\")
                        {
                            sequencePassed = true;
                        }
                        deleteFile = false;
                    }
                }

                if (sequencePassed)
                {
                    isWaitingForFile = false;
                    _audioManager.PlaySoundOneShot(fileDropSFX, 0.7f);
                    _dialogueRunner.variableStorage.SetValue("file" + (fileIndex + 1) + "Dropped", true);

                    // The watcher is disposed first so that deleting the file below does not start
                    // the deletion sequence.
                    _fileWatchers[fileIndex]?.Dispose();
                    _fileWatchers[fileIndex] = null;

                    if (deleteFile)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception e)
                        {
                            Debug.LogError($"Can't delete Lumi file: {e.Message}");
                        }
                    }

                    // Unsubscribes so later drops are ignored.
                    _windowController.OnFilesDropped -= onFileDrag;
                    break;
                }
            }
        };

        _windowController.OnFilesDropped += onFileDrag;

        // Also ends when SimulateFileDropped clears the flag.
        while (isWaitingForFile)
        {
            yield return waitFrame;
        }

        onComplete?.Invoke();
    }

    void OnApplicationQuit()
    {
        // Quick check incase the Lumi file manager hasn't been initialized
        if (_fileWatchers == null) { return; }

        foreach (FileSystemWatcher fileWatcher in _fileWatchers)
        {
            if (fileWatcher != null)
            {
                fileWatcher.Dispose();
            }
        }
    }

    [ContextMenu("SimulateFileDropped")]
    public void SimulateFileDropped()
    {
        isWaitingForFile = false;
    }

    static void CreateRandomFileTree(string path, int amount, int folderDepth, ref System.Random random, ref char[] alphaNumericArray)
    {
        // At depth 0 a single file with a random 6-character name is created; amount is ignored
        // there.
        if (folderDepth == 0)
        {
            string createdPath = Path.Combine(path, GetRandomAlphaNumericString(ref random, ref alphaNumericArray));
            try
            {
                if (!File.Exists(createdPath))
                {
                    File.Create(createdPath).Dispose();
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
        }
        else
        {
            // Levels below the first get 10 children each, whatever amount is passed in.
            folderDepth--;

            for (int i = 0; i < amount; i++)
            {
                string childDirectory = GetRandomAlphaNumericString(ref random, ref alphaNumericArray);
                string createdPath = Path.Combine(path, childDirectory);
                // A repeated random name reuses the existing folder.
                if (!Directory.Exists(createdPath))
                {
                    Directory.CreateDirectory(createdPath);
                }

                CreateRandomFileTree(createdPath, 10, folderDepth: folderDepth, random: ref random, alphaNumericArray: ref alphaNumericArray);
            }
        }
    }

    internal static string GetLastFolderFromPath(string path, int[] indices, int currentIndex)
    {
        if (currentIndex >= indices.Length)
        {
            return path;
        }

        var directories = Directory.GetDirectories(path);
        // Picks a folder by its position in Directory.GetDirectories; an index past the end
        // throws.
        path = directories[indices[currentIndex]];

        currentIndex++;
        return GetLastFolderFromPath(path, indices, currentIndex);
    }

    static string GetRandomAlphaNumericString(ref System.Random random, ref char[] alphaNumericArray)
    {
        string output = "";

        // Six characters from 36 symbols give 36^6 = 2,176,782,336 possible names.
        for (int i = 0; i < 6; i++)
        {
            output = output + alphaNumericArray[random.Next(alphaNumericArray.Length)].ToString();
        }

        return output;
    }

    [Serializable]
    public class LumiFile
    {
        public bool createFileOnStart;
        public string name;

        public SourceFileType sourceFileType;
        public Texture2D textureContent;        // This LumiFile may contain either content
        public TextAsset textContent;           // Or text content

        /// <summary>
        /// Set at runtime when the file is created. As a property it is not serialized by Unity, so
        /// it stays null until then.
        /// </summary>
        public byte[] hash { get; set; }

        // Targeting special folders and shortcuts are mutually exclusive.
        public bool isSpecialFolder;
        public string targetFolderPath;
        /// <summary>
        /// Used instead of targetFolderPath when isSpecialFolder is set.
        /// </summary>
        public KnownFolder specialFolder;

        public bool isShortcut;
        /// <summary>
        /// Relative to Application.dataPath; the shortcut targets the combined path.
        /// </summary>
        public string shortcutPath;
    }

    public enum SourceFileType
    {
        texture,
        text
    }
}
