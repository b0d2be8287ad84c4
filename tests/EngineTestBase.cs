using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Gives each test a fresh engine world and its own data folders.</summary>
public abstract class EngineTestBase : IDisposable
{
    protected readonly string tempFolder;

    protected EngineTestBase()
    {
        tempFolder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(tempFolder, "persistent"));
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(tempFolder, "Data"));
        Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
        EngineHost.Reset();
    }

    public virtual void Dispose()
    {
        EngineHost.Reset();
        try { Directory.Delete(tempFolder, true); } catch (IOException) { }
    }
}
