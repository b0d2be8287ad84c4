// Stand-in for the game's memory loader helper program: it has no channel, so it only runs until it is closed or the game is gone.
internal static class Program
{
    private static void Main()
    {
        GameProcess.RunWhileAlive(() => true);
    }
}
