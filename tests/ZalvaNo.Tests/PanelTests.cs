/*
 * Runs AFUIManager against a list of seven panels that the static constructor writes as JSON into
 * a temporary Resources folder, with one bundle file per path. Each test starts from Reset, which
 * closes and unlocks the shared singleton and inits it with a loader that counts calls into loads.
 * The Open helper runs frames until the panel's callback fires. The tests cover parents hidden by
 * children, panels closed by another panel's conditions, locking, display queries and the shield
 * handlers around afmenu. The last test runs the Example program as a separate process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;
using ZalvaNo;

public class PanelTests
{
    /// <summary>
    /// child and child2 name main as parent, and menuchild names afmenu. notice and popup carry
    /// conditions. afmenu has an empty Path. child sets StopTask and notice sets LimitFrame, which
    /// the query test reads.
    /// </summary>
    private const string Panels = @"[
{ ""Name"": ""main"", ""Depth"": 0, ""Path"": ""main.bundle"", ""Conditions"": [], ""Parents"": [], ""StopTask"": false, ""LimitFrame"": false },
{ ""Name"": ""child"", ""Depth"": 1, ""Path"": ""child.bundle"", ""Conditions"": [], ""Parents"": [""main""], ""StopTask"": true, ""LimitFrame"": false },
{ ""Name"": ""child2"", ""Depth"": 1, ""Path"": ""child2.bundle"", ""Conditions"": [], ""Parents"": [""main""], ""StopTask"": false, ""LimitFrame"": false },
{ ""Name"": ""notice"", ""Depth"": 2, ""Path"": ""notice.bundle"", ""Conditions"": [{ ""ConditionType"": 1, ""Value"": 1, ""CompareType"": ""=="" }], ""Parents"": [], ""StopTask"": false, ""LimitFrame"": true },
{ ""Name"": ""popup"", ""Depth"": 3, ""Path"": ""popup.bundle"", ""Conditions"": [{ ""ConditionType"": 1, ""Value"": 2, ""CompareType"": "">"" }], ""Parents"": [], ""StopTask"": false, ""LimitFrame"": false },
{ ""Name"": ""afmenu"", ""Depth"": 9, ""Path"": """", ""Conditions"": [], ""Parents"": [], ""StopTask"": false, ""LimitFrame"": false },
{ ""Name"": ""menuchild"", ""Depth"": 10, ""Path"": ""menuchild.bundle"", ""Conditions"": [], ""Parents"": [""afmenu""], ""StopTask"": false, ""LimitFrame"": false }
]";

    /// <summary>
    /// Keeps the param given to AFUIInit so a test can check that Open passes its argument through.
    /// </summary>
    private class RecordingUI : AFUI
    {
        public object param;

        public override void AFUIInit(object param)
        {
            this.param = param;
        }
    }

    /// <summary>
    /// Shared parent transform that Reset hands to Init for every test.
    /// </summary>
    private static readonly GameObject window = new GameObject("Window");

    /// <summary>
    /// Number of calls to the loader that Reset installs by default. Reset sets it back to zero.
    /// </summary>
    private static int loads;

    /// <summary>
    /// Runs once before any test in the class, so every Init finds panels.json and the bundle files
    /// in place.
    /// </summary>
    static PanelTests()
    {
        Resources.root = Path.Combine(Frames.TempDir, "Resources");
        Directory.CreateDirectory(Resources.root);
        File.WriteAllText(Path.Combine(Resources.root, "panels.json"), Panels);
        // afmenu has no file because its Path is empty.
        foreach (string name in new[] { "main", "child", "child2", "notice", "popup", "menuchild" })
        {
            File.WriteAllText(Path.Combine(Frames.TempDir, name + ".bundle"), "Unity\n" + name);
        }
    }

    /// <summary>
    /// Closes everything, inits the manager as the program does, through
    /// ResourceManager.LoadResource, counting its calls, or through load when given, and lets
    /// earlier tests' messages go by.
    /// </summary>
    private static AFUIManager Reset(AFUIManager.LoadResourceDelegate load = null)
    {
        AFUIManager ui = AFUIManager.GetInstance();
        // The manager is a singleton, so panels or a lock left by an earlier test would otherwise
        // carry over.
        ui.CloseAll();
        ui.UnLockPanel();
        loads = 0;
        ui.Init("panels", window.transform, load ?? ((url, done, param, save, tag, decode) =>
        {
            loads++;
            return ResourceManager.LoadResource(url, done, param, save, tag, decode);
        }), "file:///" + Frames.TempDir + "/");
        MonoBehaviour.RunFrame();
        return ui;
    }

    private static GameObject Open(AFUIManager ui, string name, bool delayToHandleOtherUI = false)
    {
        GameObject opened = null;
        ui.Open(name, null, go => opened = go, false, delayToHandleOtherUI);
        // Loading takes frames, so the helper keeps running frames until the callback sets opened.
        Frames.RunUntil(() => opened != null);
        return opened;
    }

    [Fact]
    public void InitReadsThePanelListAndAddAndDeleteChangeIt()
    {
        AFUIManager ui = Reset();
        Assert.Equal("child(Clone)", Open(ui, "child").name);

        AFUIData extra = new AFUIData();
        extra.name = "extra";
        extra.path = "notice.bundle";
        ui.Add(extra);
        // The panel added under "extra" loads notice.bundle, so its object is named after that
        // bundle, not after "extra".
        Assert.Equal("notice(Clone)", Open(ui, "extra").name);
        ui.Close("extra");
        ui.Delete("extra");
        // After Delete, "extra" is unknown, so this Open does not load anything.
        ui.Open("extra", null);
        // Only child and extra were loaded.
        Assert.Equal(2, loads);
        // Init with a panel list that does not exist throws, and the message starts with "Load
        // TextAsset Fail".
        Exception e = Assert.Throws<Exception>(() => ui.Init("missing", window.transform, ResourceManager.LoadResource, ""));
        Assert.StartsWith("Load TextAsset Fail", e.Message);
    }

    [Fact]
    public void OpenInstantiatesUnderTheTransformAndRunsAFUIInit()
    {
        AFUIManager ui = Reset();
        int succeeded = 0;
        Action<object> listener = x => succeeded++;
        MsgDispatch.AddListener("AFUIManager_OpenPanelSucceed", listener);
        Assert.Same(window.transform, Open(ui, "main").transform.parent);
        // The success message is queued, so frames must run before it arrives.
        Frames.RunUntil(() => succeeded == 1);
        MsgDispatch.RemoveListener("AFUIManager_OpenPanelSucceed", listener);

        Transform other = new GameObject().transform;
        GameObject notice = null;
        // This overload places the panel under the given transform instead of window.
        ui.Open("notice", null, other, go => notice = go);
        Frames.RunUntil(() => notice != null);
        Assert.Same(other, notice.transform.parent);
        ui.Open("main", null);
        ui.Open("unknown", null);
        // Opening main while it is displayed, or a name not in the list, does not call the loader,
        // so loads stays at 2.
        Assert.Equal(2, loads);

        GameObject prefab = new GameObject("prefab");
        prefab.AddComponent<RecordingUI>();
        ui = Reset((url, done, param, save, tag, decode) => prefab);
        GameObject opened = null;
        ui.Open("main", "param", go => opened = go);
        // This loader returns the prefab directly, and the callback has already run with no frames
        // in between.
        Assert.Equal("param", opened.GetComponent<RecordingUI>().param);
    }

    [Fact]
    public void AChildHidesItsParentsUntilTheLastChildCloses()
    {
        AFUIManager ui = Reset();
        GameObject main = Open(ui, "main");
        Open(ui, "child");
        Open(ui, "child2");
        // Opening a child hides its parent.
        Assert.False(main.activeSelf);
        ui.Close("child");
        // main stays hidden while child2 is still open.
        Assert.True(ui.IsPanelHide("main"));
        ui.Close("child2");
        Assert.True(main.activeSelf);
        Assert.True(ui.IsPanelDisplay("main"));

        Open(ui, "child");
        GameObject again = Open(ui, "main");
        ui.Close("child");
        // Opening main again while it is hidden destroys the old instance. The new one stays shown
        // after the child closes.
        Assert.True(main == null && again.activeSelf && !ui.IsPanelHide("main"));
        Open(ui, "child");
        GameObject third = Open(ui, "main");
        Open(ui, "child2");
        ui.Close("child");
        ui.Close("child2");
        // The same holds with two children: main is shown only once both have closed.
        Assert.True(again == null && third.activeSelf && ui.IsPanelDisplay("main"));
    }

    [Fact]
    public void ASatisfiedConditionClosesAPanelAtOpenOrAtLoadTime()
    {
        AFUIManager ui = Reset();
        GameObject notice = Open(ui, "notice");
        ui.Open("popup", null);
        // Opening popup closes notice at once, before popup has loaded.
        Assert.True(notice == null);
        Frames.RunUntil(() => ui.IsPanelDisplay("popup"));
        Open(ui, "notice");
        // notice can open while popup is displayed, and popup stays.
        Assert.True(ui.IsPanelDisplay("popup"));
        ui.Close("popup");

        GameObject popup = null;
        // With the last argument true, notice stays displayed until popup finishes loading, and
        // then it is closed.
        ui.Open("popup", null, go => popup = go, false, true);
        Assert.True(ui.IsPanelDisplay("notice"));
        Frames.RunUntil(() => popup != null);
        Assert.False(ui.IsPanelDisplay("notice"));
        ui.Close("popup");

        bool noticeOpened = false;
        ui.Open("notice", null, go => noticeOpened = true);
        Open(ui, "popup");
        // notice was still loading when popup opened, so it never opens and its callback never
        // runs.
        Assert.False(noticeOpened || ui.IsPanelDisplay("notice"));
    }

    [Fact]
    public void CloseAndCloseAll()
    {
        AFUIManager ui = Reset();
        int closed = 0;
        Action<object> listener = x => closed++;
        MsgDispatch.AddListener("AFUIManager_ClosePanelSucceed", listener);
        GameObject main = Open(ui, "main");
        Open(ui, "child");
        GameObject notice = Open(ui, "notice");
        ui.Close("notice");
        // Close destroys the object at once, but the ClosePanelSucceed message needs frames.
        Assert.True(notice == null);
        Frames.RunUntil(() => closed == 1);
        MsgDispatch.RemoveListener("AFUIManager_ClosePanelSucceed", listener);

        List<GameObject> panels = new List<GameObject>();
        ui.Open("child2", null, panels.Add);
        // Both requests for child2 are recorded, and CloseAll destroys every object they got.
        ui.Open("child2", null, panels.Add);
        Open(ui, "notice");
        ui.CloseAll();
        Assert.True(main == null && panels.TrueForAll(x => x == null));
        Assert.Equal(0, ui.GetDisplayPanelCount());
        // CloseAll also clears main's hidden state.
        Assert.False(ui.IsPanelHide("main"));
    }

    [Fact]
    public void AFMenuGoesThroughTheShieldHandlersAndMessages()
    {
        AFUIManager ui = Reset();
        List<object> shield = new List<object>();
        Action<object> hide = x => shield.Add("hide");
        Action<object> show = x => shield.Add("show");
        ui.SetFullShiledOpenImpl(shield.Add);
        ui.SetFullShiledCloseImpl(() => shield.Add("close"));
        MsgDispatch.AddListener("AFUIManager_HideAFMenu", hide);
        MsgDispatch.AddListener("AFUIManager_ShowAFMenu", show);
        ui.Open("afmenu", "open");
        ui.Open("afmenu", "again");
        // afmenu counts as displayed with no frames run after the Open.
        Assert.True(ui.IsPanelDisplay("afmenu"));
        Open(ui, "menuchild");
        ui.Close("menuchild");
        ui.Close("afmenu");
        // The open handler gets each param: "open", then "again" for the second Open. Opening
        // menuchild sends HideAFMenu and closing it sends ShowAFMenu. Closing afmenu calls the
        // close handler last.
        Assert.Equal(new object[] { "open", "again", "hide", "show", "close" }, shield);

        // Handlers and listeners are reset because the singleton outlives this test.
        ui.SetFullShiledOpenImpl(null);
        ui.SetFullShiledCloseImpl(null);
        MsgDispatch.RemoveListener("AFUIManager_HideAFMenu", hide);
        MsgDispatch.RemoveListener("AFUIManager_ShowAFMenu", show);
    }

    [Fact]
    public void LockRefusesOpenButNotClose()
    {
        AFUIManager ui = Reset();
        Open(ui, "main");
        ui.LockPanel();
        ui.Open("notice", null);
        // While locked, notice is not loaded, so loads stays at 1.
        Assert.Equal(1, loads);
        ui.Close("main");
        // Close still works while locked.
        Assert.False(ui.IsPanelDisplay("main"));
        ui.UnLockPanel();
        Open(ui, "notice");
    }

    [Fact]
    public void QueriesReadTheDisplayedPanels()
    {
        AFUIManager ui = Reset();
        Open(ui, "main");
        Assert.False(ui.HasStopTaskPanel());
        Open(ui, "child");
        Assert.True(ui.HasStopTaskPanel());
        Assert.False(ui.HasLimitFramePanel());
        Open(ui, "notice");
        Assert.True(ui.HasLimitFramePanel());
        // The hidden main is not counted, only child and notice.
        Assert.Equal(2, ui.GetDisplayPanelCount());
        Assert.True(ui.IsPanelDisplay("child") && ui.IsPanelHide("main") && !ui.IsPanelDisplay("main"));
    }

    [Fact]
    public void TheExampleOpensTheNamedPanels()
    {
        // Runs the Example program from the test output folder, opening these panels in order.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "Example.dll main child notice popup afmenu");
        start.WorkingDirectory = AppContext.BaseDirectory;
        start.RedirectStandardOutput = true;
        Process example = Process.Start(start);
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        // popup closed notice, and child hid main, so afmenu, popup and child are displayed and
        // main is hidden.
        Assert.EndsWith("displayed: child popup afmenu\nhidden: main\n", output);
    }
}
