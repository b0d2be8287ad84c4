// Stand-in for the game's file decryption progress bar helper program: tells the game once that the decryption time has passed.
using System;
using System.Globalization;
using ProcessCommunication;

internal static class Program
{
    private const int EnoughTimePassedMessageId = 1;
    private const string WaitVariable = "DECRYPTION_PROGRESS_BAR_SECONDS";

    /// <summary>
    /// The one argument is the start of the decryption in DateTime ticks; the decryption takes
    /// DECRYPTION_PROGRESS_BAR_SECONDS (10 by default) from then, so a bar reopened later
    /// reports at once.
    /// </summary>
    private static void Main(string[] args)
    {
        var start = new DateTime(long.Parse(args[0], CultureInfo.InvariantCulture));
        var waitText = Environment.GetEnvironmentVariable(WaitVariable);
        var wait = TimeSpan.FromSeconds(string.IsNullOrEmpty(waitText)
            ? 10
            : double.Parse(waitText, CultureInfo.InvariantCulture));

        var manager = GameProcess.OpenChannel("DecryptionProgressBar", "OutcoreToDecryptionProgressBar", "DecryptionProgressBarToOutcore");

        var reported = false;
        GameProcess.RunWhileAlive(() =>
        {
            if (!reported && DateTime.Now - start >= wait)
            {
                manager.SendMessage<bool, bool>(EnoughTimePassedMessageId, true);
                reported = true;
            }

            manager.Tick();
            return true;
        });
    }
}
