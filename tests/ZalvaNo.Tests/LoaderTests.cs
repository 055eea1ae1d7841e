/*
 * Drives Loader end to end with files under Frames.TempDir and a loopback HTTP server, playing
 * frames until the awaited callbacks arrive. Each test sends LoadInfo requests through Load, which
 * installs a recording callback. It then checks the values handed back, the order of callbacks,
 * the files on disk or the server's hit counts. Loader.Instance and the frame loop are shared, and
 * tests that pause or clear a category use category numbers no other test uses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using ZalvaNo;

public class LoaderTests
{
    /// <summary>
    /// An http server on 127.0.0.1 at a free port that counts its hits.
    /// </summary>
    private class Server
    {
        public readonly ConcurrentDictionary<string, byte[]> files = new ConcurrentDictionary<string, byte[]>();

        public readonly ConcurrentDictionary<string, int> hits = new ConcurrentDictionary<string, int>();

        public readonly string Url;

        private readonly HttpListener listener = new HttpListener();

        public Server()
        {
            // Binding port 0 lets the system pick an unused port; that listener is stopped at once
            // so HttpListener can register the port in its prefix.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                // Every request is counted, 404s included, under its path without the leading
                // slash, which is the same key Put stores files under.
                hits.AddOrUpdate(path, 1, (key, count) => count + 1);
                byte[] data;
                if (files.TryGetValue(path, out data))
                {
                    context.Response.OutputStream.Write(data);
                }
                else
                {
                    // An unknown path answers 404, which the stub WWW reports as an error; the
                    // tests expect a null result for it.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public string Put(string path, string text)
        {
            files[path] = Encoding.UTF8.GetBytes(text);
            return Url + path;
        }
    }

    /// <summary>
    /// One server serves the whole class and its hit counts pile up across tests, so each test uses
    /// its own paths.
    /// </summary>
    private static readonly Server server = new Server();

    private class Result
    {
        public bool called;

        public object value;
    }

    private static Result Load(LoadInfo info, Loader loader = null)
    {
        Result result = new Result();
        // This replaces any callback the caller set. The called flag tells a null result apart
        // from no callback at all.
        info.Callback = (value, param) => { result.called = true; result.value = value; };
        (loader ?? Loader.Instance).Load(info);
        return result;
    }

    private static object Await(Result result)
    {
        // RunUntil fails after five seconds, so a callback that never comes fails the test instead
        // of hanging it.
        Frames.RunUntil(() => result.called);
        return result.value;
    }

    private static object LoadAndWait(LoadInfo info)
    {
        return Await(Load(info));
    }

    private static string Text(string name, string text)
    {
        return Frames.Write(name, Encoding.UTF8.GetBytes(text));
    }

    private static byte[] Bundle(params string[] assetNames)
    {
        // For Bundle("first", "second"), the stub splits the text after the header and drops empty
        // lines, giving the asset names first and second.
        return Encoding.UTF8.GetBytes("Unity\n" + string.Join("\n", assetNames));
    }

    /// <summary>
    /// The asset format's encoding, the inverse of Loader.DecryptDataNoAlloc.
    /// </summary>
    private static byte[] Encode(byte[] data)
    {
        byte[] encoded = (byte[])data.Clone();
        for (int i = 0; i < encoded.Length; i++)
        {
            // Byte i gains (i >> 9) + 1, wrapping past 255: indexes 0 to 511 gain 1 and indexes
            // 512 to 1023 gain 2. For example, 255 at index 0 becomes 0.
            encoded[i] = (byte)(encoded[i] + (i >> 9) + 1);
        }
        return encoded;
    }

    [Fact]
    public void LoadIsRefusedBeforeInitAndForANegativeCategory()
    {
        string url = Text("l1.txt", "l1");
        Loader loader = new GameObject().AddComponent<Loader>();
        Result early = Load(new LoadInfo(url, WWWEnum.TEXT, 0), loader);
        Assert.True(loader.Init(Path.Combine(Frames.TempDir, "l1")));
        Assert.False(loader.Init(Path.Combine(Frames.TempDir, "l1")));
        // Frames' static constructor, run on the first use of Frames.TempDir above, has already
        // initialised Loader.Instance.
        Assert.False(Loader.Instance.Init(Frames.TempDir));
        Result negative = Load(new LoadInfo(url, WWWEnum.TEXT, -1), loader);
        // Waiting for this later request plays the frames in which the two refused requests could
        // have called back.
        Assert.Equal("l1", Await(Load(new LoadInfo(url, WWWEnum.TEXT, 0), loader)));
        Assert.False(early.called || negative.called);
        // The Loader component goes with its GameObject, so its Update no longer runs in later
        // tests' frames.
        UnityEngine.Object.Destroy(loader.gameObject);
    }

    [Fact]
    public void EachKindLoadsFromAFile()
    {
        Assert.Equal("hello", LoadAndWait(new LoadInfo(Text("l2.txt", "hello"), WWWEnum.TEXT, 0)));
        string bytes = Frames.Write("l2.bytes", new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, LoadAndWait(new LoadInfo(bytes, WWWEnum.BYTES, 0)));
        // The stub WWW gives an empty Texture2D whatever the bytes are, so only the wrap mode is
        // checked.
        Texture2D texture = Assert.IsType<Texture2D>(LoadAndWait(new LoadInfo(bytes, WWWEnum.TEXTURE, 0)));
        Assert.Equal(TextureWrapMode.Clamp, texture.wrapMode);
        string bundle = Frames.Write("l2.bundle", Bundle("first", "second"));
        AssetBundle assetBundle = Assert.IsType<AssetBundle>(LoadAndWait(new LoadInfo(bundle, WWWEnum.ASSETBUNDLE, 0)));
        Assert.Equal(new[] { "first", "second" }, assetBundle.GetAllAssetNames());
        Assert.Equal("first", Assert.IsType<GameObject>(LoadAndWait(new LoadInfo(bundle, WWWEnum.MAIN_ASSET, 0))).name);
        Assert.Null(LoadAndWait(new LoadInfo(Text("l2bad.bundle", "not a bundle"), WWWEnum.MAIN_ASSET, 0)));
        // A missing file makes the WWW fail, and the callback gets null.
        Assert.Null(LoadAndWait(new LoadInfo("file:///" + Frames.TempDir + "/none.txt", WWWEnum.TEXT, 0)));
    }

    [Fact]
    public void EachKindLoadsOverHttp()
    {
        Assert.Equal("hello http", LoadAndWait(new LoadInfo(server.Put("l2/text.txt", "hello http"), WWWEnum.TEXT, 0)));
        server.files["l2/main.bundle"] = Bundle("main");
        Assert.Equal("main", Assert.IsType<GameObject>(LoadAndWait(new LoadInfo(server.Url + "l2/main.bundle", WWWEnum.MAIN_ASSET, 0))).name);
        Assert.Null(LoadAndWait(new LoadInfo(server.Url + "l2/none.txt", WWWEnum.TEXT, 0)));
    }

    [Fact]
    public void RequestsForAQueuedOrDownloadingUrlShareOneDownload()
    {
        string url = server.Put("l3/shared.txt", "shared");
        Result first = Load(new LoadInfo(url, WWWEnum.TEXT, 1));
        Result queued = Load(new LoadInfo(url, WWWEnum.TEXT, 1));
        // One frame passes between requests, so the second request meets the URL still queued and
        // the third meets it downloading.
        MonoBehaviour.RunFrame();
        Result downloading = Load(new LoadInfo(url, WWWEnum.TEXT, 1));
        Frames.RunUntil(() => first.called && queued.called && downloading.called);
        Assert.Equal(new object[] { "shared", "shared", "shared" }, new[] { first.value, queued.value, downloading.value });
        Assert.Equal(1, server.hits["l3/shared.txt"]);
    }

    [Fact]
    public void InsertQueuePutsARequestInFront()
    {
        List<object> order = new List<object>();
        foreach (string name in new[] { "x", "y", "z" })
        {
            LoadInfo info = new LoadInfo(Text("l3" + name + ".txt", name), WWWEnum.TEXT, 2);
            // x and y join the back of category 2 in turn; z, sent last, goes in front, so it is
            // called back first.
            info.InsertQueue = name == "z";
            info.Callback = (value, param) => order.Add(value);
            Loader.Instance.Load(info);
        }
        Frames.RunUntil(() => order.Count == 3);
        Assert.Equal(new object[] { "z", "x", "y" }, order);
    }

    [Fact]
    public void DownloadNowLoadsWhileItsQueueIsPaused()
    {
        Result queued = Load(new LoadInfo(Text("l4queued.txt", "queued"), WWWEnum.TEXT, 4));
        // Once category 4 is paused, queued must stay uncalled, while DownloadNow requests still
        // get through.
        Loader.Instance.SetQueuePauseState(4, true);
        LoadInfo now = new LoadInfo(Text("l4now.txt", "now"), WWWEnum.TEXT, 4);
        now.DownloadNow = true;
        Assert.Equal("now", LoadAndWait(now));
        LoadInfo badNow = new LoadInfo(Text("l4bad.bundle", "not a bundle"), WWWEnum.MAIN_ASSET, 4);
        badNow.DownloadNow = true;
        // A failing DownloadNow request is still called back, with null.
        Assert.Null(LoadAndWait(badNow));
        Assert.False(queued.called);
        // Once resumed, queued may complete during later tests' frames, and its callback only
        // records the value.
        Loader.Instance.SetQueuePauseState(4, false);
    }

    [Fact]
    public void SavedDownloadIsReadFromDiskLater()
    {
        string url = server.Put("l5/saved.txt", "saved");
        LoadInfo info = new LoadInfo(url, WWWEnum.TEXT, 0);
        info.IsSaveFile = true;
        Assert.Equal("saved", LoadAndWait(info));
        Assert.Equal("saved", File.ReadAllText(Loader.Instance.GetLocalPathFromUrl(url)));
        Assert.Equal("saved", LoadAndWait(new LoadInfo(url, WWWEnum.TEXT, 0)));
        // The second request, made without IsSaveFile, was served from the saved file, so the
        // server saw one hit.
        Assert.Equal(1, server.hits["l5/saved.txt"]);
    }

    [Fact]
    public void ManagedResultsAreReturnedAtOnceUntilCleared()
    {
        string dropped = Text("l6dropped.txt", "dropped");
        string kept = Text("l6kept.txt", "kept");
        LoadInfo info = new LoadInfo(dropped, WWWEnum.TEXT, 0);
        info.ManageTag = "l6";
        LoadAndWait(info);
        info = new LoadInfo(kept, WWWEnum.TEXT, 0);
        info.ManageTag = "l6";
        info.DontDestroy = true;
        LoadAndWait(info);
        // After a tagged result has loaded, Load hands it back directly rather than through a
        // callback.
        Assert.Equal("dropped", Loader.Instance.Load(new LoadInfo(dropped, WWWEnum.TEXT, 0)));

        // Clearing with false drops the result at dropped but keeps the one at kept, which has
        // DontDestroy; only true drops DontDestroy results as well.
        Loader.Instance.ClearManagedByTag("l6", false);
        Assert.Null(Loader.Instance.Load(new LoadInfo(dropped, WWWEnum.TEXT, 0)));
        Assert.Equal("kept", Loader.Instance.Load(new LoadInfo(kept, WWWEnum.TEXT, 0)));
        Loader.Instance.ClearAllManaged(false);
        Assert.Equal("kept", Loader.Instance.Load(new LoadInfo(kept, WWWEnum.TEXT, 0)));
        Loader.Instance.ClearAllManaged(true);
        Assert.Null(Loader.Instance.Load(new LoadInfo(kept, WWWEnum.TEXT, 0)));
    }

    [Fact]
    public void ClearedRequestsAreDroppedButClearStillCallbackOnesAreCalledBack()
    {
        string url = server.Put("l7/cleared.txt", "l7");
        LoadInfo info = new LoadInfo(url, WWWEnum.TEXT, 7);
        info.ClearStillCallback = true;
        Result first = Load(info);
        // After this frame first is downloading; still and waiting then join that URL, and queued
        // waits behind it.
        MonoBehaviour.RunFrame();
        info = new LoadInfo(url, WWWEnum.TEXT, 7);
        info.ClearStillCallback = true;
        Result still = Load(info);
        Result waiting = Load(new LoadInfo(url, WWWEnum.TEXT, 7));
        Result queued = Load(new LoadInfo(Text("l7queued.txt", "queued"), WWWEnum.TEXT, 7));
        // Only first and still asked for ClearStillCallback, so after the clear only those two get
        // the text.
        Loader.Instance.ClearQueue(7);
        Assert.Equal("l7", Await(still));
        Assert.Equal("l7", first.value);

        Result all = Load(new LoadInfo(server.Put("l7/all.txt", "all"), WWWEnum.TEXT, 8));
        MonoBehaviour.RunFrame();
        // all is cleared mid-download, yet the next category 8 request must still load.
        Loader.Instance.ClearAllQueues();
        Await(Load(new LoadInfo(server.Put("l7/after.txt", "after"), WWWEnum.TEXT, 8)));
        Assert.False(waiting.called || queued.called || all.called);
    }

    [Fact]
    public void PausedCategoryAndItsMirrorWaitUntilResumed()
    {
        Result local = Load(new LoadInfo(Text("l7paused.txt", "local"), WWWEnum.TEXT, 9));
        Result remote = Load(new LoadInfo(server.Put("l7/paused.txt", "remote"), WWWEnum.TEXT, 9));
        Loader.Instance.SetQueuePauseState(9, true);
        // Category 10 keeps loading while 9 is paused, and the frames it plays show 9's requests
        // held.
        Await(Load(new LoadInfo(Text("l7running.txt", "running"), WWWEnum.TEXT, 10)));
        Assert.False(local.called || remote.called);
        Loader.Instance.SetQueuePauseState(9, false);
        Frames.RunUntil(() => local.called && remote.called);
        Assert.Equal("remote", remote.value);
    }

    [Fact]
    public void NeedDecodeDecodesBytesAndBundlesAndABundleLoadsFromItsFile()
    {
        // 600 bytes reach past index 511, so both of Encode's shifts, by 1 and by 2, must be
        // undone.
        byte[] data = new byte[600];
        new Random(8).NextBytes(data);
        LoadInfo info = new LoadInfo(Frames.Write("l8.bytes", Encode(data)), WWWEnum.BYTES, 0);
        info.NeedDecode = true;
        Assert.Equal(data, LoadAndWait(info));
        info = new LoadInfo(Frames.Write("l8.bundle", Encode(Bundle("encoded"))), WWWEnum.MAIN_ASSET, 0);
        info.NeedDecode = true;
        Assert.Equal("encoded", Assert.IsType<GameObject>(LoadAndWait(info)).name);
        info = new LoadInfo(Frames.Write("l8file.bundle", Bundle("file")), WWWEnum.ASSETBUNDLE, 0);
        info.AssetBundleFromLocalFile = true;
        Assert.Equal(new[] { "file" }, Assert.IsType<AssetBundle>(LoadAndWait(info)).GetAllAssetNames());
    }

    [Fact]
    public void CarrierDataRefusesABundleWhoseHeaderIsNotShiftedUnity()
    {
        // This reachability value is a static in the stub that every test shares, so the finally
        // block puts it back.
        Application.internetReachability = NetworkReachability.ReachableViaCarrierDataNetwork;
        try
        {
            // Under carrier data, a bundle that starts with Unitz gives null; the encoded bundle
            // below starts with Unity shifted by one and loads.
            Assert.Null(LoadAndWait(new LoadInfo(Text("l9bad.bundle", "Unitz\nbad"), WWWEnum.MAIN_ASSET, 11)));
            LoadInfo info = new LoadInfo(Frames.Write("l9good.bundle", Encode(Bundle("good"))), WWWEnum.MAIN_ASSET, 11);
            info.NeedDecode = true;
            Assert.Equal("good", Assert.IsType<GameObject>(LoadAndWait(info)).name);
        }
        finally
        {
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }
    }

    [Fact]
    public void WebGLReadsLocalPathsFromDiskAndSyncsSavedFiles()
    {
        Loader loader = new GameObject().AddComponent<Loader>();
        loader.Init(Path.Combine(Frames.TempDir, "web"), true);
        string path = Text("l10.txt", "web").Substring("file:///".Length);
        LoadInfo info = new LoadInfo(path, WWWEnum.TEXT, 0);
        info.IsSaveFile = true;
        StringWriter log = new StringWriter();
        TextWriter stdout = Console.Out;
        // The stub's ExternalCall logs through Debug.Log to Console.Out, so capturing that output
        // shows the SyncFiles call.
        Console.SetOut(log);
        try
        {
            Assert.Equal("web", Await(Load(info, loader)));
            Assert.Null(Await(Load(new LoadInfo(Text("l10bad.bundle", "not a bundle").Substring("file:///".Length), WWWEnum.MAIN_ASSET, 0), loader)));
        }
        finally
        {
            Console.SetOut(stdout);
        }
        Assert.True(File.Exists(loader.GetLocalPathFromUrl(path)));
        Assert.Contains("ExternalCall SyncFiles", log.ToString());
        UnityEngine.Object.Destroy(loader.gameObject);
    }
}
