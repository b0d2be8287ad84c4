/*
 * Launches an external popup executable through VirtualDesktopManager, passing it a PopupData
 * payload. It then polls every frame for the desktop window whose object name ends in the popup's
 * random title number, and binds that window to the launched process.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

/// <summary>
///   Controls the supersized lumi defender popup during the second phase of the boss fight
/// </summary>
public class LumiDefenderPopupController : MonoBehaviour
{
    [Serializable]
    public class PopupData
    {
        public int randomTitleNumber;
        public int posX;
        public int posY;
        public int sizeX;
        public int sizeY;
    }

    public bool isRunning { get; set; }
    public string popupPath => Path.Combine(Application.dataPath, "StreamingAssets", "Desktop4Popup", "DesktopPhase2Window.exe");
    public DesktopWindow desktopWindow { get; private set; }

    public bool dontOpen;

    [Inject] private VirtualDesktopManager _virtualDesktopManager;

    public void Open(PopupData message, Action<DesktopWindow> onOpenComplete = null)
    {
        // PopupData becomes JSON, then UTF-8 bytes, then Base64 text for the data argument.
        var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));

        var process = _virtualDesktopManager.CreateProcessWindow(popupPath, data, false, 
            (window) =>{});

        // The creation callback is empty and the window is found by this polling coroutine
        // instead, so isRunning is true before a window exists.
        StartCoroutine(GetDesktopWindow(message.randomTitleNumber, process, onOpenComplete));

        isRunning = true;
    }

    public IEnumerator GetDesktopWindow(int randomNumber, Process process, Action<DesktopWindow> onOpenComplete)
    {
        var randomNumberString = randomNumber.ToString();

        while (true)
        {
            foreach (var item in _virtualDesktopManager.desktopWindowsDictionary)
            {
                // This is a suffix match: number 7 matches any name ending in "7", and the first
                // such entry in the enumeration wins. Polling continues every frame until a match
                // appears.
                if (item.Value.gameObject.name.EndsWith(randomNumberString))
                {
                    desktopWindow = item.Value;
                    desktopWindow.process = process;
                    desktopWindow.killWindowAndProcessOnApplicationQuit = true;

                    onOpenComplete?.Invoke(desktopWindow);
                    yield break;
                }
            }

            yield return null;
        }
    }

    private void OnApplicationQuit()
    {
    }

    public void Close()
    {
        // Does nothing until the polling has found a window.
        desktopWindow?.CloseWindowAndProcess();
    }
}
