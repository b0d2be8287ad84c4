// Stand-in for the game's antivirus-style popup helper program: opens its channel and closes itself when its time is up.
using System;
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json;
using ProcessCommunication;

internal static class Program
{
    /// <summary>
    /// The one argument is the popup's settings as Base64 of UTF-8 JSON; nobody answers the
    /// popup here, so it runs for its timeLeft seconds and exits, which the game takes as closed.
    /// </summary>
    private static void Main(string[] args)
    {
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
        var popup = JsonConvert.DeserializeObject<PopupData>(json);

        var manager = GameProcess.OpenChannel("AntivirusPopup", "OutcoreTo" + popup.guid, popup.guid + "ToOutcore");

        var open = Stopwatch.StartNew();
        GameProcess.RunWhileAlive(() =>
        {
            manager.Tick();
            return open.Elapsed.TotalSeconds < popup.timeLeft;
        });

        manager.Deinitialize();
    }
}
