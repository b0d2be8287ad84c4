/*
 * Runs a hot-and-cold folder search: StartGame turns a root folder and one subdirectory index per
 * level into an expected chain of lowercase, forward-slash paths, then starts a polling loop. Each
 * poll asks the injected window controller for the open folder window's state, rescales its icon
 * rectangles, and, when the folder has changed, rebuilds targetIcons and raises the enter events.
 * Update uses the latest gameData every frame to find the target icon nearest the mouse and
 * reports it through onUpdate or onClosestIconOutsideMainscreen. StartGame must run before any
 * polling, and StopGame ends the loop at the next scheduled poll.
 */
using SharedOutcoreLibraries;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using Zenject;
using Debug = UnityEngine.Debug;

public class SonarGame : MonoBehaviour 
{
    /// <summary>
    /// Debug mode pools sprites in Awake and, in play, draws them over the icon rectangles of the
    /// current folder.
    /// </summary>
    [Header("Debug")]
    [SerializeField] private bool _debugMode = false;
    [SerializeField] private SpriteRenderer _folderDebugPrefab;
    
    public UnityEvent onEnteredRoot;
    public UnityEvent onClosestIconOutsideMainscreen;
    public UnityEvent<int> onEnterCorrectFolder;
    public UnityEvent<int, int> onEnterIncorrectFolder;
    public UnityEvent onExitHierarchy;
    public UnityEvent<TargetIcon> onUpdate;
    
    public bool isPlaying { get; private set; }
    /// <summary>
    /// False when no targets exist, or when the last proximity check found the folder window
    /// closed, minimized or covered at the cursor.
    /// </summary>
    public bool isSonarActive { get { return targetIcons.Count > 0 && _isSonarActive; } }
    /// <summary>
    /// Keyed by the icon's subfolder index in the current folder; the file chosen in a deep wrong
    /// folder is always stored under key 1.
    /// </summary>
    public Dictionary<int, TargetIcon> targetIcons { get; private set; } = new Dictionary<int, TargetIcon>();
    public HotAndColdGameData gameData { get; private set; }
    public string currentFolderTitle 
    { 
        get
        {
            // Null after leaving the hierarchy, so the title is empty then.
            if (string.IsNullOrEmpty(_currentDirectory))
            {
                return "";
            }
            // Takes the last path segment, e.g. "c:\games\maps" becomes "c:/games/maps" and then
            // "maps".
            var title = _currentDirectory.Replace("\\", "/");
            return title.Substring(title.LastIndexOf("/") + 1);
        }
    } 
    
    [Inject] private ExtendedWindowController _windowController;
    [Inject] private VirtualDesktopManager _virtualDesktopManager;
    
    /// <summary>
    /// Used as the minimum time in seconds between the starts of two data requests, not as a count
    /// per second.
    /// </summary>
    public float refreshRatePerSecond = 0.1f;

    /// <summary>
    /// Entry 0 is the lowercase root; entry i is the expected folder i levels below it.
    /// </summary>
    private string[] _correctFolderHierarchy;
    private string _currentDirectory;
    /// <summary>
    /// One subdirectory index per level; its length is the number of levels below the root.
    /// </summary>
    private int[] _filePathIndicies;
    private bool _isSonarActive = false;
    private Stopwatch _stopWatch = new Stopwatch(); 
    
    private List<SpriteRenderer> _debugFolders;
    private SpriteRenderer _debugCursor; 
    private bool _debugModeRendering;
    private string _rootFolderName;
    private string _rootFolderNameLower;

    private void Update()
    {
        if (!isPlaying || gameData == null)
        {
            return;
        }
        
        ProcessDebugMode(gameData);
        
        CheckHowCloseTheCursorIsToTheRightFolder(gameData);
    }

    private void Awake()
    {
        // Builds a hidden pool of 50 folder sprites, so at most 50 icons are drawn, plus a small
        // red cursor sprite.
        if (_debugMode)
        {
            _debugFolders = new List<SpriteRenderer>();
            var amount = 50;
            for (var i = 0; i < amount; ++i)
            {
                var instantiated = Instantiate(_folderDebugPrefab);
                _debugFolders.Add(instantiated);
                instantiated.gameObject.SetActive(false);
            }
            _debugCursor = Instantiate(_folderDebugPrefab);
            _debugCursor.gameObject.SetActive(false);
            _debugCursor.transform.localScale = new Vector3(0.1f, 0.1f, 0.1f);
            _debugCursor.color = Color.red;
            _debugCursor.name = "Debug cursor";
        }
    }

    /// <summary>
    /// ToLower under a Turkish culture maps "I" to dotless "ı"; replacing it keeps lowered paths
    /// comparable with names that use a dotted "i".
    /// </summary>
    private string ApplyTurkishFix(string input)
    {
        //lower turkish i - Outcore uses English ones but works on any OS with any locale
        return input.Replace("ı", "i");
    }
    
    /// <summary>
    /// Each index must be valid for its level: the expected child is read straight out of the
    /// GetDirectories() array, so an index at or past the subdirectory count throws before any
    /// polling starts.
    /// </summary>
    public void StartGame(string rootFolder, int[] filePathIndicies)
    {
        _debugModeRendering = _debugMode;
        
        isPlaying = true;
        
        _filePathIndicies = filePathIndicies;
        
        // Example: root "C:\Game" with indices [2, 0] gives three entries: "c:/game", the third
        // subdirectory of it, then the first subdirectory of that, all lowercased.
        _correctFolderHierarchy = new string[filePathIndicies.Length + 1];
        
        rootFolder = rootFolder.Replace("\\", "/");
        rootFolder = rootFolder.ToLower();
        _correctFolderHierarchy[0] = rootFolder;
            
        for (var i = 1; i < _correctFolderHierarchy.Length; ++i)
        {
            // Each entry has ApplyTurkishFix applied before it is used as the parent for the next
            // level; the last entry is handled after the loop.
            if (_correctFolderHierarchy[i - 1] != null)
            {
                _correctFolderHierarchy[i - 1] = ApplyTurkishFix(_correctFolderHierarchy[i - 1]);
            }
            
            var correctFolderRoot = _correctFolderHierarchy[i - 1];

            Debug.Log("Trying to get subdirectories for path: " + correctFolderRoot);
            
            var folder = new DirectoryInfo(correctFolderRoot);

            //NoAccess exception fix - try to read all folders on subdirectory path and see if they work
            var subDir = correctFolderRoot;
            // Walks from the path up to its drive root, logging whether each ancestor exists, so
            // an access failure can be traced in the log.
            while (true)
            {
                Debug.LogWarning(subDir + " exists: " + Directory.Exists(subDir));
                if (Directory.GetParent(subDir) == null)
                {
                    break;
                }
                subDir = Directory.GetParent(subDir).FullName;
            }
            //NoAccess exception fix end
            
            _correctFolderHierarchy[i] = folder.GetDirectories()[filePathIndicies[i - 1]].FullName.Replace("\\", "/");
            _correctFolderHierarchy[i] = _correctFolderHierarchy[i].ToLower();
        }
        if (_correctFolderHierarchy[_correctFolderHierarchy.Length - 1] != null)
        {
            _correctFolderHierarchy[_correctFolderHierarchy.Length - 1] = ApplyTurkishFix(_correctFolderHierarchy[_correctFolderHierarchy.Length - 1]);   
        }

        // rootFolder is already lowercase here, so both fields hold the same name;
        // GetRelativeFolderDepth searches paths for it.
        _rootFolderName = rootFolder.Substring(rootFolder.LastIndexOf("/") + 1);
        _rootFolderNameLower = _rootFolderName.ToLower();

        // Starts the polling loop; isPlaying is already true, so the first GetGameData schedules
        // the next poll.
        GetGameData();
    }

    public void StopGame()
    {
        // Only clears the flag; a pending GetGameDataNextFrame checks it and stops requesting.
        isPlaying = false;

        if (_debugMode)
        {
            for (var i = 0; i < _debugFolders.Count; ++i)
            {
                _debugFolders[i].gameObject.SetActive(false);
            }
        }
    }

    private void GetGameData()
    {
        // Timed from the request's start so GetGameDataNextFrame can subtract the time already
        // spent.
        _stopWatch.Restart();
        
        Debug.Log("sonar game: starting to get game data");

        _windowController.GetHotColdGameData(_correctFolderHierarchy, result =>
        {
            Debug.Log("sonar game: received data from WU");
            
            if (result.currentFolderURL != null)
            {
                result.currentFolderURL = ApplyTurkishFix(result.currentFolderURL);   
            }
            
            // account for current screen scale
            for (var j = 0; j < result.currentFolderIcons.Length; ++j)
            {
                var rect = result.currentFolderIcons[j].rect;
                rect.top = (int)(rect.top * _windowController.screenInfo.mainScreen.scale);
                rect.bottom = (int)(rect.bottom * _windowController.screenInfo.mainScreen.scale);
                rect.left = (int)(rect.left * _windowController.screenInfo.mainScreen.scale);
                rect.right = (int)(rect.right * _windowController.screenInfo.mainScreen.scale);
                result.currentFolderIcons[j].rect = rect;
            }

            gameData = result;

            switch (result.folderStatus)
            {
                case HotAndColdGameData.FolderStatus.right:
                    
                    // Targets and enter events are only rebuilt when the folder changes; staying
                    // in one folder only refreshes the proximity check.
                    if (_currentDirectory != result.currentFolderURL)
                    {
                        _currentDirectory = result.currentFolderURL;
                
                        var iconsAmount = 0;
                        try
                        {
                            // A folder that cannot be read counts as having 0 subdirectories.
                            iconsAmount = Directory.GetDirectories(result.currentFolderURL).Length;
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e.Message);
                        }

                        // Depth is the index of an exact match in the expected chain; the root
                        // gets 5 decoy icons and deeper levels get 2.
                        var depth = GetCorrectFolderDepth(result.currentFolderURL);
                        var isRootFolder = depth == 0;
                        var incorrectFoldersAmount = isRootFolder ? 5 : 2;

                        // Below the last level the next correct child is _filePathIndicies[depth];
                        // at the final folder there is nothing left to find, so targets are
                        // cleared.
                        if (depth < _filePathIndicies.Length)
                        {
                            PopulateTargetIconsList(result.currentFolderURL, _filePathIndicies[depth], iconsAmount, incorrectFoldersAmount);
                        }
                        else
                        {
                            // disable sonar
                            targetIcons.Clear();
                        }

                        if (isRootFolder)
                        {
                            onEnteredRoot.Invoke();
                        }

                        onEnterCorrectFolder.Invoke(depth);
                    }
                    else
                    {
                        _currentDirectory = result.currentFolderURL;
                    }

                    CheckHowCloseTheCursorIsToTheRightFolder(result);

                    break;
                case HotAndColdGameData.FolderStatus.wrong:
                    
                    if (_currentDirectory != result.currentFolderURL)
                    {
                        Debug.Log("current directory: " + _currentDirectory + " new directory: " + result.currentFolderURL);
                        
                        // Counts levels below the root segment in the path, so a wrong folder
                        // close to the root gets decoys and a deeper one gets at most one file.
                        var depth = GetRelativeFolderDepth(result.currentFolderURL);
                        
                        var iconsAmount = 0;
                        try
                        {
                            iconsAmount = Directory.GetDirectories(result.currentFolderURL).Length;
                        }
                        catch (Exception e)
                        {
                            Debug.LogError(e.Message);
                        }
                        
                        // Up to two levels deep the wrong folder gets 2 random decoy subfolders
                        // and no correct icon.
                        if (depth < 3)
                        {
                            var incorrectIconsAmount = 2;
                            PopulateTargetIconsList(result.currentFolderURL, -1, iconsAmount, incorrectIconsAmount);
                        }
                        else
                        {
                            targetIcons.Clear();

                            string[] paths;
                            try
                            {
                                paths = Directory.GetFiles(result.currentFolderURL);
                            }
                            catch (Exception e)
                            {
                                paths = new string[0];
                                Debug.LogError(e.Message);   
                            }
                            
                            // Takes the first file path with no dot anywhere in it as the single
                            // target, so a path whose folders contain a dot yields none.
                            foreach (var path in paths)
                            {
                                if (path.Contains("."))
                                {
                                    continue;
                                }
                                
                                targetIcons.Add(1, new TargetIcon()
                                {
                                    isCorrect = false,
                                    name = GetNameFromFolderPath(path),
                                    correctTypeIndex = -1
                                });
                                break;
                            }
                        }

                        // Raised with the subdirectory count and relative depth only when the
                        // wrong folder differs from the last one.
                        onEnterIncorrectFolder.Invoke(iconsAmount, depth);
                    }
                    
                    _currentDirectory = result.currentFolderURL;
                    
                    CheckHowCloseTheCursorIsToTheRightFolder(result);
                    break;
                case HotAndColdGameData.FolderStatus.none:
                    // Clearing the directory makes the next folder entered count as a change, so
                    // targets and enter events are rebuilt.
                    _currentDirectory = null;
                    onExitHierarchy.Invoke();
                    break;
            }
        });
        
        // Schedules the next poll after the request call returns; the coroutine decides how long
        // to wait.
        if (gameObject != null && isPlaying)
        {
             StartCoroutine(GetGameDataNextFrame());
        }
    }

    private int GetCorrectFolderDepth(string folderPath)
    {
        // Exact string comparison, so the reported path must match the lowercase, forward-slash
        // form built in StartGame; returns -1 when no entry matches.
        for (var i = 0; i < _correctFolderHierarchy.Length; ++i)
        {
            if (_correctFolderHierarchy[i] == folderPath)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The path must contain the root folder name; the first occurrence is used, e.g. "c:/game/a/b"
    /// with root "game" becomes "game/a/b", three parts, depth 2.
    /// </summary>
    private int GetRelativeFolderDepth(string folderPath)
    {
        //get substring from root folder onwards
        folderPath = folderPath.Substring(folderPath.IndexOf(_rootFolderNameLower));
        folderPath = folderPath.Replace('\\', '/');
        return folderPath.Split('/').Length - 1;
    }
    
    /// <summary>
    /// Keys are subfolder indices; correctIndex -1 means no correct icon, only decoys.
    /// </summary>
    private void PopulateTargetIconsList(string folderPath, int correctIndex, int totalAmountOfIcons, int incorrectIconsAmount)
    {
        targetIcons.Clear();
        
        string[] subfolders;
        
        try
        {
            subfolders = Directory.GetDirectories(folderPath);
        }
        catch (Exception e)
        {
            subfolders = new string[0];
            Debug.LogError(e.Message);   
        }

        var minCheckAmount = correctIndex == -1 ? incorrectIconsAmount : incorrectIconsAmount + 1;
        
        // With too few subfolders to hold the correct icon plus all decoys, targets stay empty.
        if (subfolders.Length < minCheckAmount)
        {
            return;
        }
        if (correctIndex != -1)
        {
            targetIcons.Add(correctIndex, new TargetIcon()
            {
                isCorrect = true,
                name = GetNameFromFolderPath(subfolders[correctIndex]),
                correctTypeIndex = 0
            });
        }
        
        for (var i = 0; i < incorrectIconsAmount; ++i)
        {
            int index;
            
            // Random.Range with int arguments excludes the maximum; retrying on a used key keeps
            // decoys distinct from each other and from the correct index. Example: 4 subfolders,
            // correct index 1, 2 decoys gives keys such as 1, 3 and 0.
            do
            {
                index = UnityEngine.Random.Range(0, totalAmountOfIcons);
            } while (targetIcons.ContainsKey(index));
            
            // correctTypeIndex is 0 for the correct icon and 1, 2, ... for decoys in the order
            // drawn.
            targetIcons.Add(index, new TargetIcon()
            {
                isCorrect = false,
                name = GetNameFromFolderPath(subfolders[index]),
                correctTypeIndex = i + 1
            });
        }
    }

    private string GetNameFromFolderPath(string path)
    {
        path = path.Replace("\\", "/");
        path = path.Substring(path.LastIndexOf("/") + 1);
        return path;
    }
    
    /// <summary>
    /// Called each frame from Update and after every poll; leaves _isSonarActive false and raises
    /// no event when the folder window is closed, minimized or covered at the cursor.
    /// </summary>
    public void CheckHowCloseTheCursorIsToTheRightFolder(HotAndColdGameData gameData)
    {
        var hwnd = new IntPtr(gameData.hwnd);
        
        if (!_virtualDesktopManager.IsWindowOpenAndNotMinimized(hwnd))
        {
            _isSonarActive = false;
            return;
        }

        var pos = _windowController.GetDesktopSpaceMousePosition();

        var shortestDistanceToTargetIcon = float.MaxValue;
        (float top, float left) shortestDistanceToTargetIconPosition = (0, 0);
        TargetIcon closestTargetIcon = null;
        
        // The occlusion check uses a y flipped against Screen.height, while the distance below
        // uses the raw desktop position.
        var mousePositionOnScreen = new Vector2(pos.x, Screen.height - pos.y);

        if (_virtualDesktopManager.IsPointInWindowHiddenByAnother(mousePositionOnScreen, hwnd))
        {
            _isSonarActive = false;
            return;
        }
        
        
        // Matches each target to an icon in the current folder by name; the center tuple's top is
        // used as x and left as y, as in the bounds check below.
        _isSonarActive = true;
        foreach (var icon in targetIcons)
        {
            foreach (var folderIcon in gameData.currentFolderIcons)
            {
                if (icon.Value.name == folderIcon.name)
                {
                    // Stores the running shortest distance before this icon's own distance is
                    // compared, not the icon's own distance.
                    icon.Value.distance = shortestDistanceToTargetIcon;
                    icon.Value.folderItem = folderIcon;
                    var folderTargetCenterPosition = folderIcon.rect.center;
                    var distanceToFolder = Vector2Int.Distance(pos, 
                        new Vector2Int((int)folderTargetCenterPosition.top, (int)folderTargetCenterPosition.left));
                    if (distanceToFolder < shortestDistanceToTargetIcon)
                    {
                        shortestDistanceToTargetIcon = distanceToFolder;
                        closestTargetIcon = icon.Value;
                        shortestDistanceToTargetIconPosition = folderTargetCenterPosition;
                        break;
                    }
                }
            }    
        }

        // The closest center's top and left are checked against the main screen's horizontal and
        // vertical bounds.
        if (shortestDistanceToTargetIconPosition.top < _windowController.screenInfo.mainScreen.left || shortestDistanceToTargetIconPosition.top > _windowController.screenInfo.mainScreen.right ||
            shortestDistanceToTargetIconPosition.left < _windowController.screenInfo.mainScreen.up || shortestDistanceToTargetIconPosition.left > _windowController.screenInfo.mainScreen.bottom)
        {
            // No need to send signal if the target icons are way off bounds
            if (Mathf.Abs(shortestDistanceToTargetIconPosition.top) < 20000f &&
                Mathf.Abs(shortestDistanceToTargetIconPosition.left) < 20000f)
            {
                onClosestIconOutsideMainscreen.Invoke();
                return;
            }
        }
        
        // With no matching target the position stays (0, 0) and the closest icon null, so onUpdate
        // receives null unless (0, 0) lies off the main screen.
        onUpdate.Invoke(closestTargetIcon);
    }

    private void ProcessDebugMode(HotAndColdGameData gameData)
    {
        if (_debugMode)
        {
            // Z toggles the overlay at runtime; turning it off hides every pooled sprite at once.
            if (Input.GetKeyDown(KeyCode.Z))
            {
                _debugModeRendering = !_debugModeRendering;
                if (!_debugModeRendering)
                {
                    for (var i = 0; i < _debugFolders.Count; ++i)
                    {
                        _debugFolders[i].gameObject.SetActive(false);
                    }
                }
            }
            
            if (_debugModeRendering)
            {
                var color1 = new Color(1f, 1f, 1f, 0.5f);
                var color2 = new Color(0f, 1f, 0f, 0.5f);
                var color3 = new Color(0.5f, 0.5f, 0.5f, 0.5f);

                var pos = _windowController.GetDesktopSpaceMousePosition();
                _debugCursor.gameObject.SetActive(true);
                // Desktop position is converted to world space and z forced to 0 so the cursor
                // sprite lies in the same plane as the folder sprites.
                _debugCursor.transform.position = _windowController.
                    DesktopCoordinatesToWorldCoordinates(pos);
                _debugCursor.transform.position = new Vector3(_debugCursor.transform.position.x,
                    _debugCursor.transform.position.y, 0f);
                
                for (var i = 0; i < _debugFolders.Count; ++i)
                {
                    // Pooled sprites beyond the icon count are hidden; icons beyond the 50 pooled
                    // sprites are not drawn.
                    if (gameData != null && gameData.currentFolderIcons != null && i < gameData.currentFolderIcons.Length)
                    {
                        _debugFolders[i].gameObject.SetActive(true);
                        var item = gameData.currentFolderIcons[i];
                        var topLeftWorld = new Vector2(item.rect.left, item.rect.top);
                        var topRightWorld = new Vector2(item.rect.right, item.rect.top);
                        var bottomLeftWorld = new Vector2(item.rect.left, item.rect.bottom);
                        var centerWorld = new Vector2(item.rect.center.top, item.rect.center.left);
                        
                        topLeftWorld = _windowController.DesktopCoordinatesToWorldCoordinates(topLeftWorld);
                        topRightWorld = _windowController.DesktopCoordinatesToWorldCoordinates(topRightWorld);
                        bottomLeftWorld = _windowController.DesktopCoordinatesToWorldCoordinates(bottomLeftWorld);
                        centerWorld = _windowController.DesktopCoordinatesToWorldCoordinates(centerWorld);
                        // Sprite scale is the rectangle's width and height after conversion to
                        // world units, placed at the converted center.
                        var width = Mathf.Abs(topLeftWorld.x - topRightWorld.x);
                        var height = Mathf.Abs(topLeftWorld.y - bottomLeftWorld.y);

                        _debugFolders[i].transform.localPosition = centerWorld;
                        _debugFolders[i].transform.localScale = new Vector3(width, height, 1f);

                        var isTarget = false;
                        foreach (var targetIcon in targetIcons)
                        {
                            if (targetIcon.Value.name == item.name)
                            {
                                isTarget = true;
                                break;
                            }
                        }

                        // Target icons are semi-transparent green; others alternate white and grey
                        // by index so neighbours stay distinguishable.
                        if (isTarget)
                        {
                            _debugFolders[i].color = color2;
                        }
                        else
                        {
                            _debugFolders[i].color = i % 2 == 0 ? color1 : color3;
                        }

                        _debugFolders[i].gameObject.name = item.name;
                    }
                    else
                    {
                        _debugFolders[i].gameObject.SetActive(false);
                    }
                }
               
            }
            else
            {
                for (var i = 0; i < _debugFolders.Count; ++i)
                {
                    _debugFolders[i].gameObject.SetActive(false);
                }                
            }
        }
    }

    /// <summary>
    /// Compares a name with the last segment of each non-root expected folder; the expected names
    /// are lowercase, so the comparison is case-sensitive against them.
    /// </summary>
    private bool IsFolderNameValid(string path)
    {
        for (var i = 1; i < _correctFolderHierarchy.Length; ++i)
        {
            string correctFolderName = _correctFolderHierarchy[i].Substring(_correctFolderHierarchy[i].LastIndexOf("/") + 1);
            if (correctFolderName == path)
            {
                return true;
            }
        }

        return false;
    }

    private System.Collections.IEnumerator GetGameDataNextFrame()
    {
        // Subtracts the time already spent since the request began, e.g. 0.1 s interval with 30 ms
        // elapsed waits 0.07 s; with no time left it polls without waiting.
        var waitTime = refreshRatePerSecond - _stopWatch.ElapsedMilliseconds * 0.001f;

        if (waitTime > 0)
        {
            yield return new WaitForSeconds(waitTime);   
        }

        // Checked after the wait so a StopGame during it stops the loop.
        if (isPlaying)
        {
            GetGameData();
        }
    }

    /// <summary>
    /// One icon the sonar tracks; folderItem and distance are filled by the proximity check once a
    /// matching icon is found on screen.
    /// </summary>
    public class TargetIcon
    {
        public bool isCorrect;
        public string name;
        public float distance;

        public FolderItem folderItem;
        
        /// <summary>
        /// 0 for the correct folder, 1 and up for decoys in draw order, -1 for the single file
        /// chosen in a deep wrong folder.
        /// </summary>
        public int correctTypeIndex;
    }
}
