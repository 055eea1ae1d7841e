using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;
using ZalvaNo;

// The tests share Loader, AFUIManager, MsgDispatch and one frame loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Frames
{
    public static readonly string TempDir = Directory.CreateTempSubdirectory("zalvano").FullName;

    static Frames()
    {
        Loader.Instance.Init(Path.Combine(TempDir, "save"));
    }

    /// <summary>
    /// Writes a file under TempDir and gives its file:/// URL.
    /// </summary>
    public static string Write(string name, byte[] data)
    {
        string path = Path.Combine(TempDir, name);
        File.WriteAllBytes(path, data);
        return "file:///" + path;
    }

    /// <summary>
    /// Plays frames, as the engine would, until done holds; fails after five seconds.
    /// </summary>
    public static void RunUntil(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
            MonoBehaviour.RunFrame();
            Thread.Sleep(1);
        }
    }
}
