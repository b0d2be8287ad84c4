// Stand-in for the game's Windows utility helper program: answers the game's desktop requests from this machine.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProcessCommunication;
using SharedOutcoreLibraries;

/// <summary>
/// The screen is WINDOWS_UTILITY_SCREEN_WIDTH x WINDOWS_UTILITY_SCREEN_HEIGHT physical pixels at
/// WINDOWS_UTILITY_SCREEN_SCALE (1920 x 1080 at 1 by default) with a 40-pixel taskbar at the
/// bottom. The desktop icons are the entries of the user's Desktop folder. There is no Explorer
/// here, so no Explorer window is ever open and none is created.
/// </summary>
internal static class Program
{
    private const int TaskbarSize = 40;
    private const int IconCellWidth = 76;
    private const int IconCellHeight = 100;

    private static ScreenInfo _screen;

    private static void Main()
    {
        _screen = ReadScreen();

        var manager = GameProcess.OpenChannel("WindowsUtility", "outcoreToDesktopUtility", "desktopUtilityToOutcore", Answer);

        GameProcess.RunWhileAlive(() =>
        {
            manager.Tick();
            return true;
        });
    }

    private static ProcessCommunicationManager.MessageProcessResult Answer(ProcessCommunicationManager manager,
        MessageToClient message)
    {
        object reply;

        switch ((MessageType)message.messageId)
        {
            case MessageType.GetScreenSize:
                reply = new GetScreenSizeMessage.ResponseData { mainScreen = _screen };
                break;
            case MessageType.CreateWindowByLocationName:
                reply = "0";
                break;
            case MessageType.GetDesktopIcons:
                reply = GetDesktopIcons();
                break;
            case MessageType.WaitForExplorerWindowToBeInFront:
                reply = -1;
                break;
            case MessageType.GetExplorerWindowHWND:
                reply = 0;
                break;
            case MessageType.GetHotColdGameData:
                reply = new HotAndColdGameData
                {
                    currentFolderIcons = new FolderItem[0],
                    folderStatus = HotAndColdGameData.FolderStatus.none
                };
                break;
            case MessageType.CreateShortcut:
                reply = CreateShortcut(JsonConvert.DeserializeObject<CreateShortcutMessage>(message.data));
                break;
            case MessageType.CreateDesktopScreenshot:
                reply = WriteScreenshot(JsonConvert.DeserializeObject<string>(message.data));
                break;
            default:
                return ProcessCommunicationManager.MessageProcessResult.Failed;
        }

        message.data = JsonConvert.SerializeObject(reply);
        return ProcessCommunicationManager.MessageProcessResult.Success;
    }

    private static ScreenInfo ReadScreen()
    {
        var width = ReadSetting("WINDOWS_UTILITY_SCREEN_WIDTH", 1920);
        var height = ReadSetting("WINDOWS_UTILITY_SCREEN_HEIGHT", 1080);
        var scale = ReadSetting("WINDOWS_UTILITY_SCREEN_SCALE", 1f);

        return new ScreenInfo
        {
            realWidth = (int)width,
            realHeight = (int)height,
            virtualWidth = (int)(width / scale),
            virtualHeight = (int)(height / scale),
            scale = scale,
            taskbarSize = TaskbarSize,
            taskbarOrientation = GetScreenSizeMessage.TaskbarOrientation.BOTTOM,
            left = 0,
            up = 0,
            right = (int)width,
            bottom = (int)height
        };
    }

    private static float ReadSetting(string variable, float defaultValue)
    {
        var text = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrEmpty(text) ? defaultValue : float.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Visible entries of the Desktop folder by name, laid in columns from the top left, one
    /// grid cell each, in logical pixels above the taskbar.
    /// </summary>
    private static FolderItem[] GetDesktopIcons()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop))
        {
            return new FolderItem[0];
        }

        var names = Directory.GetFileSystemEntries(desktop)
            .Select(Path.GetFileName)
            .Where(name => !name.StartsWith("."))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var rows = Math.Max(1, (_screen.virtualHeight - TaskbarSize) / IconCellHeight);

        var icons = new FolderItem[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            var left = i / rows * IconCellWidth;
            var top = i % rows * IconCellHeight;
            icons[i] = new FolderItem
            {
                name = names[i],
                rect = new ItemRect { left = left, top = top, right = left + IconCellWidth, bottom = top + IconCellHeight }
            };
        }

        return icons;
    }

    /// <summary>
    /// A shortcut here is a symbolic link named location/fileName.lnk pointing at target.
    /// </summary>
    private static bool CreateShortcut(CreateShortcutMessage shortcut)
    {
        try
        {
            var path = Path.Combine(shortcut.location, shortcut.fileName + ".lnk");
            File.Delete(path);
            // The link written here is a symbolic link that only carries the .lnk name, unlike a
            // real Windows shortcut, which is a binary shell link file that Explorer reads.
            File.CreateSymbolicLink(path, shortcut.target);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool WriteScreenshot(string path)
    {
        try
        {
            BlankPng.Write(path, _screen.realWidth, _screen.realHeight);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
