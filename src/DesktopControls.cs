/*
 * Starts a helper-process messenger and, once the helper is running, asks it for the main screen
 * size. It then asks the helper to open a window for the MyComputer special folder location, sized
 * to a fixed share of the screen. When the helper returns the created window's handle, the player
 * is moved to the top centre of that window rectangle so it can stand on it.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Zenject;
using System.Runtime.InteropServices;
using SharedOutcoreLibraries;
using System;

public class DesktopControls : MonoBehaviour
{
    #region DllImportUser32
    /// <summary>
    /// Native user32 call that brings the window with the given handle to the foreground.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    #endregion
    
    [SerializeField] private WindowsUtilityCommunicationManager messenger;

    
    
    [Inject] private PlayerInputController player;
    
    
    void Start()
    {

    }

    public void Initialize()
    {
        // The first callback runs when the helper starts, and the second runs when it fails to
        // start.
        messenger.Initialize(() =>
        {
            CreateMyComputer();
        }, () =>
        {
            Debug.LogError("Failed to run DesktopUtility.exe. If you have an antivirus please make sure it does not block it");
        });
    }
    
    public void CreateMyComputer()
    {
        GetScreenSizeMessage getScreenSizeMessage = new GetScreenSizeMessage();
        messenger.windowsUtilityComManager.SendMessage<GetScreenSizeMessage, GetScreenSizeMessage.ResponseData>((int)MessageType.GetScreenSize, getScreenSizeMessage, (getScreenSizeResponse) =>
        {
            CreateWindowByLocationNameMessage createWindowMsg = new CreateWindowByLocationNameMessage(waitToExit: true);
            createWindowMsg.bringToFrontUponCreation = true;
            createWindowMsg.location = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
            createWindowMsg.locationName = "quick access";
                    
                    
            // Viewport fractions from the bottom-left: left at 25% of the width, bottom at 10% of
            // the height, half the width and 40% of the height.
            Vector2 viewportPosition = new Vector2(0.25f, 0.1f);
            Vector2 viewportSize = new Vector2(0.5f, 0.4f);   

            // Uses the main screen's real pixel size as reported by the helper.
            int screenWidth = getScreenSizeResponse.mainScreen.realWidth;
            int screenHeight = getScreenSizeResponse.mainScreen.realHeight;
            createWindowMsg.x = (int)(screenWidth * viewportPosition.x);
            // The desktop's y counts from the top: 1 - 0.1 - 0.4 = 0.5. On 1920x1080 this gives x
            // 480, y 540, width 960, height 432.
            createWindowMsg.y = (int)(screenHeight * (1f - viewportPosition.y - viewportSize.y));
            createWindowMsg.width = (int)(screenWidth * viewportSize.x);
            createWindowMsg.height = (int)(screenHeight * viewportSize.y);

            messenger.windowsUtilityComManager.SendMessage<CreateWindowByLocationNameMessage, string>((int)MessageType.CreateWindowByLocationName, createWindowMsg, (createWindowResponse) =>
            {
                Debug.Log("HWD IS: " + createWindowResponse);
                        
                //WINDOW WAS CREATED SUCCESSFULLY
                //move player ^_^ so they can stand on top of the new window 
                Vector2 textCenterPos = new Vector2(viewportPosition.x + viewportSize.x * 0.5f, viewportPosition.y + viewportSize.y);
                // Using the near clip plane as z keeps the converted point in front of the camera.
                Vector2 textCenterPosInWorld = DeskptopScreenToWorldSpace(new Vector3(textCenterPos.x, textCenterPos.y, Camera.main.nearClipPlane));
                player.transform.position = textCenterPosInWorld;
            });
                    
        });
                

    }
    
    /// <summary>
    /// Takes viewport fractions from 0 to 1, not pixels, with y counting up from the bottom.
    /// </summary>
    public Vector2 DeskptopScreenToWorldSpace(Vector3 coordinates)
    {
        return Camera.main.ViewportToWorldPoint(coordinates);
    }
}
