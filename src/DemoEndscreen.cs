/*
 * End-of-demo menu. Link buttons open external pages in the browser and report each click to
 * analytics. Two fadeables swap between the end screen and the credits over 0.3 s, and restart
 * deletes the save file through the debug menu.
 */
using UnityEngine;
using Zenject;

public class DemoEndscreen : MonoBehaviour
{
    public UIFadeable endscreenFadeable;
    public UIFadeable creditsFadeable;
    
    [Inject] private AnalyticsManager _analyticsManager;
    [Inject] private DebugMenu _debugMenu;
    
    public void OpenSteamPage()
    {
        Application.OpenURL("https://store.example/app/demo-game?utm_source=demo");
        _analyticsManager.ReportEvent("OpenedSteamPageThroughDemoEndScreen");
    }

    public void OpenTwitterPage()
    {
        Application.OpenURL("https://social.example/demo-game");
        _analyticsManager.ReportEvent("OpenedTwitterPageThroughDemoEndScreen");
    }

    public void OpenDiscordServer()
    {
        Application.OpenURL("https://chat.example/invite/demo-game");
        _analyticsManager.ReportEvent("OpenedDiscordThroughDemoEndScreen");
    }

    public void ExitSelected()
    {
        // Application.Quit has no effect when running in the editor.
        Application.Quit();
    }

    public void OpenEndscreen()
    {
        endscreenFadeable.Show(0.3f);
        creditsFadeable.Hide(0.3f);
    }
    
    public void OpenCreditsscreen()
    {
        creditsFadeable.Show(0.3f);
        endscreenFadeable.Hide(0.3f);
    }

    public void Restart()
    {
        _debugMenu.DeleteSaveFile();
    }
}
