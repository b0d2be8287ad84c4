using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ProcessCommunication;
using SharedOutcoreLibraries;
using UnityEngine;
using Xunit;

public class SonarGameTests : EngineTestBase
{
    [Fact]
    public void TheHelpersFolderReportsBecomeTargetsAndEnterAndExitEvents()
    {
        Environment.SetEnvironmentVariable(ProcessCommunicationManager.DirectoryVariable, Path.Combine(tempFolder, "channel"));
        try
        {
            string root = Path.Combine(tempFolder, "lumi_");
            foreach (char folder in "abcdefg")
            {
                Directory.CreateDirectory(Path.Combine(root, folder.ToString(), "deeper"));
            }
            var arena = new Arena();
            var sonar = arena.Add<SonarGame>("Sonar");
            arena.Start();
            // The channel to the Windows helper, as its manager opens it; this test answers in the helper's place.
            var game = new ProcessCommunicationManager();
            game.Initialize("WindowsUtility", new ProcessCommunicationManager.Settings { inputMappedFileName = "to game", outputMappedFileName = "to helper" });
            game.StartRunning();
            arena.services.GetComponent<WindowsUtilityCommunicationManager>().windowsUtilityComManager = game;
            HotAndColdGameData answer = null;
            var helper = new ProcessCommunicationManager();
            helper.Initialize("helper", new ProcessCommunicationManager.Settings { inputMappedFileName = "to helper", outputMappedFileName = "to game" }, (m, message) =>
            {
                Assert.Equal((int)MessageType.GetHotColdGameData, message.messageId);
                message.data = JsonConvert.SerializeObject(answer);
                return ProcessCommunicationManager.MessageProcessResult.Success;
            });
            helper.StartRunning();
            void Report(HotAndColdGameData data)
            {
                answer = data;
                for (int i = 0; i < 12; i++)
                {
                    EngineHost.Step();
                    helper.Tick();
                }
            }
            string Url(string path) => path.Replace("\\", "/").ToLower();

            int? depth = null, wrongDepth = null;
            bool enteredRoot = false, exited = false;
            sonar.onEnterCorrectFolder.AddListener(d => depth = d);
            sonar.onEnteredRoot.AddListener(() => enteredRoot = true);
            sonar.onEnterIncorrectFolder.AddListener((icons, d) => wrongDepth = d);
            sonar.onExitHierarchy.AddListener(() => exited = true);
            string[] sub = Directory.GetDirectories(root);
            sonar.StartGame(root, new[] { 2, 0 });

            Report(new HotAndColdGameData { folderStatus = HotAndColdGameData.FolderStatus.right, currentFolderURL = Url(root), currentFolderIcons = new FolderItem[0] });
            Assert.True(enteredRoot);
            Assert.Equal(0, depth);
            // The right subfolder and five decoys among the seven.
            Assert.Equal(6, sonar.targetIcons.Count);
            Assert.Equal(Path.GetFileName(sub[2]), sonar.targetIcons[2].name);
            Assert.True(sonar.targetIcons[2].isCorrect);
            Assert.Equal(5, sonar.targetIcons.Values.Count(t => !t.isCorrect));
            Assert.Equal("lumi_", sonar.currentFolderTitle);
            // No Explorer window is open on this desktop, so there is nothing to ping.
            Assert.False(sonar.isSonarActive);

            Report(new HotAndColdGameData { folderStatus = HotAndColdGameData.FolderStatus.right, currentFolderURL = Url(sub[2]), currentFolderIcons = new FolderItem[0] });
            Assert.Equal(1, depth);
            Report(new HotAndColdGameData { folderStatus = HotAndColdGameData.FolderStatus.wrong, currentFolderURL = Url(Path.Combine(sub[4], "deeper")), currentFolderIcons = new FolderItem[0] });
            Assert.Equal(2, wrongDepth);
            Report(new HotAndColdGameData { folderStatus = HotAndColdGameData.FolderStatus.none, currentFolderIcons = new FolderItem[0] });
            Assert.True(exited);
            Assert.Equal("", sonar.currentFolderTitle);
            sonar.StopGame();
            Assert.Empty(EngineHost.errors);
        }
        finally
        {
            Environment.SetEnvironmentVariable(ProcessCommunicationManager.DirectoryVariable, null);
        }
    }
}
