// Stand-in for UnityEngine.Assertions.Assert: a failed assertion is logged as Unity logs it (LogType.Assert); play goes on.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition) => IsTrue(condition, null);

        public static void IsTrue(bool condition, string message)
        {
            if (!condition) Debug.Assert(false, "Assertion failure. Value was False" + (message != null ? "\n" + message : ""));
        }

    }
}
