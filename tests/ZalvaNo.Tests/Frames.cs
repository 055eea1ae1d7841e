using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

// The tests share Loader, AFUIManager, MsgDispatch and one frame loop.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Frames
{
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
