/*
 * Checks MsgDispatch, MsgModule and EventSystem. Messages sent without the third argument wait in
 * a queue until MonoBehaviour.RunFrame runs, and InsertMsg puts a message at the front of that
 * queue. MsgDispatch is static and shared between tests, so each test uses its own message names
 * and removes what it adds. The EventSystem tests check three things: one delegate type per id,
 * removal postponed while a trigger runs, and listeners on destroyed objects or ones that throw do
 * not stop the rest.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using ZalvaNo;

public class MessageTests
{
    [Fact]
    public void SendMsgWaitsForTheNextFrameUnlessExecuteRightNow()
    {
        List<object> got = new List<object>();
        Action<object> listener = got.Add;
        MsgDispatch.AddListener("m1.send", listener);
        MsgDispatch.SendMsg("m1.send", 1);
        MsgDispatch.SendMsg("m1.send", 2, true);
        // Only the immediate send has been delivered so far, and 1 still waits in the queue.
        Assert.Equal(new object[] { 2 }, got);
        MonoBehaviour.RunFrame();
        // The queued 1 arrives on the frame, after the 2 that was delivered at once.
        Assert.Equal(new object[] { 2, 1 }, got);
        MsgDispatch.RemoveListener("m1.send", listener);
    }

    [Fact]
    public void InsertMsgGoesAheadOfQueuedOnes()
    {
        List<object> got = new List<object>();
        MsgDispatch.AddListener("m1.insert", got.Add);
        MsgDispatch.SendMsg("m1.insert", "a");
        MsgDispatch.SendMsg("m1.insert", "b");
        // "c" is queued last but placed ahead of "a" and "b", so the frame delivers c, a, b.
        MsgDispatch.InsertMsg("m1.insert", "c");
        MonoBehaviour.RunFrame();
        Assert.Equal(new object[] { "c", "a", "b" }, got);
    }

    [Fact]
    public void LongIdReachesIntListener()
    {
        List<object> got = new List<object>();
        MsgDispatch.AddListener(7001, got.Add);
        // A long id of 7001 reaches the listener registered under the int 7001.
        MsgDispatch.SendMsg(7001L, "x", true);
        Assert.Equal(new object[] { "x" }, got);
    }

    [Fact]
    public void RemoveListenerAndClearStopDelivery()
    {
        List<object> got = new List<object>();
        Action<object> removed = x => got.Add("removed");
        MsgDispatch.AddListener("m1.remove", removed);
        MsgDispatch.RemoveListener("m1.remove", removed);
        MsgDispatch.SendMsg("m1.remove", null, true);

        MsgDispatch.AddListener("m1.clear", got.Add);
        MsgDispatch.SendMsg("m1.clear", "queued");
        // Clear drops both the queued "queued" message and the "m1.clear" listener, so neither the
        // frame nor the immediate "now" adds anything.
        MsgDispatch.Clear();
        MonoBehaviour.RunFrame();
        MsgDispatch.SendMsg("m1.clear", "now", true);
        Assert.Empty(got);
    }

    [Fact]
    public void MsgModuleOfItsOwnIsClearedWhenDestroyed()
    {
        List<object> got = new List<object>();
        MsgModule module = MsgModule.Create("own");
        Assert.Equal("own", module.gameObject.name);
        // The module gets its own GameObject named after the argument, not the engine's shared
        // one.
        Assert.NotSame(Engine.Instance.GetGameObject(), module.gameObject);
        module.AddListener("m2", got.Add);
        module.SendMsg("m2", 1);
        MonoBehaviour.RunFrame();
        Assert.Equal(new object[] { 1 }, got);

        MsgModule.Destroy(module);
        // After Destroy the module compares equal to null, yet SendMsg on it still returns without
        // delivering anything, so got keeps its single item.
        Assert.True(module == null);
        module.SendMsg("m2", 2, true);
        Assert.Single(got);
    }

    /// <summary>
    /// Component whose count records calls to On, used to check that a destroyed object's handler
    /// is skipped.
    /// </summary>
    private class Listener : MonoBehaviour
    {
        public int count;

        public void On(int value)
        {
            count++;
        }
    }

    [Fact]
    public void EventSystemRefusesAnotherDelegateTypeUnderOneId()
    {
        EventSystem<int> events = new EventSystem<int>();
        events.AddListener<string>(1, s => { });
        // Id 1 already holds an Action<string>, so adding an Action<int> under it throws.
        Assert.Throws<Exception>(() => events.AddListener<int>(1, i => { }));
    }

    [Fact]
    public void EventSystemPostponesRemovalDuringTrigger()
    {
        EventSystem<string> events = new EventSystem<string>();
        List<string> calls = new List<string>();
        Action<int> second = i => calls.Add("second");
        // The first listener removes the second during the trigger. The second still runs in that
        // trigger and is gone in the next one: first, second, first.
        events.AddListener<int>("e", i => { calls.Add("first"); events.RemoveListener("e", second); });
        events.AddListener("e", second);
        events.Trigger("e", 1);
        events.Trigger("e", 1);
        Assert.Equal(new[] { "first", "second", "first" }, calls);

        calls.Clear();
        Action<int> third = i => calls.Add("third");
        // Trace for Trigger(0): outer0 removes third and triggers 1 inside, which gives outer1,
        // third and last1. Back outside, third and last0 still run. Only after the outermost
        // trigger ends is third gone, so Trigger(2) gives outer2 and last2.
        events.AddListener<int>("nested", i => { calls.Add("outer" + i); if (i == 0) { events.RemoveListener("nested", third); events.Trigger("nested", 1); } });
        events.AddListener("nested", third);
        events.AddListener<int>("nested", i => calls.Add("last" + i));
        events.Trigger("nested", 0);
        events.Trigger("nested", 2);
        Assert.Equal(new[] { "outer0", "outer1", "third", "last1", "third", "last0", "outer2", "last2" }, calls);
    }

    [Fact]
    public void EventSystemSkipsAndDropsListenersOnDestroyedObjects()
    {
        EventSystem<string> events = new EventSystem<string>();
        Listener listener = new GameObject().AddComponent<Listener>();
        events.AddListener<int>("e", listener.On);
        UnityEngine.Object.Destroy(listener.gameObject);
        events.Trigger("e", 1);
        Assert.Equal(0, listener.count);
        // This does not throw, unlike the id 1 case above, so the destroyed Action<int> listener
        // was dropped from "e".
        events.AddListener<string>("e", s => { });
    }

    [Fact]
    public void EventSystemLogsAFailingListenerAndRunsTheRest()
    {
        EventSystem<string> events = new EventSystem<string>();
        List<string> logged = new List<string>();
        int calls = 0;
        events.AddListener<int>("e", i => throw new InvalidOperationException("boom"));
        events.AddListener<int>("e", i => calls++);
        // The logger is static, so the finally block resets it and later tests do not log into
        // this list.
        EventSystem<string>.logger = logged.Add;
        try
        {
            events.Trigger("e", 1);
        }
        finally
        {
            EventSystem<string>.logger = null;
        }
        Assert.Equal(1, calls);
        // The second listener still ran, and the single log entry starts with the exception
        // message.
        Assert.StartsWith("boom", Assert.Single(logged));
    }
}
