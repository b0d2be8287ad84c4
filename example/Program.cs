using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    /// <summary>
    /// Does what Unity does when the game is launched: registers the scenes, loads the boot scene and runs the frame
    /// loop until the game quits or the frame count runs out.
    ///   dotnet run --project example                 story mode, to the running main menu
    ///   dotnet run --project example -- --play       then presses Play: the first stage loads
    ///   dotnet run --project example -- --pvp        boss PvP mode: its stage loads with the players
    ///   dotnet run --project example -- --frames N   how many frames to run (default 600, 10 s)
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int frames = 600;
            int framesIndex = Array.IndexOf(args, "--frames");
            if (framesIndex >= 0 && framesIndex + 1 < args.Length) frames = int.Parse(args[framesIndex + 1]);

            Install.Prepare();
            EngineHost.paceToRealTime = true;
            BootScenes.RegisterAll();
            try
            {
                return args.Contains("--pvp") ? RunBossPvp(frames) : RunStoryMode(frames, args.Contains("--play"));
            }
            finally
            {
                Application.Quit();
                EngineHost.Reset();
                Install.Cleanup();
            }
        }

        static int RunStoryMode(int frames, bool play)
        {
            SceneManager.LoadSceneAsync(BootScenes.StoryBoot);

            // The main menu is up once its stage has started.
            int ran = EngineHost.Run(frames, () => MainMenuRunning());
            Debug.Log(MainMenuRunning() ? $"[host] main menu running after {ran} frames" : $"[host] main menu not reached in {ran} frames");
            if (play && MainMenuRunning())
            {
                Debug.Log("[host] pressing Play");
                UnityEngine.Object.FindObjectOfType<MainMenuManager>().PlayPressed();
                ran += EngineHost.Run(Math.Max(0, frames - ran));
            }
            else
            {
                ran += EngineHost.Run(Math.Max(0, Math.Min(60, frames - ran)));
            }
            Debug.Log($"[host] stopped after {ran} frames");
            return EngineHost.errors.Count == 0 ? 0 : 1;
        }

        static int RunBossPvp(int frames)
        {
            SceneManager.LoadSceneAsync(BossPvpScenes.Boot);
            int ran = EngineHost.Run(frames, () => StageStarted());
            Debug.Log(StageStarted() ? $"[host] boss PvP stage running after {ran} frames" : $"[host] boss PvP stage not reached in {ran} frames");
            ran += EngineHost.Run(Math.Max(0, Math.Min(60, frames - ran)));
            Debug.Log($"[host] stopped after {ran} frames");
            return EngineHost.errors.Count == 0 ? 0 : 1;
        }

        static bool StageStarted()
        {
            var stage = UnityEngine.Object.FindObjectOfType<Stage>();
            return stage != null && stage.isInitialized && UnityEngine.Object.FindObjectOfType<PlayerInputController>() != null;
        }

        static bool MainMenuRunning()
        {
            var storyMode = UnityEngine.Object.FindObjectOfType<StoryModeManager>();
            return storyMode != null && storyMode.currentStage != null && !storyMode.isLoadingStage
                && storyMode.currentStage.GetComponentInChildren<MainMenuManager>() != null;
        }
    }
}
